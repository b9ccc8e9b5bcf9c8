/*
 * Lets the player choose among generated cards in a picker popup, keeping the effect's coroutine
 * suspended until the popup resolves. Cards are generated from the loot table by the decks
 * manager, using the battle manager's chance of upgraded cards. On a pick, the chosen card is
 * moved to the chosen deck and made permanent, and every other proposed card is removed. On
 * cancel, all proposed cards are removed. Both callbacks clear the shared local popup reference,
 * which the final WaitUntil polls.
 */
using System.Collections;
using System.Collections.Generic;
using CardEngine;
using GameUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace EVROLIN.Inventory.ItemEffect
{
    [System.Serializable]
    public class ItemEffectPickCard : ItemEffectBase
    {
        /// <summary>
        /// Prefab from which the popup is instantiated.
        /// </summary>
        [SerializeField][PrefabWithComponentPicker]
        private CardsPickerPopup cardsPickerPopup;
        /// <summary>
        /// Number of cards offered; the same value is also published to the description.
        /// </summary>
        [SerializeField] private int numberOfCardsToChooseFrom = 3;
        [SerializeField] private DeckDescriptor cardsLootTable;
        [SerializeField] private bool lootCommonCards = true;
        [SerializeField] private bool lootRareCards = true;
        [SerializeField] private bool lootLegendaryCard = true;
        [SerializeField] private string numberOfCardsToChooseFromToken;

        protected override IEnumerator OnApplyEffect(ItemEffectContext effectContext)
        {
            // Declared before the popup is created so both callbacks and the WaitUntil close over
            // this same variable.
            CardsPickerPopup cardsPickerPopupInstance = null;
            var proposedCards = effectContext.decksManager.GenerateCardList(cardsLootTable, numberOfCardsToChooseFrom, true,
                effectContext.battleManager.ChancesOfUpgradedCards, false, lootCommonCards, lootRareCards, lootLegendaryCard);
            cardsPickerPopupInstance = Popup.CreateAndOpen(cardsPickerPopup,
                new CardsPickerPopup.Parameters
                {
                    proposedCards = proposedCards,
                    onPickCard = (CardInstance cardInstance, DeckID targetDeckID) =>
                    {
                        effectContext.decksManager.MoveCardToDeck(cardInstance.CardInstanceId, targetDeckID);
                        foreach (var proposedCard in proposedCards)
                        {
                            // Reference comparison identifies the picked card among the proposals.
                            if(proposedCard == cardInstance)
                            {
                                cardInstance.ChangeInstanceType(CardInstanceType.PermanentCard);
                            }
                            else
                            {
                                // A default id only triggers a log; RemoveCard is still called
                                // with it.
                                if (proposedCard.CardInstanceId == default)
                                {
                                    Debug.LogError($"Invalid CardInstanceId\nCard: {proposedCard.CardDescriptor.name}\n" +
                                                   $"CardInstanceId: {proposedCard.CardInstanceId}\n" +
                                                   $"DeckId: {proposedCard.DeckId}\n" +
                                                   $"CardInstanceType: {proposedCard.Type}\n" +
                                                   $"Parent Name: {proposedCard.transform.parent.name}");
                                }
                                
                                // Unpicked proposals are removed so they do not stay behind as
                                // generated cards.
                                effectContext.decksManager.RemoveCard(proposedCard.CardInstanceId);
                            }
                        }
                        // Clearing the reference is what releases the WaitUntil below.
                        cardsPickerPopupInstance = null;
                    },
                }, null, null);
            // The listener is attached after CreateAndOpen returns, so the instance must be
            // non-null here.
            cardsPickerPopupInstance.onCancel.AddListener(() =>
            {
                cardsPickerPopupInstance = null;
                foreach (var proposedCard in proposedCards)
                {
                    effectContext.decksManager.RemoveCard(proposedCard.CardInstanceId);
                } 
            });

            // Polled each frame; if neither callback runs, the effect never completes.
            yield return new WaitUntil(()=>cardsPickerPopupInstance == null);
        }
        
        protected override void OnPrepareSmartString(LocalizedString smartString, ItemEffectContext effectContext)
        {
            // Without a non-empty token, the card count is not added to the description.
            if (numberOfCardsToChooseFromToken != null && numberOfCardsToChooseFromToken.Length > 0)
            {
                smartString.Add(numberOfCardsToChooseFromToken, new IntVariable()
                {
                    Value = numberOfCardsToChooseFrom
                });
            }
        }
    }
}
