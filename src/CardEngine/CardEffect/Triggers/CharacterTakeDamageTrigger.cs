/*
 * Trigger data for a character taking damage, with the damage context, the damage received and
 * whether the hit is lethal. Init stores them and returns the instance. ResetCore resets them to
 * null, a new damage context, zero and false.
 */
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.Triggers
{
    public class OnCharacterTakeDamage : CardEffectTriggerBase
    {
        public ICharacter Character { get; private set; }
        public EVROLIN.DamageContext DamageContext { get; private set; }
        public bool IsLethal { get; private set; }
        public int DamageReceived { get; private set; }
        public OnCharacterTakeDamage Init(ICharacter character, EVROLIN.DamageContext damageContext, int damageReceived, bool isLethal)
        {
            this.Character = character;
            this.DamageContext = damageContext;
            this.DamageReceived = damageReceived;
            IsLethal = isLethal;
            return this;
        }

        public override void ResetCore()
        {
            base.ResetCore();
            this.Character = null;
            this.DamageContext = new EVROLIN.DamageContext();
            this.DamageReceived = 0;
            IsLethal = false;
        }
    }
}
