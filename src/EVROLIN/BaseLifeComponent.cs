/*
 * Tracks a character's life, armor and damage through an attributes component that Awake fetches
 * from the same GameObject. That component must be there before any property or damage method
 * runs. Damage enters through ApplyDamage, Kill or ApplyBleeding. ApplyDamage first spends armor
 * with a debuff modifier and records attackers, then hands what is left to ApplyRawDamage.
 * ApplyRawDamage scales by vulnerability percentages, adds a permanent negative life modifier and
 * fires the damage and death events. Healing and max-life changes are further life modifiers, and
 * none of the damage or heal paths change anything once Life is zero or below.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

namespace EVROLIN
{
    public class BaseLifeComponent : MonoBehaviour
    {
        /// <summary>
        /// Fired by ApplyRawDamage on the hit that brings Life to zero or below; a dead character
        /// takes no further damage through this class.
        /// </summary>
        public UnityEvent onDie = new UnityEvent();
        /// <summary>
        /// Receives the armor actually removed, which is at most the incoming damage.
        /// </summary>
        public UnityEvent<int> onArmorLost = new UnityEvent<int>();
        /// <summary>
        /// Receives the life lost after vulnerability scaling, always greater than zero.
        /// </summary>
        public UnityEvent<int> onDamage = new UnityEvent<int>();
        /// <summary>
        /// Receives ApplyRawDamage's own copy of the context, whose damageValue is already the
        /// scaled amount.
        /// </summary>
        public UnityEvent<DamageContext> onTakeDamage = new UnityEvent<DamageContext>();
        /// <summary>
        /// Receives the change in Life read before and after the modifier is added, not the
        /// requested amount.
        /// </summary>
        public UnityEvent<int> onHeal = new UnityEvent<int>();
        public UnityEvent<int> onNonLethalDamage = new UnityEvent<int>();

        /// <summary>
        /// Holds dealers whose hit still had damage left after armor, in order and with duplicates;
        /// only ClearLastAttackers empties it.
        /// </summary>
        protected readonly List<ICharacter> lastDamageDealers = new List<ICharacter>();
        public List<ICharacter> LastDamageDealers { get { return lastDamageDealers; } }
        /// <summary>
        /// Unlike lastDamageDealers, this also records dealers whose hit armor absorbed completely.
        /// </summary>
        protected readonly List<ICharacter> lastAttackers = new List<ICharacter>();
        public List<ICharacter> LastAttackers { get { return lastAttackers; } }
        /// <summary>
        /// The most recent entry, or null when the list is empty.
        /// </summary>
        public ICharacter LastAttacker { get { return lastAttackers.Count > 0 ? lastAttackers[lastAttackers.Count-1] : null; } } 

        protected GameplayAttributes.IAttributesComponent attributesComponent;
        /// <summary>
        /// Written on every ApplyRawDamage call on a living character, clamped at zero, even when
        /// the scaled damage is zero and nothing else happens.
        /// </summary>
        protected int lastDamage;
        public int LastDamage { get { return lastDamage; } }
        protected DamageType lastDamageType;
        public DamageType LastDamageType { get { return lastDamageType; } }

        public int Armor
        {
            get
            {
                return attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.armor);
            }
        }

        public int Life
        {
            get
            {
                return attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.life);
            }
        }

        /// <summary>
        /// Base value of the life attribute, while Life is the current value; damage and heals
        /// change the current value, AddToBaseValue the base.
        /// </summary>
        public int MaxLife
        {
            get
            {
                return attributesComponent.GetBaseValue(GlobalSettings.GameplayAttributes.life);
            }
        }

        /// <summary>
        /// A character whose life attribute starts at zero already counts as dead and ignores
        /// damage and healing.
        /// </summary>
        public bool IsDead()
        {
            return Life <= 0;
        }

        private void Awake()
        {
            // Only the blockDamage check in ApplyDamage tolerates this being null; every other
            // path dereferences it.
            attributesComponent = GetComponent<GameplayAttributes.IAttributesComponent>();
        }

        /// <summary>
        /// Deals damage equal to the remaining life, ignoring armor
        /// </summary>
        public DamageContext Kill(ICharacter killer = null)
        {
            // The damage equals Life at call time and skips armor, but vulnerability still
            // applies. With globalVulnerability 50 and Life 10, only 5 is removed and the
            // character survives; blockDamage stops it too. The returned struct still holds the
            // pre-scaling value, because ApplyDamage works on its own copy.
            DamageContext context = new DamageContext(Life, killer, null, DamageType.IgnoreArmor);
            ApplyDamage(context);
            return context;
        }

        public void ClearLastAttackers()
        {
            this.lastDamageDealers.Clear();
            this.lastAttackers.Clear();
        }

        public int ApplyBleeding()
        {
            // Bleeding is dealt as raw damage with no dealer and type None. It bypasses
            // blockDamage, armor and the attacker lists but still goes through vulnerability.
            int bleeding = attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.bleeding);
            if (bleeding > 0)
            {
                return ApplyRawDamage(new DamageContext(bleeding));
            }
            return 0;
        }

        public int ApplyDamage(DamageContext context)
        {
            int realDamage = context.damageValue;
            // A set blockDamage attribute stops everything here: no events, no attacker records,
            // no armor loss.
            if (attributesComponent!=null && attributesComponent.TryGetCurrentValue(GlobalSettings.GameplayAttributes.blockDamage, false))
            {
                return 0;
            }

            if (!IsDead())
            {
                // Armor is skipped when the weapon's own ignoreArmor attribute is set or the
                // context carries the IgnoreArmor flag.
                bool ignoreArmor = (context.damageWeapon != null && context.damageWeapon.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.ignoreArmor))
                || context.damageType.HasFlag(DamageType.IgnoreArmor);

                int armor = this.Armor;
                if (!ignoreArmor && armor > 0)
                {
                    // Example: armor 3 and damage 5 removes 3 armor and leaves 2 for life. Armor 8
                    // and damage 5 removes 5 armor and leaves 0, so life is untouched.
                    int armorDamage = Math.Min(armor, realDamage);

                    // The armor reduction is a debuff on the current value with a NumberOfTurns
                    // lifespan of 1, not a permanent loss.
                    GameplayAttributes.IntModifier armorModifier = new GameplayAttributes.IntModifier(
                        GlobalSettings.GameplayAttributes.armor,
                        -armorDamage,
                        GameplayAttributes.ValueOperation.Add,
                        GameplayAttributes.Modifier.Target.CurrentValue,
                        GameplayAttributes.LifeSpan.NumberOfTurns, 1,
                        GameplayAttributes.Modifier.Category.Debuff
                    );
                    attributesComponent.AddModifier(armorModifier);

                    onArmorLost.Invoke(armorDamage);
                    realDamage -= armorDamage;
                }

                if (context.damageDealer != null)
                {
                    // Recorded before the remaining damage is checked, so fully absorbed hits
                    // still count as attacks.
                    lastAttackers.Add(context.damageDealer);
                }

                if (realDamage > 0)
                {
                    if (context.damageDealer != null)
                    {
                        lastDamageDealers.Add(context.damageDealer);
                    }

                    // context is this method's copy, so the post-armor value reaches
                    // ApplyRawDamage without touching the caller's struct.
                    context.damageValue = realDamage;
                    int damage = ApplyRawDamage(context);

                    // add bleeding after damage
                    if (context.damageType.HasFlag(DamageType.Bleeding) && damage > 0 && !this.IsDead())
                    {
                        // The bleeding added equals the life actually lost after vulnerability;
                        // ApplyBleeding later deals that value as raw damage.
                        GameplayAttributes.IntModifier bleedingModifier = new GameplayAttributes.IntModifier(
                            GlobalSettings.GameplayAttributes.bleeding,
                            damage,
                            GameplayAttributes.ValueOperation.Add,
                            GameplayAttributes.Modifier.Target.CurrentValue,
                            GameplayAttributes.LifeSpan.NumberOfTurns, 1,
                            GameplayAttributes.Modifier.Category.Debuff
                        );
                        attributesComponent.AddModifier(bleedingModifier);
                    }

                    return damage;
                }
            }

            // Reached when the character is dead or when armor left no damage.
            return 0;
        }

        private int ApplyRawDamage(DamageContext context)
        {
            if (!IsDead())
            {
                // Vulnerabilities are percentages multiplied together. Example: global 100 and
                // fire 150 on a 10-point Fire hit gives 1.0 × 1.5 = 15. Mathf.RoundToInt rounds
                // halves to even, so 2.5 becomes 2.
                float vulnerability = attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.globalVulnerability)/100.0f;
                
                if (context.damageType.HasFlag(DamageType.Fire))
                    vulnerability *= attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.fireVulnerability)/100.0f;
                if (context.damageType.HasFlag(DamageType.Electric))
                    vulnerability *= attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.electricityVulnerability)/100.0f;

                context.damageValue = Mathf.RoundToInt(context.damageValue * vulnerability);
                lastDamage = Math.Max(0, context.damageValue);
                lastDamageType = context.damageType;

                // Damage scaled to zero or below adds no modifier and fires no event, yet
                // lastDamage and lastDamageType were already updated.
                if (context.damageValue > 0)
                {
                    GameplayAttributes.IntModifier damageModifier = new GameplayAttributes.IntModifier(
                        GlobalSettings.GameplayAttributes.life,
                        -context.damageValue,
                        GameplayAttributes.ValueOperation.Add,
                        GameplayAttributes.Modifier.Target.CurrentValue,
                        GameplayAttributes.LifeSpan.Permanent, 1,
                        GameplayAttributes.Modifier.Category.Neutral
                    );
                    attributesComponent.AddModifier(damageModifier);

                    onDamage.Invoke(context.damageValue);
                    onTakeDamage.Invoke(context);
                    // Checked after the modifier is applied, so the killing hit fires onDamage and
                    // onTakeDamage before onDie.
                    if (IsDead())
                    {
                        onDie.Invoke();
                    }
                    else
                    {
                        onNonLethalDamage.Invoke(context.damageValue);
                    }

                    return context.damageValue;
                }
            }

            return 0;
        }

        public void Heal()
        {
            // Heals by the full base life amount rather than the missing amount; onHeal reports
            // the change actually observed.
            Heal(attributesComponent.GetBaseValue(GlobalSettings.GameplayAttributes.life));
        }

        public void Heal(int heal)
        {
            // Zero or negative amounts and dead characters are ignored without firing onHeal.
            if (!IsDead() && heal > 0)
            {
                GameplayAttributes.IntModifier healModifier = new GameplayAttributes.IntModifier(GlobalSettings.GameplayAttributes.life, heal, GameplayAttributes.ValueOperation.Add, GameplayAttributes.Modifier.Target.CurrentValue, GameplayAttributes.LifeSpan.Permanent, 1, GameplayAttributes.Modifier.Category.Neutral);
                int lastLife = Life;

                attributesComponent.AddModifier(healModifier);
                onHeal.Invoke(Life - lastLife);
            }
        }

        /// <summary>
        /// Targets BaseValue, so MaxLife moves by value and negative values lower it; this method
        /// adds no modifier to the current value itself.
        /// </summary>
        public void AddToBaseValue(int value)
        {
            if (!IsDead())
            {
                // change max life
                GameplayAttributes.IntModifier rawDamageModifier = new GameplayAttributes.IntModifier(
                    GlobalSettings.GameplayAttributes.life,
                    value,
                    GameplayAttributes.ValueOperation.Add,
                    GameplayAttributes.Modifier.Target.BaseValue,
                    GameplayAttributes.LifeSpan.Permanent, 1,
                    GameplayAttributes.Modifier.Category.Neutral
                );

                attributesComponent.AddModifier(rawDamageModifier);
            }
        }

        public int RestoreFullLife()
        {
            if (!IsDead())
            {
                // Example: MaxLife 20 and Life 12 heals 8 and returns 8. A gap of zero or less
                // heals nothing, since Heal ignores it.
                int difference = MaxLife - Life;
                Heal(difference);

                return difference;
            }

            return 0;
        }
    }

    /// <summary>
    /// A struct, so every method receives a copy; ApplyDamage and ApplyRawDamage rewrite
    /// damageValue only on their own copies.
    /// </summary>
    public struct DamageContext
    {
        /// <summary>
        /// Tested with HasFlag for IgnoreArmor, Bleeding, Fire and Electric, so several of these
        /// can combine on one hit.
        /// </summary>
        public DamageType damageType;
        
        // damage dealers and weapon could be null (monster without leader)
        public ICharacter damageDealer;
        public IWeapon damageWeapon;

        public int damageValue;

        public DamageContext(int damageValue, ICharacter damageDealer = null, IWeapon damageWeapon = null, DamageType damageType = DamageType.None) {
            this.damageType = damageType;
            this.damageDealer = damageDealer;
            this.damageWeapon = damageWeapon;

            this.damageValue = damageValue;
        }
        
        /// <summary>
        /// Shows the weapon's object name for a CharacterWeapon, its ToString otherwise, and "none"
        /// when absent; a null dealer prints empty.
        /// </summary>
        public override readonly string ToString()
        {
            string _damageWeapon = "none";
            if(damageWeapon != null) {
                if(damageWeapon is CharacterWeapon actualWeapon)
                   _damageWeapon = actualWeapon.name;
                else
                   _damageWeapon = damageWeapon.ToString();
            }
            return $"DamageContext(value: {damageValue}, type: {damageType}, dealer: {damageDealer?.name}, weapon: {_damageWeapon})";
        }
    } 
}
