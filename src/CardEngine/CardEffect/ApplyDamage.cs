/*
 * Card effect that works out a damage value and deals it to the living characters in the effect
 * range around each target. The value comes from a flat amount, the user's weapon or magic damage
 * and three ordered modifier lists. ComputeBaseDamage runs once. ComputeTargetDamage then adds
 * per-target extras, target modifiers and the doubling multiplier, and
 * ApplyPostTargetDamageModifiers ends both paths. Each hit fires prepare-attack, attacked,
 * take-damage and die triggers and damage propagation through the context's managers. With a
 * preview context it also fills smart-string tokens so the card text shows the damage, and with no
 * targets it computes a target-free estimate for the preview only.
 */
using CardEngine.CardCondition;
using CardEngine.CardEffect.DamageModifier;
using CardEngine.CardEffect.Triggers;
using Cysharp.Threading.Tasks;
using GameplayAttributes;
using Helpers;
using EVROLIN;
using EVROLIN.GameUI;
using EVROLIN.Navigation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Pool;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class ApplyDamage : CardEffectBase, IMonsterEffect, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Auto lets OnApplyEffect decide. Bow damage can't be dodged, a hero's attack can be
        /// dodged only when it is weapon damage, and any other attacker's damage can be dodged.
        /// </summary>
        private enum Dodgeable
        {
            Auto,
            Yes,
            No
        }
        /// <summary>
        /// Chooses which of the user's weapon stats is added to the base damage and which
        /// damage-type flag is set. None uses only the flat damage and is the only mode that needs
        /// no card user.
        /// </summary>
        private enum WeaponDamageType
        {
            None,
            WeaponDamage,
            MagicDamage
        }


        /// <summary>
        /// Applied in order to the base damage before any target is known, so they get a null
        /// target. OnAfterDeserialize limits their conditions to effect conditions.
        /// </summary>
        [SerializeReference]
        private List<DamageModifierBase> damageModifiers = new List<DamageModifierBase>();

        /// <summary>
        /// Applied per target inside ComputeTargetDamage and skipped when the target is null, which
        /// is why their conditions are target conditions.
        /// </summary>
        [SerializeReference]
        private List<DamageModifierBase> targetDamageModifiers = new List<DamageModifierBase>();

        /// <summary>
        /// Applied last, both to the base damage stored in the context and to each per-target
        /// result.
        /// </summary>
        [SerializeReference]
        private List<DamageModifierBase> postTargetDamageModifiers = new List<DamageModifierBase>();

        /// <summary>
        /// Smart-string key under which the preview writes the final damage text.
        /// </summary>
        [SerializeField]
        private string descriptionToken = "damage";

        /// <summary>
        /// Smart-string key for the user's unmodified weapon or magic damage.
        /// </summary>
        [SerializeField]
        private string weaponDamageToken = "weapon_damage";

        /// <summary>
        /// Extra damage-type flags ORed into the weapon's own damage type.
        /// </summary>
        [SerializeField]
        private DamageType additionalDamageType;

        /// <summary>
        /// When set, the card user becomes the only target and the context's target list is
        /// ignored.
        /// </summary>
        [SerializeField]
        private bool applyToSelf;

        [SerializeField]
        private WeaponDamageType applyWeaponDamage;

        [SerializeField]
        private int damage;

        [SerializeField]
        private Dodgeable dodgeable;

        /// <summary>
        /// When set, each character hit gets damage computed with itself as the target, instead of
        /// reusing the damage of the target whose range covers it.
        /// </summary>
        [SerializeField]
        private bool recomputeDamagePerTarget;

        [SerializeField]
        private EffectRange effectRange;
        
        /// <summary>
        /// Only checked when the effect range is set; otherwise every living character in the
        /// covered cells is hit.
        /// </summary>
        [SerializeField]
        private CharacterFilter characterFilter = CharacterFilter.All;
        
        /// <summary>
        /// Blackboard key that receives the summed damage; the write is skipped when it is null.
        /// </summary>
        [SerializeField]
        private string blackBoardValueTotalDamageApplied;


        private IEnumerable<Type> GetDamageModifierClasses()
        {
            return Class.GetDerivedClass<IBaseDamageModifier>();
        }
        
        private IEnumerable<Type> GetTargetDamageModifierClasses()
        {
            return Class.GetDerivedClass<ITargetDamageModifier>();
        }

        private void UpdateDamageModifiersCondition()
        {
            foreach(var modifier in damageModifiers)
                modifier.SetConditionType<IEffectCondition>();
        }

        private void UpdatePostTargetDamageModifiersCondition()
        {
            foreach(var modifier in postTargetDamageModifiers)
                modifier.SetConditionType<IEffectCondition>();
        }
        
        private void UpdateTargetDamageModifiersCondition()
        {
            foreach(var modifier in targetDamageModifiers)
                modifier.SetConditionType<ITargetCondition>();
        }

        public override bool SupportPreview => true;

        public override bool IsAttackEffect()
        {
            return true;
        }

        public void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Runs after Unity fills the serialized lists. It restricts each modifier to the condition
        /// kind of the stage it runs in, so modifiers loaded from data match their stage.
        /// </summary>
        public void OnAfterDeserialize()
        {
            UpdateDamageModifiersCondition();
            UpdateTargetDamageModifiersCondition();
            UpdatePostTargetDamageModifiersCondition();
        }
        
        /// <summary>
        /// Gives the context weapon only for weapon or magic damage with a card user. That weapon
        /// is recorded in each DamageContext and reported by CollectWeaponsUsed.
        /// </summary>
        private IWeapon GetAttackWeapon(CardEffectContext effectContext)
        {
            if (effectContext.CardUser != null && (applyWeaponDamage == WeaponDamageType.WeaponDamage ||
                                                   applyWeaponDamage == WeaponDamageType.MagicDamage))
                return effectContext.Weapon;
            return null;
        }

        public override void CollectWeaponsUsed(HashSet<IWeapon> attackWeapons, HashSet<IWeapon> defendWeapons, CardEffectContext effectContext)
        {
            base.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            var attackWeapon = GetAttackWeapon(effectContext);
            if (attackWeapon != null)
                attackWeapons.Add(attackWeapon);
        }
        
        /// <summary>
        /// Reads the weapon's damage-type attribute under the same weapon/magic rule and returns
        /// None otherwise, so the result only ever adds flags.
        /// </summary>
        private DamageType GetWeaponDamageType(CardEffectContext effectContext)
        {
            if (effectContext.Weapon != null && effectContext.Weapon.AttributesComponent != null && (applyWeaponDamage == WeaponDamageType.WeaponDamage ||
                                                                      applyWeaponDamage == WeaponDamageType.MagicDamage))
            {
                return effectContext.Weapon.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.weaponDamageType);
            }

            return DamageType.None;
        }

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            // Shows the user's raw weapon or magic damage in red in the preview, before any
            // modifier.
            if (effectContext.CardUser != null)
            {
                if (applyWeaponDamage == WeaponDamageType.WeaponDamage)
                    previewContext?.SetSmartStringArg(weaponDamageToken,
                        $"<color=red>{effectContext.CardUser.GetWeaponDamage(effectContext.WeaponFilter)}</color>");
                else if (applyWeaponDamage == WeaponDamageType.MagicDamage)
                    previewContext?.SetSmartStringArg(weaponDamageToken,
                        $"<color=red>{effectContext.CardUser.GetWeaponMagicDamage(effectContext.WeaponFilter)}</color>");
            }
            
            effectRange.PrepareSmartStringArgs(effectContext, previewContext);
            // Weapon and magic damage need a card user because ComputeBaseDamage reads its weapon
            // stats; without one nothing is applied or previewed.
            if(applyWeaponDamage == WeaponDamageType.None || effectContext.CardUser != null)
            {
                int baseDamage = ComputeBaseDamage(effectContext, previewContext);
                // The context stores the base after post-target modifiers. Targets below start
                // from the unmodified base, because ComputeTargetDamage applies the post-target
                // modifiers itself.
                effectContext.AddBaseDamage(ApplyPostTargetDamageModifiers(baseDamage, effectContext, previewContext));
    
                // Flags combine by OR. For example, the weapon's type plus additionalDamageType,
                // then Weapon and a loaded arrow's type for a bow, or Magic for magic damage.
                var damageType = GetWeaponDamageType(effectContext) | additionalDamageType;
                bool bowDamage = effectContext.Weapon != null && effectContext.Weapon.MatchFilter(HeroWeapon.CategoryFlags.Bow);
                if (applyWeaponDamage == WeaponDamageType.WeaponDamage)
                {
                    damageType |= DamageType.Weapon;
                    if( bowDamage)
                    {
                        var loadedArrow = effectContext.Weapon.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.loadedArrow);
                        if( loadedArrow != null)
                        {
                            damageType |= loadedArrow.AdditionalDamageType;
                        }
                    }
                }
                if (applyWeaponDamage == WeaponDamageType.MagicDamage)
                    damageType |= DamageType.Magic;

                int additionalDamage;
                
                if (effectContext.HasTargets() || (applyToSelf && effectContext.CardUser != null))
                {
                    // Self-targeting wraps the user in a one-element list so the loop below is the
                    // same for both cases.
                    var targets = applyToSelf ? new TargetList(new Target(effectContext.CardUser)) : effectContext.targets;
                    int totalDamage = 0;
                    // These start at the extremes so the first target sets both. After the loop
                    // they choose between a single value and a range in the description.
                    int damageMin = int.MaxValue;
                    int damageMax = int.MinValue;
                    additionalDamage = 0;

                    foreach (var target in targets.targets)
                    {
                        int targetDamage = ComputeTargetDamage(baseDamage, effectContext, previewContext, target);
                        if (targetDamage < damageMin)
                            damageMin = targetDamage;
                        if (targetDamage > damageMax)
                            damageMax = targetDamage;

                        totalDamage += targetDamage;
                        // Pooled list filled with the cells the range covers around this target.
                        // It is released only after the range preview has read it.
                        List<NavigationNode> cellsInRange = ListPools.navigationCellPool.Get();
                        effectRange.ComputeEffectRange(effectContext, target, cellsInRange);
                        foreach (var cell in cellsInRange)
                        {
                            // Propagation runs at most once per cell: from the first character hit
                            // there, or from the cell itself when no character matched.
                            bool hasPropagatedDamage = false;
                            using (UnityEngine.Pool.CollectionPool<List<ICharacter>, ICharacter>.Get(out List<ICharacter> characters))
                            {
                                // Dead characters are left out, so they are neither hit nor
                                // trigger anything.
                                cell.FindAnchorsWithComponent(characters,
                                    (ICharacter character) => !character.LifeComponent.IsDead());
                                foreach (var character in characters)
                                {
                                    if (!effectRange.IsSet() || character.MatchFilter(characterFilter))
                                    {
                                        // This overwrites targetDamage, so the recomputed value
                                        // also carries into later characters and into the cell
                                        // propagation below.
                                        if (recomputeDamagePerTarget)
                                            targetDamage = ComputeTargetDamage(baseDamage, effectContext, previewContext, new Target(character));
                                        var damageContext = new DamageContext(targetDamage,
                                            effectContext.CardUser, GetAttackWeapon(effectContext), damageType);

                                        bool canDodge = dodgeable == Dodgeable.Yes;
                                        if (dodgeable == Dodgeable.Auto)
                                        {
                                            if (bowDamage)
                                                canDodge = false;
                                            else if (effectContext.CardUser != null && effectContext.CardUser.MatchFilter(CharacterFilter.Hero))
                                                canDodge = applyWeaponDamage == WeaponDamageType.WeaponDamage;
                                            else
                                                canDodge = true;
                                        }

                                        // The preview marks the attack as undodgeable when any
                                        // character in range can't dodge it.
                                        if(!canDodge)
                                            previewContext?.SetSmartStringArg("undodgeable", "true");

                                        // Triggers receive the preview only when it asks to
                                        // preview effects; otherwise they get null.
                                        PreviewContext previewEffectRange = null;
                                        if (previewContext != null && previewContext.PreviewEffect)
                                            previewEffectRange = previewContext;
                                        if (effectContext.BattleManager != null)
                                        {
                                            // The prepare-attack trigger lets other effects change
                                            // the attack. MergeAdditionalDamageSources folds their
                                            // bonuses into damageContext by ref before dodge and
                                            // damage use it, and the total bonus feeds the
                                            // description.
                                            var triggerData = TriggerPool.Acquire<OnCharacterPrepareAttack>()
                                                .Init(effectContext.CardUser, character, damageContext);
                                            await effectContext.BattleManager.ApplyTriggeredEffects(triggerData,
                                                effectContext, previewEffectRange, cancellationToken);
                                            triggerData.MergeAdditionalDamageSources(ref damageContext);
                                            additionalDamage = triggerData.GetTotalAdditionalDamage();
                                            TriggerPool.Release(triggerData);
                                        }
                                        
                                        bool damageDodged = false;

                                        // Only characters that have a dodge component can dodge;
                                        // the rest always take the hit.
                                        if (canDodge && character.TryGetComponent(out IDodgeComponent dodgeComponent))
                                            damageDodged = dodgeComponent.TryDodgeDamage(damageContext);

                                        effectContext.DebugContext?.LogMessage($"Applying damage to {character.name} (dodged: {damageDodged})",
                                            null, damageContext.ToString());
                                        if (damageDodged)
                                        {
                                            // A dodged hit still goes through ApplyDamage with
                                            // zero damage and the same dealer, weapon and type. It
                                            // fires the attacked trigger but is not recorded as
                                            // damage.
                                            int damageReceived = character.LifeComponent.ApplyDamage(new DamageContext(0, damageContext.damageDealer, damageContext.damageWeapon, damageContext.damageType));
                                            var triggerData = TriggerPool.Acquire<OnCharacterAttacked>().Init(
                                                character,
                                                damageContext,
                                                damageReceived);
                                            if (effectContext.BattleManager != null)
                                                await effectContext.BattleManager.ApplyTriggeredEffects(triggerData,
                                                    effectContext, previewEffectRange, cancellationToken);
                                            TriggerPool.Release(triggerData);
                                        }
                                        else
                                        {
                                            // The character is added before damage is applied. The
                                            // same list is handed to damage propagation below.
                                            effectContext.characterDamaged.Add(character);
                                            int damageReceived = character.LifeComponent.ApplyDamage(damageContext);
                                            if (effectContext.BattleManager != null)
                                            {
                                                var triggerData = TriggerPool.Acquire<OnCharacterAttacked>().Init(
                                                    character,
                                                    damageContext,
                                                    damageReceived);
                                                await effectContext.BattleManager.ApplyTriggeredEffects(triggerData,
                                                    effectContext, previewEffectRange, cancellationToken);
                                                TriggerPool.Release(triggerData);

                                                // The take-damage trigger is told whether the
                                                // character died from this hit.
                                                var takeDamageTrigger = TriggerPool.Acquire<OnCharacterTakeDamage>()
                                                    .Init(character, damageContext, damageReceived, character.LifeComponent.IsDead());
                                                await effectContext.BattleManager.ApplyTriggeredEffects(takeDamageTrigger,
                                                    effectContext, previewEffectRange, cancellationToken);
                                                TriggerPool.Release(takeDamageTrigger);

                                                // IsDead is read again after the take-damage
                                                // triggers have run, so the die trigger reflects any
                                                // changes they made.
                                                if (character.LifeComponent.IsDead())
                                                {
                                                    var dieTrigger = TriggerPool.Acquire<OnCharacterDie>()
                                                        .Init(character, damageContext);
                                                    await effectContext.BattleManager.ApplyTriggeredEffects(dieTrigger,
                                                        effectContext, previewEffectRange, cancellationToken);
                                                    TriggerPool.Release(dieTrigger);
                                                }
                                            }
                                            
                                            // This records the merged damageContext value, not the
                                            // amount the life component reports as received.
                                            effectContext.AddTargetDamage(character, damageContext.damageValue);
                                        }

                                        if (!hasPropagatedDamage && effectContext.DamagePropagationManager != null)
                                        {
                                            await effectContext.DamagePropagationManager.PropagateDamage(new Target(character), damageContext, effectContext.characterDamaged, effectContext, previewEffectRange, cancellationToken);
                                            hasPropagatedDamage = true;
                                        }
                                            
                                        previewEffectRange = null;
                                    }
                                }
                            }

                            // With no character hit in the cell, propagation starts from the cell
                            // itself, with no weapon and the current targetDamage.
                            if (!hasPropagatedDamage && effectContext.DamagePropagationManager != null)
                                await effectContext.DamagePropagationManager.PropagateDamage(new Target(cell), new DamageContext(targetDamage, effectContext.CardUser, null, damageType), effectContext.characterDamaged, effectContext, previewContext, cancellationToken);
                        }

                        // The covered cells are added to the preview so the range can be drawn.
                        previewContext?.AddRangePreview(cellsInRange);

                        ListPools.navigationCellPool.Release(cellsInRange);
                    }

                    // If every target got 6 and the last bonus was 2, the text is "6+2". A bonus
                    // of -1 shows "6" then "-1" in green, and targets of 4 and 7 show "4-7".
                    if (damageMin == damageMax)
                    {
                        if (additionalDamage > 0)
                            previewContext?.SetSmartStringArg(descriptionToken,
                                $"<color=red>{damageMin}+{additionalDamage}</color>");
                        else if (additionalDamage < 0)
                            previewContext?.SetSmartStringArg(descriptionToken,
                                $"<color=red>{damageMin}<color=green>{additionalDamage}</color>");
                        else
                            previewContext?.SetSmartStringArg(descriptionToken,
                                $"<color=red>{damageMin}</color>");
                    }
                    else
                        previewContext?.SetSmartStringArg(descriptionToken,
                            $"<color=red>{damageMin}-{damageMax}</color>");

                    // The total sums each listed target's computed damage once, before triggers
                    // and dodges. For example, targets of 5 and 7 store 12.
                    if (blackBoardValueTotalDamageApplied != null)
                        effectContext.AddValueToBlackBoard(blackBoardValueTotalDamageApplied, totalDamage);
                }
                else if (previewContext != null)
                {
                    try
                    {
                        // With a null target the target modifiers are skipped, so only extra
                        // weapon damage, the multiplier and the post-target modifiers apply.
                        additionalDamage = ComputeTargetDamage(baseDamage, effectContext, previewContext, null);

                        int triggerDamage = 0;
                        if (effectContext.BattleManager != null)
                        {
                            var previewData = previewContext.PreviewEffect ? previewContext : null;
                            var damageContext = new DamageContext(additionalDamage,
                                effectContext.CardUser, GetAttackWeapon(effectContext), damageType);
                            var triggerData = TriggerPool.Acquire<OnCharacterPrepareAttack>()
                                .Init(effectContext.CardUser, null, damageContext);
                            await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext, previewData, cancellationToken);
                            triggerData.MergeAdditionalDamageSources(ref damageContext);
                            triggerDamage = triggerData.GetTotalAdditionalDamage();
                            TriggerPool.Release(triggerData);
                        }
                        
                        // For example, an estimate of 8 with a trigger bonus of 3 shows "8+3";
                        // with no bonus it shows "8".
                        if(triggerDamage == 0)
                            previewContext.SetSmartStringArg(descriptionToken, $"<color=red>{additionalDamage}</color>");
                        else
                            previewContext.SetSmartStringArg(descriptionToken, $"<color=red>{additionalDamage}+{triggerDamage}</color>");
                        
                        if (blackBoardValueTotalDamageApplied != null)
                            effectContext.AddValueToBlackBoard(blackBoardValueTotalDamageApplied, additionalDamage + triggerDamage);
                    }
                    catch (CardEffectContext.BlackBoardValueNotFoundException ex)
                    {
                        //We never know the target, so we ignore the exception
                        //as at the end, we will have more target (or not) that are missing condition.
                    }
                }
            }
        }

        private int ComputeBaseDamage(CardEffectContext effectContext, PreviewContext previewContext)
        {
            // Example: flat damage 2 with weapon damage 5 gives 7 before the modifiers run in list
            // order.
            int newDamage = damage;
            if (applyWeaponDamage == WeaponDamageType.WeaponDamage)
                newDamage += effectContext.CardUser.GetWeaponDamage(effectContext.WeaponFilter);
            if (applyWeaponDamage == WeaponDamageType.MagicDamage)
                newDamage += effectContext.CardUser.GetWeaponMagicDamage(effectContext.WeaponFilter);
     
            if (damageModifiers != null)
            {
                foreach (var modifier in damageModifiers)
                {
                    try
                    {
                        newDamage = (int)modifier.Apply(newDamage, effectContext, previewContext, null);
                    }
                    catch (CardEffectContext.BlackBoardValueNotFoundException exBlackboard)
                    {
                        // In a preview a modifier whose blackboard value isn't there yet is
                        // skipped and the running value is kept. During real play the exception is
                        // rethrown.
                        if (previewContext == null)
                            throw exBlackboard;
                    }
                }
            }

            return newDamage;
        }

        private int ComputeTargetDamage(int damage, CardEffectContext effectContext, PreviewContext previewContext, Target target)
        {
            // The context-wide extra weapon damage is added first, then any extra recorded for
            // this target's character.
            int newDamage = damage + effectContext.extraWeaponDamage;
            if (target != null && target.character != null && effectContext.targetExtraWeaponDamage.ContainsKey(target.character))
                newDamage += effectContext.targetExtraWeaponDamage[target.character];

            if (targetDamageModifiers != null && target != null)
            {
                foreach (var modifier in targetDamageModifiers)
                {
                    newDamage = (int)modifier.Apply(newDamage, effectContext, previewContext, target);
                }
            }

            if (effectContext.CardUser != null)
            {
                int multiplier = effectContext.CardUser.AttributesComponent
                    .GetCurrentValue(
                        GlobalSettings.GameplayAttributes.temporaryDamageMultiplier);
                // Each point of the multiplier doubles the damage. For example, 5 with a
                // multiplier of 2 gives 20, and zero or less leaves it unchanged.
                for (int i = 0; i < multiplier; i++)
                    newDamage *= 2;
            }
            return ApplyPostTargetDamageModifiers(newDamage, effectContext, previewContext);
        }
        
        private int ApplyPostTargetDamageModifiers(int damage, CardEffectContext effectContext, PreviewContext previewContext)
        {
            int newDamage = damage;
            if (postTargetDamageModifiers != null)
            {
                foreach (var modifier in postTargetDamageModifiers)
                {
                    newDamage = (int)modifier.Apply(newDamage, effectContext, previewContext, null);
                }
            }
            return newDamage;
        }

        /// <summary>
        /// Each modifier in all three lists gets to add its own smart-string arguments.
        /// </summary>
        public override void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext, bool effectApplied)
        {
            foreach (var damageModifier in damageModifiers)
                damageModifier.OnPrepareSmartString(effectContext, previewContext);

            foreach (var damageModifier in targetDamageModifiers)
                damageModifier.OnPrepareSmartString(effectContext, previewContext);
            
            foreach (var damageModifier in postTargetDamageModifiers)
                damageModifier.OnPrepareSmartString(effectContext, previewContext);
        }
        

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            // Help entries cover the extra damage types plus the weapon or magic damage help
            // matching the mode.
            GlobalSettings.HelpSettings.CollectDamageTypeHelpData(additionalDamageType, helpDatas);
            if (applyWeaponDamage == WeaponDamageType.WeaponDamage)
                helpDatas.Add(GlobalSettings.HelpSettings.weaponDamage);
            if (applyWeaponDamage == WeaponDamageType.MagicDamage)
                helpDatas.Add(GlobalSettings.HelpSettings.weaponMagicDamage);
        }
    }
}
