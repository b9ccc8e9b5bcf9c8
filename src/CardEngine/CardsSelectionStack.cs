/*
 * Lays cards out in a row like LineStack and lets the player toggle cards in and out of a
 * selection by clicking them. The selection order is kept in selectedCards, oldest first, and each
 * card's highlight state is set to match whether it is in that list. When the cap is lowered or
 * exceeded, the oldest selections are dropped first, so after a click the list never holds more
 * than maxSelectableCards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CardEngine
{
    /**
     * Line cards stack that allows to select multiple cards in the stack.
     */
    public class CardsSelectionStack : LineStack
    {
        public List<CardLogic> SelectedCards => selectedCards;
        
        private List<CardLogic> selectedCards = new List<CardLogic>();
        /// <summary>
        /// Defaults to no practical cap; lowering it later trims the current selection right away.
        /// </summary>
        private int maxSelectableCards = int.MaxValue;

        public void SetMaxSelectableCards(int maxCount)
        {
            maxSelectableCards = maxCount;

            while(selectedCards.Count > maxSelectableCards)
                UnselectOldestSelection();
        }

        protected override void OnCardAdded(CardLogic card)
        {
            base.OnCardAdded(card);
            if (card.TryGetComponent(out SelectableObject selectableObject))
            {
                // The click listener is attached on add and detached in OnCardRemoved, so a card
                // moved to another stack no longer toggles selection here.
                selectableObject.onSelect.AddListener(OnCardClicked);
            }
            
            card.CardDisplay.SetHighlightState(CardDisplay.HighLightState.None);
        }

        protected override void OnCardRemoved(CardLogic card)
        {
            base.OnCardRemoved(card);
            if(card.TryGetComponent(out SelectableObject selectableObject))
            {
                selectableObject.onSelect.RemoveListener(OnCardClicked);
            }

            if (selectedCards.Contains(card))
            {
                selectedCards.Remove(card);
                card.CardDisplay.SetHighlightState(CardDisplay.HighLightState.None);
            }
        }

        /// <summary>
        /// Toggle the selection of the card
        /// </summary>
        private void OnCardClicked(Vector2 cursorPos, Vector3 hitPos, GameObject gao)
        {
            var card = gao.GetComponent<CardLogic>();
            if(card == null)
                return;
            
            if (selectedCards.Contains(card))
            {
                selectedCards.Remove(card);
                card.CardDisplay.SetHighlightState(CardDisplay.HighLightState.None);
            }
            else
            {
                selectedCards.Add(card);
                card.CardDisplay.SetHighlightState(CardDisplay.HighLightState.Highlighted);

                // Going over the cap drops the first-selected card: with a cap of 2 and A, B
                // selected, clicking C leaves B, C.
                if(selectedCards.Count > maxSelectableCards)
                    UnselectOldestSelection();
            }
        }

        private void UnselectOldestSelection()
        {
            var card = selectedCards[0];
            selectedCards.RemoveAt(0);
            card.CardDisplay.SetHighlightState(CardDisplay.HighLightState.None);
        }
    }
}
