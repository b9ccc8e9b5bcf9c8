/*
 * Trigger data for a character receiving armor: the receiver, the character that gave it, and the
 * armor amount. Init sets all three and returns itself; ResetCore clears them to null and zero.
 */
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.Triggers
{
    public class OnCharacterReceivedArmor : CardEffectTriggerBase
    {
        public ICharacter Character { get; private set; }
        public ICharacter ArmorGiver { get; private set; }
        public int Armor { get; private set; }
        public OnCharacterReceivedArmor Init(ICharacter character, ICharacter armorGiver, int armor)
        {
            this.Character = character;
			this.ArmorGiver = armorGiver;
            this.Armor = armor;
            return this;
        }

        public override void ResetCore()
        {
            base.ResetCore();
            this.Character = null;
            this.Armor = 0;
            this.ArmorGiver = null;
        }
    }
}
