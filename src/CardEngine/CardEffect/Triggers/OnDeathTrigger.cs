/*
 * Trigger data for a character's death, holding the character and the damage context involved.
 * Init sets both and returns itself; ResetCore nulls the character and uses a default context.
 */
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.Triggers
{
    public class OnCharacterDie : CardEffectTriggerBase
    {
        public ICharacter Character { get; private set; }
        public DamageContext DamageContext { get; private set; }

        public OnCharacterDie Init(ICharacter character, DamageContext damageContext)
        {
            this.Character = character;
            this.DamageContext = damageContext;
            return this;
        }

        public override void ResetCore()
        {
            base.ResetCore();
            this.Character = null;
            this.DamageContext = new DamageContext();
        }
    }
}
