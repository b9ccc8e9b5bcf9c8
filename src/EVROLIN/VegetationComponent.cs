/*
 * Drives a per-renderer wind amplitude on a vegetation object from whether a living character
 * shares its navigation cell. Awake and cell entry set the amplitude at once, while cell-mate
 * arrivals and departures blend it with DOTween tweens: a 1 second rise to 0.7 and a 5 second fall
 * to 0. Every write goes through SetWindIntensity, which stores the value for the tween getter and
 * pushes it to the renderer through a MaterialPropertyBlock. Listeners are added in OnEnable and
 * removed in OnDisable, which also kills any running tween.
 */
using DG.Tweening;
using EVROLIN.Navigation;
using UnityEngine;

namespace EVROLIN
{
    public class VegetationComponent : MonoBehaviour
    {
        /// <summary>
        /// Per-renderer overrides, so the wind value can differ between objects without changing
        /// the shared material.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        private Renderer meshRenderer;

        private NavigationAnchorComponent anchor;
        /// <summary>
        /// Makes RegisterListeners and RemoveListeners idempotent, so the public calls and
        /// OnEnable/OnDisable never add a handler twice or remove one that was never added.
        /// </summary>
        private bool listenersRegistered = false;

        /// <summary>
        /// Mirror of the shader value, read by the tweens as their start point.
        /// </summary>
        private float currentWindIntensity;
        private Tween increaseIntensityTween;
        private Tween decreaseIntensityTween;

        private const float windIntensity = 0.7f;
        private const float windIncreaseBlendTime = 1f;
        private const float windDecreaseBlendTime = 5f;

        float GetWindIntensity()
        {
            return currentWindIntensity;
        }

        void SetWindIntensity(float amplitude)
        {
            // The cached value must be updated together with the block, or the next tween would
            // start from a stale amplitude.
            currentWindIntensity = amplitude;
            propertyBlock.SetFloat("_MBAmplitude", amplitude);
            meshRenderer.SetPropertyBlock(propertyBlock);
        }

        void Awake()
        {
            anchor = GetComponent<NavigationAnchorComponent>();
            meshRenderer = GetComponent<Renderer>();
            propertyBlock = new MaterialPropertyBlock();
            // Reads the renderer's existing block first, so overrides already set on it are kept
            // when the float is added.
            meshRenderer.GetPropertyBlock(propertyBlock);
            
            // The cell is checked for validity first, so occupancy is only queried on a real cell;
            // an invalid cell starts the wind at 0.
            if (anchor.CurrentCell.IsValid() && CharacterOnMyCell())
                SetWindIntensity(windIntensity);
            
            else
                SetWindIntensity(0f);
        }

        private void OnEnable()
        {
            RegisterListeners();
        }

        private void OnDisable()
        {
            RemoveListeners();
            // Nulling the references matters: UpdateWindIntensityTween only starts a tween when
            // the matching field is null, so stale references would block blending after
            // re-enable.
            if (increaseIntensityTween != null)
            {
                increaseIntensityTween.Kill();
                increaseIntensityTween = null;
            }

            if (decreaseIntensityTween != null)
            {
                decreaseIntensityTween.Kill();
                decreaseIntensityTween = null;
            }
        }

        void OnCellMateChange(NavigationAnchorComponent anchor, NavigationAnchorComponent cellMateAnchor)
        {
            UpdateWindIntensityTween();
        }

        public void RegisterListeners()
        {
            if (!listenersRegistered)
            {
                listenersRegistered = true;
                anchor.onNewCellMate.AddListener(OnCellMateChange);
                anchor.onCellMateGone.AddListener(OnCellMateChange);
                anchor.onEnterCell.AddListener(OnEnterCell);
            }
        }

        public void RemoveListeners()
        {
            if (listenersRegistered)
            {
                anchor.onNewCellMate.RemoveListener(OnCellMateChange);
                anchor.onCellMateGone.RemoveListener(OnCellMateChange);
                anchor.onEnterCell.RemoveListener(OnEnterCell);
                listenersRegistered = false;
            }
        }

        /// <summary>
        /// When a character is present, a pending decay is cancelled and a rise starts unless one
        /// is already running or the value is already at 0.7. When no character is present, a decay
        /// starts only if no tween runs at all. A rise that is still running is allowed to finish,
        /// and OnWindReachMaxIntensity then calls this method again to start the decay. Example: a
        /// character leaves 0.4 s into a rise, so the wind reaches 0.7 at 1 s and then fades to 0
        /// over 5 s.
        /// </summary>
        void UpdateWindIntensityTween()
        {
            if (CharacterOnMyCell())
            {
                decreaseIntensityTween?.Kill();
                decreaseIntensityTween = null;

                if (increaseIntensityTween == null && currentWindIntensity < windIntensity)
                {
                    // The duration is fixed, so a rise that starts from a half-faded 0.3 still
                    // takes the full second to reach 0.7.
                    increaseIntensityTween = DOTween.To(GetWindIntensity, SetWindIntensity, windIntensity, windIncreaseBlendTime)
                        .OnComplete(OnWindReachMaxIntensity);
                }
            }
            else
            {
                if (currentWindIntensity > 0f && increaseIntensityTween == null && decreaseIntensityTween == null)
                {
                    decreaseIntensityTween = DOTween.To(GetWindIntensity, SetWindIntensity, 0f, windDecreaseBlendTime)
                        .OnComplete( () => decreaseIntensityTween = null);
                }
            }
        }

        bool AliveCharacterFilter(LocomotionComponent component)
        {
            // A locomotion anchor with no LifeComponent counts as alive, and so does one whose
            // LifeComponent is not dead.
            return !component.TryGetComponent(out LifeComponent life) || !life.IsDead();
        }

        bool CharacterOnMyCell()
        {
            return anchor.CurrentCell.HasAnchorsWithComponent<LocomotionComponent>(AliveCharacterFilter);
        }

        void OnWindReachMaxIntensity()
        {
            // Cleared before the re-check, because UpdateWindIntensityTween starts a decay only
            // when both tween fields are null.
            increaseIntensityTween = null;
            UpdateWindIntensityTween();
        }

        void OnEnterCell(NavigationAnchorComponent anchor, GridNodeID nodeID)
        {
            // Looks up the entered node through the grid by its id instead of reading the field
            // anchor's CurrentCell. The amplitude is then set at once, with no blending.
            if (anchor.NavigationGridComponent.GetNavigationNode(nodeID).HasAnchorsWithComponent<LocomotionComponent>(AliveCharacterFilter))
                SetWindIntensity(windIntensity);
            else
                SetWindIntensity(0f);
        }
    }
}
