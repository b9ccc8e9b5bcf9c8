using Battle;
using EVROLIN.DebugGUI;
using EVROLIN.Navigation;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace EVROLIN
{
    public class FlammableComponent : FlammableComponentBase, IPreviewComponentFactory
    {
        [SerializeField] private float fireDuration = 3;
        [SerializeField] private float firePropagationTime = 1;
        [SerializeField] private GameObject fireEffectPrefab;
    
        private Vector3 originalScale = Vector3.one;
        private float burnTime = 0;
        private ParticleSystem fireFx = null;

        private IPrefabPools prefabPools;

        public override float FirePropagationTime => firePropagationTime;
        
        private void Awake()
        {
            prefabPools = GameManagers.GetManager<PrefabPools>();
        }
        
        private void OnEnable()
        {
            originalScale = transform.localScale;
            state = State.Idle;
        }

        private void OnDisable()
        {
            if (null != fireFx)
            {
                prefabPools.ReturnToPool(fireFx.gameObject);
                fireFx = null;
            }
            transform.localScale = originalScale;
        }

        private void Update()
        {
            if (state == State.Burning)
            {
                burnTime += Time.deltaTime;
                if (burnTime > fireDuration)
                {
                    fireFx.Stop();
                    state = State.WaitForFxEnd;
                }
            }
            else if (state == State.WaitForFxEnd)
            {
                if (fireFx.IsAlive() == false)
                {
                    state = State.Burned;
                    if (TryGetComponent(out PoolablePrefab poolablePrefab) && poolablePrefab.IsComingFromPool())
                    {
                        poolablePrefab.ReturnToPool();
                    }
                    else
                    {
                        this.gameObject.SetActive(false);
                    }
                }
            }
        }

        #if UNITY_EDITOR
        [DebugAction("Propagate fire", MonoBehaviourFilter.Self)]
        #endif
        private void DebugPropagateFireFromHere()
        {
            if (TryGetComponent(out NavigationAnchorComponentBase navigationAnchor))
            {
                GameManagers.GetManager<DamagePropagationManager>().PropagateDamage(
                    new CardEngine.Target(navigationAnchor.CurrentCell), new DamageContext(0, null, null, DamageType.Fire), null, null).Forget();
            }
        }

        public override bool StartFire()
        {
            if (base.StartFire())
            {
                if (fireFx == null)
                {
                    fireFx = prefabPools.GetFromPool(fireEffectPrefab).GetComponent<ParticleSystem>();
                }

                fireFx.transform.SetPositionAndRotation(transform.position, transform.rotation);
                fireFx.Play();
            
                burnTime = 0;
                transform.DOScale(0, fireDuration);
                return true;
            }

            return false;
        }

        public IPreviewComponent CreatePreviewComponent(GameObject battlePreviewGao)
        {
            var previewFxFlammableComponent = battlePreviewGao.AddComponent<PreviewFlammableComponent>();
            previewFxFlammableComponent.Initialize(this);
            return previewFxFlammableComponent;
        }
    }

    public abstract class FlammableComponentBase : MonoBehaviour
    {
        public bool IsIdle => state == State.Idle;
        public abstract float FirePropagationTime { get; }
    
        protected State state = State.Idle;

        public virtual bool StartFire()
        {
            if (IsIdle)
            {
                state = State.Burning;
                return true;
            }

            return false;
        }

        protected enum State
        {
            Idle,
            Burning,
            WaitForFxEnd,
            Burned,
        }
    }
}
