/*
 * Adds an evaluated attribute modifier to the attributes component found on the battle manager. It
 * reports both the modifier value and the resulting attribute value to the preview. Expressions
 * can read HeroCount, which is taken from the battle manager.
 */
using System;
using ExpressionEngine;
using GameplayAttributes;
using Helpers;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.UI;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class ApplyBattleAttributeModifier : CardEffectBase, IActiveDiscardEffect
    {
        [SerializeField]
        private string descriptionToken = "modifierValue";
        /// <summary>
        /// Key of the smart-string argument that receives the attribute's current value after the
        /// modifier is added.
        /// </summary>
        [SerializeField]
        private string attributeValueToken = "newAttributeValue";
        [SerializeField]
        private SerializedModifierWithExpression<AttributeExpressionContext> modifier = new SerializedModifierWithExpression<AttributeExpressionContext>();

        public override bool SupportPreview => true;

        private class AttributeExpressionContext : CardEffectExpressionContext
        {
            /// <summary>
            /// HeroCount keeps its default of 0 when the context has no battle manager.
            /// </summary>
            public AttributeExpressionContext(CardEffectContext effectContext) : base(effectContext)
            {
                if (effectContext.BattleManager != null)
                {
                    HeroCount = effectContext.BattleManager.BattleHeroesCount;
                }
            }

            [ShowInExpressionDocumentation("Number of hero alive at the start of the turn")]
            public int HeroCount { get; set; }
        }

        protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
        {
            var debugSource = effectContext.CardDescriptor ? effectContext.CardDescriptor.name + " CardDescriptor" : null;

            var evaluatedAttribute = modifier.Evaluate(() => new AttributeExpressionContext(effectContext));
            // Set before the battle manager check, so the preview shows the value even when no
            // battle manager exists and nothing is applied.
            previewContext?.SetSmartStringArg(descriptionToken, evaluatedAttribute.GetGenericValue());

            if (effectContext.BattleManager != null)
            {
                var attributes = effectContext.BattleManager.GetComponent<IAttributesComponent>();
                attributes.AddModifier(evaluatedAttribute, debugSource: debugSource);
                // Read after AddModifier, so the text shows the value with this modifier already
                // included.
                previewContext?.SetSmartStringArg(attributeValueToken, attributes.GetCurrentValueAsString(evaluatedAttribute.attribute));
            }
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            modifier.CollectHelpData(helpDatas);
        }
    }
}
