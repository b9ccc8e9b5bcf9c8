/*
 * Turns a scene object into a preview copy. It builds an object holding a BattlePreviewGao plus
 * one component for each IPreviewComponentFactory on the same GameObject. It also registers that
 * copy with the battle preview when the object is enabled during a battle, and removes it when the
 * object is disabled.
 */
using EVROLIN;
using UnityEngine;

namespace Battle
{
    public class BattlePreviewFactory : MonoBehaviour
    {
        private BattleManager battleManager;
        public BattlePreviewGao CreateBattlePreview(Transform parent)
        {
            // Without any IPreviewComponentFactory beside this component, nothing is created, an
            // error is logged and null is returned.
            var components = GetComponents<IPreviewComponentFactory>();
            if (components.Length > 0)
            {
                var obj = new GameObject("MR - " + gameObject.name);
                obj.transform.parent = parent;
                // Uses this object's world pose, so the copy lines up with it whatever the
                // parent's transform.
                obj.transform.SetPositionAndRotation(transform.position, transform.rotation);
                var battlePreview = obj.AddComponent<BattlePreviewGao>();
                foreach (var component in components)
                {
                    var previewComponent = component.CreatePreviewComponent(obj);
                    if (previewComponent != null)
                    {
                        battlePreview.RegisterPreviewComponent(previewComponent);
                    }
                }

                return battlePreview;
            }
            
            Debug.LogError("No BattlePreviewFactory found");
            return null;
        }

        private void Awake()
        {
            // TryGetManager can leave this null, which is why OnEnable and OnDisable both check
            // it.
            battleManager = GameManagers.TryGetManager<BattleManager>();
        }

        private void OnEnable()
        {
            // Registers objects enabled while a battle is running and the preview already exists.
            if (battleManager != null && battleManager.IsInBattle() && !battleManager.IsBattleEnded() && battleManager.BattlePreview != null)
            {
                battleManager.BattlePreview.CreateBattlePreviewGao(this);
            }
        }

        private void OnDisable()
        {
            // Checks registration first, so disabling an object the preview never knew about
            // doesn't log an error from DestroyBattlePreviewGao.
            if (battleManager != null && battleManager.BattlePreview != null && battleManager.BattlePreview.IsRegisteredToBattlePreview(this))
            {
                battleManager.BattlePreview.DestroyBattlePreviewGao(this);
            }
        }
    }
}
