/*
 * Base for selectors that let the player pick cards. A subclass supplies the candidates, the
 * filter narrows them, and the cards manager is asked to show a selection prompt with min and max
 * counts evaluated from expressions. SelectCards then waits each frame until the manager's
 * callback fires. The callback copies the chosen and rejected cards into the caller's lists and
 * can record the chosen count on the effect blackboard. PrepareSmartStringArgs exposes the
 * evaluated min and max counts to preview text under configurable tokens.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Dino.LocalizationKeyGenerator;
using ExpressionEngine;
using EVROLIN;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Pool;

namespace CardEngine.CardEffect.CardsSelectors
{
    [Serializable]
    public abstract class CardsSelectorWithUserSelection : CardsSelector
    {
        /// <summary>
        /// Passed through to RequestCardsSelection; the cards manager decides what they do to the
        /// card stacks.
        /// </summary>
        [SerializeField] private bool restoreSelectedCardsStack = true;
        [SerializeField] private bool restoreUnselectedCardsStack = true;
        /// <summary>
        /// Evaluated on each request against the current effect context, so the counts can depend
        /// on game state. Both counts default to one card.
        /// </summary>
        [SerializeField] private IntExpression<CardEffectExpressionContext> minSelectedCardCount = new(1);
        [SerializeField] private IntExpression<CardEffectExpressionContext> maxSelectedCardCount = new(1);
        [SerializeField] [AutoKey("{rootName}_CardSelectionText", "CardDescription")] private LocalizedString selectionText;
        [SerializeField] private string minSelectedCardCountToken;
        [SerializeField] private string maxSelectedCardCountToken;
        /// <summary>
        /// Blackboard key for the number of cards picked; when it is null or empty nothing is
        /// written.
        /// </summary>
        [SerializeField] private string selectedCardCountBlackboardValue;

        /// <summary>
        /// Supplies the candidate cards; it is enumerated once per SelectCards call, before
        /// filtering.
        /// </summary>
        protected abstract IEnumerable<CardInstance> EnumerateCards(CardEffectContext effectContext);

        public override async UniTask SelectCards(CardEffectContext effectContext, Predicate<CardInstance> filter,
            List<CardInstance> selectedCards = null, List<CardInstance> unselectedCards = null,
            CancellationToken cancellationToken = default)
        {
            // The pooled list goes back to the pool only when the using block ends, after the
            // await, so it stays valid while the prompt is open.
            using (CollectionPool<List<CardInstance>, CardInstance>.Get(out List<CardInstance> cardList))
            {
                foreach (var card in EnumerateCards(effectContext))
                {
                    if (filter is null || filter(card))
                    {
                        cardList.Add((card));
                    }
                }

                // selectedCards is cleared here, but unselectedCards is only appended to.
                selectedCards?.Clear();

                // With no candidates no prompt is shown and the method returns at once, leaving
                // selectedCards empty.
                if (cardList.Count > 0)
                {
                    bool done = false;
                    Dictionary<string, string> smartStringArgs = new Dictionary<string, string>();
                    
                    // A fresh LocalizedString is built on each call, and its single argument is
                    // the dictionary filled below. Smart-string tokens then resolve for this card
                    // and context without touching the serialized field.
                    LocalizedString selectionText = new LocalizedString(
                        this.selectionText.TableReference, 
                        this.selectionText.TableEntryReference) {Arguments = new object[1]{smartStringArgs} };
                    
                    effectContext.CardInstance.PrepareSmartStringArgs(selectionText, smartStringArgs, effectContext.CardUser, effectContext.targets, effectContext.BattleManager);

                    effectContext.CardsManager.RequestCardsSelection(cardList,
                        minSelectedCardCount.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext))), 
                        maxSelectedCardCount.Evaluate(new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext))),
                        selectionText,
                        (List<CardInstance> selected, List<CardInstance> unselected) =>
                        {
                            if (selectedCardCountBlackboardValue is not null && selectedCardCountBlackboardValue.Length > 0)
                            {
                                effectContext.AddValueToBlackBoard(selectedCardCountBlackboardValue, selected.Count);
                            }
                            selectedCards?.AddRange(selected);
                            unselectedCards?.AddRange(unselected);
                            done = true;
                        }, restoreSelectedCardsStack, restoreUnselectedCardsStack);

                    // Checks the flag on each Update. Cancelling the token ends the wait with an
                    // OperationCanceledException.
                    await UniTask.WaitUntil(() => done, PlayerLoopTiming.Update, cancellationToken);
                }
            }
        }

        public override void PrepareSmartStringArgs(CardEffectContext effectContext, PreviewContext previewContext)
        {
            base.PrepareSmartStringArgs(effectContext, previewContext);

            // Tokens are set only when a preview context asks for smart-string arguments; empty
            // token names are skipped.
            if (previewContext is not null && previewContext.PrepareSmartStringArgs)
            {
                if (minSelectedCardCountToken is not null && minSelectedCardCountToken.Length > 0)
                {
                    int cardCount = minSelectedCardCount.Evaluate(
                        new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));

                    previewContext.SetSmartStringArg(minSelectedCardCountToken, cardCount);
                }
                if (maxSelectedCardCountToken is not null && maxSelectedCardCountToken.Length > 0)
                {
                    int cardCount = maxSelectedCardCount.Evaluate(
                        new ContextAllocator<CardEffectExpressionContext>(() => new CardEffectExpressionContext(effectContext)));

                    previewContext.SetSmartStringArg(maxSelectedCardCountToken, cardCount);
                }
            }
        }
    }
}
