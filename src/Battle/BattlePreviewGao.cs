/*
 * Holds the preview components built for one scene object and relays Sync, deactivation and
 * destruction to each of them. Every Sync sets the activated flag and DeactivateBattlePreviewGao
 * clears it, so a component such as the preview flammable can stop reacting until the next Sync.
 */
using System.Collections.Generic;
using GameplayAttributes;
using UnityEngine;

namespace Battle
{
    public class BattlePreviewGao: MonoBehaviour
    {
        public bool Activated => activated;
        
        bool activated = true;
        
        private readonly List<IPreviewComponent> previewComponents = new();

        public void RegisterPreviewComponent(IPreviewComponent previewComponent)
        {
            if (previewComponent!=null)
            {
                previewComponents.Add(previewComponent);
            }
            else
            {
                Debug.LogError("previewComponent should not be null");
            }
        }

        public void Sync(PreviewConfig previewConfig)
        {
            // Every Sync reactivates the object, even if it was deactivated during the previous
            // evaluation.
            activated = true;
            foreach(IPreviewComponent previewComponent in previewComponents)
            {
                if (previewComponent != null)
                {
                    previewComponent.Sync(previewConfig);
                }
                else
                {
                    Debug.LogError("previewComponent should not be null");
                }
            }
        }

        public void DeactivateBattlePreviewGao()
        {
            // Only the first call after a Sync notifies the components; later calls do nothing
            // until Sync sets the flag again.
            if (activated)
            {
                activated = false;
                foreach (IPreviewComponent previewComponent in previewComponents)
                {
                    previewComponent.OnPreviewGaoDeactivated();
                }
            }
        }

        public void OnDestroyBattlePreviewGao()
        {
            foreach (IPreviewComponent previewComponent in previewComponents)
            {
                previewComponent.OnPreviewGaoDestroyed();
            }
        }
    }
}
