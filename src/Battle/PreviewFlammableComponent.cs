/*
 * Preview copy of a flammable object. Sync reads only whether the real one is idle, and fire
 * spreads with no delay. An accepted StartFire deactivates the owning preview object, so it
 * ignores further fire until the next Sync.
 */
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

namespace Battle
{
    public class PreviewFlammableComponent : FlammableComponentBase, IPreviewComponent
    {
        FlammableComponent originalFlammableComponent;
        
        private BattlePreviewGao battlePreviewGao;

        /// <summary>
        /// Zero, so fire spreads at once in the preview without waiting for any propagation time.
        /// </summary>
        public override float FirePropagationTime => 0;

        public void Initialize(FlammableComponent originalFlammableComponent)
        {
            battlePreviewGao = GetComponent<BattlePreviewGao>();
            this.originalFlammableComponent = originalFlammableComponent;
            Sync(null);
        }

        public void OnPreviewGaoDeactivated()
        {
        }

        public void OnPreviewGaoDestroyed()
        {
        }

        public void Sync(PreviewConfig previewConfig)
        {
            // Any real state other than idle maps to Burned; the preview config is not used.
            state = originalFlammableComponent.IsIdle ? State.Idle : State.Burned;
        }

        public override bool StartFire()
        {
            // A deactivated preview object rejects fire, so an object burns at most once between
            // syncs.
            if (battlePreviewGao.Activated)
            {
                bool accepted = base.StartFire();
                if (accepted)
                {
                    if (battlePreviewGao)
                    {
                        battlePreviewGao.DeactivateBattlePreviewGao();
                    }
                    return true;
                }
            }
            return false;
        }
    } 
}
