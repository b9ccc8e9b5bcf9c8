/*
 * Evaluates a character and a navigation node and, if the character is moving, asks its
 * LocomotionComponent to pause on that node. When waitForTargetOnNode is set, it then waits until
 * the character's current cell equals the node. The preview context is never checked, and a
 * character that is null, stationary or lacks locomotion is neither paused nor awaited.
 */
using System;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Serialization;

namespace CardEngine.CardEffect
{
	/// <summary>
	/// LD : LGD_CardsEffect n°29
	/// </summary>
    [Serializable]
    public class RequestCharacterPauseOnNode : CardEffectBase, IMonsterEffect
    {
        [SerializeField] private bool waitForTargetOnNode = true;
        [SerializeField] private ICharacterExpression<CardEffectExpressionContext> character = new();
        [SerializeField] private NavigationNodeExpression<CardEffectExpressionContext> node = new();

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, System.Threading.CancellationToken cancellationToken = default)
        {
            ICharacter evaluatedCharacter = character.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));
            NavigationNode evaluatedNode = node.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));

            if (evaluatedCharacter != null && evaluatedCharacter.TryGetComponent(out LocomotionComponent locomotion))
            {
                // The moving state is read once, before the request, so the wait below only runs
                // when a pause was actually requested.
                bool isMoving = locomotion.IsMoving();
                if (isMoving)
                    locomotion.RequestPauseOnCell(evaluatedNode);
            
                if (waitForTargetOnNode && isMoving)
                {
                    await UniTask.WaitWhile(() => evaluatedCharacter.NavigationAnchor.CurrentCell != evaluatedNode, cancellationToken: cancellationToken);
                }
            }
        }
    }
}
