/*
 * Trigger data for before and after a weapon is used. Each carries the weapon, its owning
 * character, and two flags: whether the use was an attack and whether it was a defense. The two
 * classes have the same shape, so a triggered effect tells them apart only by its configured
 * trigger type.
 */
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.Triggers
{
    public class OnBeforeWeaponUsed : CardEffectTriggerBase
    {
        public IWeapon Weapon { get; private set; }
        public ICharacter Owner { get; private set; }
        public bool UsedForAttack { get; private set; }
        public bool UsedForDefend { get; private set; }
        /// <summary>
        /// Both flags default to false and are independent, so a use may count as attack, defense,
        /// both or neither.
        /// </summary>
        public OnBeforeWeaponUsed Init(IWeapon weapon, ICharacter owner, bool usedForAttack = false, bool usedForDefend = false)
        {
            this.Weapon = weapon;
            this.Owner = owner;
            this.UsedForAttack = usedForAttack;
            this.UsedForDefend = usedForDefend;
            return this;
        }


        public override void ResetCore()
        {
            base.ResetCore();
            this.Weapon = null;
            this.Owner = null;
            this.UsedForAttack = false;
            this.UsedForDefend = false;
        }
    }
    /// <summary>
    /// Counterpart for after the use; ResetCore clears the same four fields as the before variant.
    /// </summary>
    public class OnAfterWeaponUsed : CardEffectTriggerBase
    {
        public IWeapon Weapon { get; private set; }
        public ICharacter Owner { get; private set; }
        public bool UsedForAttack { get; private set; }
        public bool UsedForDefend { get; private set; }
        public OnAfterWeaponUsed Init(IWeapon weapon, ICharacter owner, bool usedForAttack = false, bool usedForDefend = false)
        {
            this.Weapon = weapon;
            this.Owner = owner;
            this.UsedForAttack = usedForAttack;
            this.UsedForDefend = usedForDefend;
            return this;
        }
        
        public override void ResetCore()
        {
	        base.ResetCore();
	        this.Weapon = null;
	        this.Owner = null;
	        this.UsedForAttack = false;
	        this.UsedForDefend = false;
	        
        }
    }
}
