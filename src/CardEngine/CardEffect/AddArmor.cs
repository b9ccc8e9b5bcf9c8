/*
 * Grants temporary armor to one or more characters. Base protection is the flat armor value, plus
 * the weapon's protection when that option is on. Each target then gets its own value by running
 * it through the armor modifiers. An armor modifier is added to each target and an
 * OnCharacterReceivedArmor trigger is fired for it. The preview token is filled with the single
 * value, or with a min-max range when targets differ. With no target list, only a preview value is
 * computed.
 */
using CardEngine.CardEffect.DamageModifier;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Helpers;
using System;
using GameplayAttributes;
using CardEngine.CardEffect.Triggers;


namespace CardEngine.CardEffect
{
	[Serializable]
	public class AddArmor : CardEffectBase, IMonsterEffect
	{
		[SerializeField]
		protected int armor;

		[SerializeField]
		protected bool applyWeaponProtection = true;
		[SerializeReference]
		List<DamageModifierBase> armorModifiers = new();
		[SerializeField]
		protected string armorToken = "armor";

		IEnumerable<Type> GetDamageModifierClasses() => Class.GetDerivedClass<DamageModifierBase>();


		public enum TargetType
		{
			AllTargets,
			Self,
			Expression
		}

		[SerializeField]
		TargetType targetType;

		[SerializeField]
		ICharacterExpression<CardEffectExpressionContext> targetExpression = new ();
		public override bool SupportPreview => true;
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext,
            PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            // With weapon protection enabled, the whole effect is skipped when there is no card
            // user. With it disabled, the effect runs even without one.
            if (!applyWeaponProtection || effectContext.CardUser != null)
            {
                int protection = ComputeBaseProtection(effectContext);

                TargetList targets = PrepareTargetList(effectContext);

                if (targets != null)
                {
                    // The bounds start at the opposite extremes so the first target sets both. For
                    // example, targets receiving 3 and 5 give the text "3-5", and two targets
                    // receiving 4 give "4".
                    int protectionMin = int.MaxValue;
                    int protectionMax = int.MinValue;
                    foreach (var target in targets.targets)
                    {
                        var newProtection = ComputeTargetProtection(
                            protection, effectContext, previewContext, target);
                        if (newProtection < protectionMin)
                        {
                            protectionMin = newProtection;
                        }

                        if (newProtection > protectionMax)
                        {
                            protectionMax = newProtection;
                        }

                        // Adds the computed amount to the current armor value as a buff, with a
                        // lifespan of 1 in NumberOfTurns.
                        var modifier = new IntModifier(
                                GlobalSettings.GameplayAttributes.armor,
                                newProtection,
                                ValueOperation.Add,
                                Modifier.Target.CurrentValue,
                                LifeSpan.NumberOfTurns,
                                1,
                                Modifier.Category.Buff);
                        target.character.AttributesComponent.AddModifier(modifier);
                        
                        // The trigger comes from a pool. It is released only after the awaited
                        // triggered effects finish, so one target's reactions complete before the
                        // next target is handled.
                        var eff = TriggerPool.Acquire<OnCharacterReceivedArmor>().Init(
                            target.character,
                            effectContext.CardUser,
                            newProtection);
                        await effectContext.BattleManager.ApplyTriggeredEffects(
                            eff,
                            effectContext,
                            previewContext,
                            cancellationToken);
                        TriggerPool.Release(eff);
                    }

                    if(protectionMin == protectionMax)
                    {
                        previewContext?.SetSmartStringArg(
                            armorToken, $"<color=green>{protectionMin}</color>");
                    }
                    else
                    {
                        previewContext?.SetSmartStringArg(
                            armorToken, $"<color=green>{protectionMin}-{protectionMax}</color>");
                    }
                }
                else if (previewContext != null)
                {
                    // Without targets, the preview still shows a value by running the modifiers
                    // with a null target.
                    try
                    {
                        var newProtection = ComputeTargetProtection(protection, effectContext,
                            previewContext, null);
                        previewContext.SetSmartStringArg(
                            armorToken, $"<color=green>{newProtection}</color>");
                    }
                    catch (CardEffectContext.BlackBoardValueNotFoundException)
                    {
                        // A modifier that needs a missing blackboard value throws. The token is
                        // then left as it was rather than failing the preview.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when AllTargets has no targets, when Self has no card user, or when the
        /// expression yields no character. A null result sends the caller to the preview-only
        /// branch.
        /// </summary>
        private TargetList PrepareTargetList(CardEffectContext effectContext)
        {
            TargetList targets = null;
            if (targetType == TargetType.AllTargets)
            {
                if (effectContext.HasTargets())
                {
                    targets = effectContext.targets;
                }
            }
            else if (targetType == TargetType.Self)
            {
                if (effectContext.CardUser == null)
                {
                    return null;
                }
            
                targets = new TargetList(new Target(effectContext.CardUser));
            }
            else if (targetType == TargetType.Expression)
            {
                var character = targetExpression.Evaluate(() => 
                    new CardEffectExpressionContext(effectContext));
                if (character == null)
                {
                    return null;
                }

                targets = new TargetList(new Target(character));
            }
            return targets;
        }

        private int ComputeBaseProtection(CardEffectContext effectContext)
        {
            // Example: armor 2 with a weapon reporting protection 3 gives a base of 5. Without a
            // weapon, or with weapon protection off, the base stays 2.
            int protection = armor;
            if (applyWeaponProtection && effectContext.Weapon != null)
            {
                protection += effectContext.Weapon.GetProtection();
            }

            return protection;
        }

        private int ComputeTargetProtection(int protection, 
            CardEffectContext effectContext, 
            PreviewContext previewContext,
            Target target)
        {
            var newProtection = protection;
            if (armorModifiers != null)
            {
                foreach (var armorModifier in armorModifiers)
                {
                    // Modifiers run in list order, each receiving the previous result, so
                    // reordering the list can change the final value. Each result is cast back to
                    // int.
                    newProtection = (int)armorModifier.Apply(
                        newProtection,
                        effectContext,
                        previewContext,
                        target);
                }
            }

            return newProtection;
        }

        protected override void OnCollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
        {
            // The weapon protection help entry is added only when that option is on. The armor
            // attribute's help is always added.
            if (applyWeaponProtection)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.weaponProtection);
            }
            GlobalSettings.GameplayAttributes.armor.CollectHelpData(helpDatas);
        }

        /// <summary>
        /// Returns the card user's defend weapon for the context's weapon filter. Returns null when
        /// there is no card user, weapon protection is off, or no such weapon exists.
        /// </summary>
        private IWeapon GetWeaponToApplyEffect(CardEffectContext effectContext)
        {
            if (effectContext.CardUser != null && applyWeaponProtection &&
                effectContext.CardUser.GetDefendWeapon(effectContext.WeaponFilter) != null)
            {
                return effectContext.CardUser.GetDefendWeapon(effectContext.WeaponFilter);
            }

            return null;
        }

        public override void CollectWeaponsUsed(HashSet<IWeapon> attackWeapons,
            HashSet<IWeapon> defendWeapons, CardEffectContext effectContext)
        {
            base.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            // This makes the defend weapon count as used by the card, on top of whatever the base
            // class collects.
            var weaponUsed = GetWeaponToApplyEffect(effectContext);
            if (weaponUsed != null)
            {
                defendWeapons.Add(weaponUsed);
            }
        }
    }
}
