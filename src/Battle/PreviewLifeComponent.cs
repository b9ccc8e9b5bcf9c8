/*
 * Life component for a preview copy. On Sync it copies the real component's last damage dealers,
 * last attackers, last damage amount and last damage type.
 */
using EVROLIN;
using UnityEngine;

namespace Battle
{
    public class PreviewLifeComponent: LifeComponent, IPreviewComponent
    {
        LifeComponent originalLifeComponent;
        
        public void Initialize(LifeComponent originalLifeComponent)
        {
            this.originalLifeComponent = originalLifeComponent;
        }
        
        public void Sync(GameplayAttributes.PreviewConfig previewConfig)
        {
            // The lists are cleared before copying, so repeated syncs replace their contents
            // instead of appending to them.
            LastDamageDealers.Clear();
            foreach (var lastDamageDealer in originalLifeComponent.LastDamageDealers)
            {
                lastDamageDealers.Add(lastDamageDealer);
            }
            LastAttackers.Clear();
            foreach (var lastAttacker in originalLifeComponent.LastAttackers)
            {
                lastAttackers.Add(lastAttacker);
            }
            lastDamage = originalLifeComponent.LastDamage;
            lastDamageType = originalLifeComponent.LastDamageType;
        }

        /// <summary>
        /// Deactivation and destruction need no cleanup for this component.
        /// </summary>
        public void OnPreviewGaoDeactivated()
        {
        }

        public void OnPreviewGaoDestroyed()
        {
        }
    } 
}
