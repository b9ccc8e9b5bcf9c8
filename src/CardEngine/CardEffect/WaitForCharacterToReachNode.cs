/*
 * Evaluates a character and a navigation node from the effect context, then waits, polling each
 * frame, until the character's navigation anchor reports that node as its current cell or the
 * token cancels. It requests no movement itself, so it completes only when other code brings the
 * character to that node.
 */
using System;
using Cysharp.Threading.Tasks;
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
    public class WaitForCharacterToReachNode : CardEffectBase, IMonsterEffect
    {
        [SerializeField] private ICharacterExpression<CardEffectExpressionContext> character = new();
        [SerializeField] private NavigationNodeExpression<CardEffectExpressionContext> node = new();
        
        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, System.Threading.CancellationToken cancellationToken = default)
        {
            ICharacter evaluatedCharacter = character.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
            NavigationNode evaluatedNode = node.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
            
            // Requires the character expression to yield a non-null character, since the predicate
            // reads its anchor on every poll.
            await UniTask.WaitWhile(() => evaluatedCharacter.NavigationAnchor.CurrentCell != evaluatedNode, cancellationToken: cancellationToken);
        }
    }
}
