/*
 * Outside preview, evaluates a character and a navigation node from the effect context and, when
 * that character has a LocomotionComponent and is moving, cancels a pause on that node. A null
 * character or one without locomotion is ignored.
 */
using System;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect n°29
	/// </summary>
    [Serializable]
    public class CancelPauseOnNode : CardEffectBase, IMonsterEffect
    {
        [SerializeField] private ICharacterExpression<CardEffectExpressionContext> character = new();
        [SerializeField] private NavigationNodeExpression<CardEffectExpressionContext> node = new();
        
        protected override void OnApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext)
        {
            // A preview context means the card is only being previewed, so the character's
            // movement is left untouched.
            if (previewContext != null)
                return;

            ICharacter evaluatedCharacter = character.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
            NavigationNode evaluatedNode = node.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
            
            if (evaluatedCharacter != null &&evaluatedCharacter.TryGetComponent(out LocomotionComponent locomotion))
            {
                // A stationary character is skipped, so the cancel call only reaches characters
                // currently in motion.
                if (locomotion.IsMoving())
                    locomotion.CancelPauseOnCell(evaluatedNode);
            }
        }
    }
}
