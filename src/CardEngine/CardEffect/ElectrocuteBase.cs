/*
 * Base for electric damage card effects. It computes a base damage from an expression, optionally
 * adding the card user's weapon or magic damage. It writes that weapon figure into preview text
 * and then passes control to the subclass's DoApplyEffect. It also marks the effect as an attack
 * and adds the electric damage type, plus the matching weapon damage entry, to the help data.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.GameUI;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    internal abstract class ElectrocuteBase : CardEffectBase, IMonsterEffect
    {
        [SerializeField] 
        private IntExpression<CardEffectExpressionContext> damageExpression = new IntExpression<CardEffectExpressionContext>(0);
        [SerializeField]
        private string weaponDamageToken = "weapon_damage";
        [SerializeField] 
        protected WeaponDamageType applyWeaponDamage = WeaponDamageType.None;
        [SerializeField] 
        protected CharacterFilter characterFilter = CharacterFilter.All;

        /// <summary>
        /// Chooses which card user damage value, if any, is added on top of damageExpression.
        /// </summary>
        protected enum WeaponDamageType
        {
            None,
            WeaponDamage,
            MagicDamage
        }
        
        public override bool SupportPreview => true;
        
        public override bool IsAttackEffect()
        {
            return true;
        }
        
        /// <summary>
        /// The weapon damage token is only set when there is a card user, but DoApplyEffect runs in
        /// every case.
        /// </summary>
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            if (effectContext.CardUser != null)
            {
                if (applyWeaponDamage == WeaponDamageType.WeaponDamage)
                {
                    // Wrapped in a red color tag for the preview text.
                    previewContext?.SetSmartStringArg(weaponDamageToken, $"<color=red>{effectContext.CardUser.GetWeaponDamage(effectContext.WeaponFilter)}</color>");
                }
                else if (applyWeaponDamage == WeaponDamageType.MagicDamage)
                {
                    previewContext?.SetSmartStringArg(weaponDamageToken, $"<color=red>{effectContext.CardUser.GetWeaponMagicDamage(effectContext.WeaponFilter)}</color>");
                }
            }
            await DoApplyEffect(effectContext, previewContext, cancellationToken);
        }

        /// <summary>
        /// Example: an expression value of 3 with WeaponDamage and a weapon damage of 4 gives 7.
        /// When applyWeaponDamage is not None, the card user is dereferenced, so it must be
        /// non-null.
        /// </summary>
        protected int ComputeBaseDamage(CardEffectContext effectContext)
        {
            int baseDamage = damageExpression.Evaluate(() => new CardEffectExpressionContext(effectContext));
            
            if (applyWeaponDamage == WeaponDamageType.WeaponDamage)
            {
                baseDamage += effectContext.CardUser.GetWeaponDamage(effectContext.WeaponFilter);
            }

            if (applyWeaponDamage == WeaponDamageType.MagicDamage)
            {
                baseDamage += effectContext.CardUser.GetWeaponMagicDamage(effectContext.WeaponFilter);
            }

            return baseDamage;
        }

        /// <summary>
        /// Subclasses perform the actual electrocution here, normally using ComputeBaseDamage.
        /// </summary>
        protected abstract UniTask DoApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default);

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            GlobalSettings.HelpSettings.CollectDamageTypeHelpData(DamageType.Electric, helpDatas);
            if (applyWeaponDamage == WeaponDamageType.WeaponDamage)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.weaponDamage);
            }

            if (applyWeaponDamage == WeaponDamageType.MagicDamage)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.weaponMagicDamage);
            }
        }
    }
}
