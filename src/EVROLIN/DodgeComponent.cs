/*
 * Decides whether incoming damage is dodged by rolling the owner's current dodge-chance attribute
 * against this component's own random source, and raises onDodge for listeners when the roll
 * succeeds.
 */
using GameplayAttributes;
using UnityEngine;
using UnityEngine.Events;

namespace EVROLIN {
    public class DodgeComponent : MonoBehaviour, IDodgeComponent {
        private AttributesComponent attributesComponent;
        private readonly System.Random random = new System.Random();

        public UnityEvent onDodge = new UnityEvent();
    
        private void Awake() {
            attributesComponent = GetComponent<AttributesComponent>();
        }

        public bool TryDodgeDamage(DamageContext damageContext)
        {
            // The attribute is read on every call, so changes to dodge chance apply from the next
            // hit onward.
            float dodgeChance = attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.dodgeChance);
            if (Helpers.Random.Chances(random, dodgeChance))
            {
                onDodge.Invoke();
                return true;
            }

            return false;
        }
    }
}
