/*
 * Heals each targeted character by an integer expression evaluated with that character as target.
 * When a token is set, it publishes the healed amount, evaluated with no target, to the item
 * description.
 */
using System.Collections;
using EVROLIN.Utils;
using UnityEngine;

namespace EVROLIN.Inventory.ItemEffect
{
    [System.Serializable]
    public class Heal : ItemEffectBase
    {
        [UnityEngine.SerializeField] private ExpressionEngine.IntExpression<ItemEffectWithTargetExpressionContext> heal = new();
        [SerializeField] private string healToken;
        protected override IEnumerator OnApplyEffect(ItemEffectContext effectContext)
        {
            foreach (var target in effectContext.targets)
            {
                // The expression is evaluated per target, so each character can be healed a
                // different amount.
                var healAmount = heal.Evaluate(() => new ItemEffectWithTargetExpressionContext(effectContext, target));
                target.LifeComponent.Heal(healAmount);
            }
            yield return null;
        }
        
        protected override void OnPrepareSmartString(UnityEngine.Localization.LocalizedString smartString, ItemEffectContext effectContext)
        {
            // With a null or empty token, nothing is added and the description gets no heal value.
            if (healToken != null && healToken.Length > 0)
            { 
                // This preview uses a null target, so target-dependent amounts show their
                // no-target value.
                var healAmount = heal.Evaluate(() => new ItemEffectWithTargetExpressionContext(effectContext, null)); 
                smartString.Add(healToken, new UnityEngine.Localization.SmartFormat.PersistentVariables.IntVariable()
                {
                    Value = healAmount
                });
            }
        }
    }
}
