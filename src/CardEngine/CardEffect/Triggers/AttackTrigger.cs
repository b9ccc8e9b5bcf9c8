/*
 * Trigger data for a character being attacked, carrying the character, the damage context and the
 * damage received. Init fills all three and returns the instance so it can be set in one
 * expression; ResetCore returns them to defaults.
 */
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.Triggers
{
    public class OnCharacterAttacked : CardEffectTriggerBase
    {
        public ICharacter Character { get; private set; }
        public EVROLIN.DamageContext DamageContext { get; private set; }
        public int DamageReceived { get; private set; }
        public OnCharacterAttacked Init(ICharacter character, EVROLIN.DamageContext damageContext, int damageReceived)
        {
            this.Character = character;
            this.DamageContext = damageContext;
            this.DamageReceived = damageReceived;
            return this;
        }

        public override void ResetCore()
        {
            base.ResetCore();
            this.Character = null;
            this.DamageContext = new EVROLIN.DamageContext();
            this.DamageReceived = 0;
        }
    }
}
