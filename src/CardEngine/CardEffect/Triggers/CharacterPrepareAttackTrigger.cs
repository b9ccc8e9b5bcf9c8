/*
 * Trigger data raised before a character attacks a target. Besides the attacker, the target and
 * the damage context, it collects extra damage sources added through AddAdditionalDamageSource.
 * MergeAdditionalDamageSources folds them into a caller's damage context, and
 * GetTotalAdditionalDamage sums their values. ResetCore empties the list but keeps it for reuse.
 */
using System.Collections.Generic;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.Triggers
{
    public class OnCharacterPrepareAttack : CardEffectTriggerBase
    {
        public ICharacter Character { get; private set; }
        public ICharacter Target { get; private set; }
        public DamageContext DamageContext { get; private set; }

        public OnCharacterPrepareAttack Init(ICharacter character, ICharacter target, DamageContext damageContext)
        {
            this.Character = character;
            this.Target = target;
			this.DamageContext = damageContext;
            return this;
        }

        private List<DamageContext> additionalDamageSources;
        
        /// <summary>
        /// Adds each source's damageValue to damageContext and ORs in its damageType. Sources with
        /// a weapon or dealer log an error but are still merged. Example: a base of 5 with sources
        /// of 2 and 3 gives 10.
        /// </summary>
        public void MergeAdditionalDamageSources(ref DamageContext damageContext)
        {
            if (additionalDamageSources is { Count: > 0 })
            {
                foreach (var info in additionalDamageSources)
                {
					if (info.damageWeapon != null)
					{
						Debug.LogError("Merging additional damage sources with weapon is not supported yet");
					}
					if (info.damageDealer != null)
					{
						Debug.LogError("Merging additional damage sources with dealer is not supported yet");
					}
                    damageContext.damageValue += info.damageValue;
                    // Bitwise OR, so the damage types of all sources accumulate instead of
                    // replacing each other.
                    damageContext.damageType = damageContext.damageType | info.damageType;
                }
            }
        }

        public void AddAdditionalDamageSource(DamageContext damageContext)
        {
            if (additionalDamageSources == null)
            {
                additionalDamageSources = new List<DamageContext>();
            }
            additionalDamageSources.Add(damageContext);
        }

        /// <summary>
        /// Sums only damageValue, ignoring types. Returns 0 when no source was added, and 5 for
        /// sources of 2 and 3.
        /// </summary>
        public int GetTotalAdditionalDamage()
        {
	        int result = 0;
	        if (additionalDamageSources != null)
	        {
		        foreach (var info in additionalDamageSources)
		        {
			        result += info.damageValue;
		        }
	        }

	        return result;
        }

        public override void ResetCore()
        {
            base.ResetCore();
            this.Character = null;
            this.Target = null;
            this.DamageContext = new DamageContext();
            if (additionalDamageSources != null)
            {
                additionalDamageSources.Clear();                
            }
        }
    }
}
