/*
 * Replaces the effect context's card user with the character from an expression, which may be
 * null, and optionally sets the weapon in use according to weaponSelection. The attack and defend
 * choices ask the new user for a weapon matching weaponFilter, the expression choice evaluates its
 * own weapon expression, and DontSetWeapon leaves the current weapon unchanged. The effect
 * supports preview and completes synchronously.
 */
using System;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect n°17
	/// </summary>
    [Serializable]
    public class SetCardUser : CardEffectBase
    {
	    private enum WeaponSelection
	    {
		    DontSetWeapon = 0,
		    AttackWeapon = 1,
		    DefendWeapon = 2,
		    Expression = 3,
	    }
	    
        [SerializeField] private ICharacterExpression<CardEffectExpressionContext> cardUser = new ();
        [SerializeField] private WeaponSelection weaponSelection;
        [SerializeField] private HeroWeapon.CategoryFlags weaponFilter;
        [SerializeField] private IWeaponExpression<CardEffectExpressionContext> weaponExpression = new();

        public override bool SupportPreview => true;

        protected override UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, System.Threading.CancellationToken cancellationToken = default)
        {
	        ICharacter newCardUser = cardUser.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
	        // When a debug context exists, the chosen user's name, or "null", is appended to the
	        // last effect-begin message.
	        effectContext.DebugContext?.AmendLastEffectBeginMessage(newCardUser != null ? newCardUser.name : "null");
	        effectContext.SetCardUser(newCardUser);
	        
	        // Retrieve weapon used if defined
			if (newCardUser != null && weaponSelection == WeaponSelection.AttackWeapon)
			{
				effectContext.SetWeaponUsed(newCardUser.GetAttackWeapon(weaponFilter), weaponFilter);
			}
			else if (newCardUser != null && weaponSelection == WeaponSelection.DefendWeapon)
			{
				effectContext.SetWeaponUsed(newCardUser.GetDefendWeapon(weaponFilter), weaponFilter);
			}
			else if (weaponSelection == WeaponSelection.Expression)
			{
				effectContext.SetWeaponUsed(
					weaponExpression.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext))), weaponFilter);
			}
	        
	        return UniTask.CompletedTask;
        }
    }
}
