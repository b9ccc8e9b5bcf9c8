/*
 * Piles cards on top of each other with small depth offsets and, once movement has settled, shows
 * only the last card in the list.
 */
using UnityEngine;

namespace CardEngine
{
    public class TopCardOnlyStack : CardsStack
    {
        [SerializeField] private bool reverseStack;

        private const float spacing = 0.015f;

        protected override void UpdatePositions()
        {
            for (int i = 0; i < cards.Count; i++)
            {
                // Earlier cards sit farther along z: with three cards the offsets are 0.06, 0.045
                // and 0.03, and reverseStack flips their sign.
                var position = new Vector3(0, 0, (cards.Count - i + 1) * spacing);
                if (reverseStack)
                    position.z = -position.z;

                cardsHolders[i].transform.localPosition = position;
                ApplyPosition(cards[i], cardsHolders[i], position);
            }
        }

        private bool updateFrontVisibility;
        protected override void LateUpdate()
        {
            base.LateUpdate();
            // Visibility changes wait for tweens to end so that cards stay visible while moving
            // in; a reversed stack shows its top card face down.
            if (updateFrontVisibility && !IsTweening())
            {
                for (int i = 0; i < cards.Count - 1; i++)
                    cards[i].gameObject.SetActive(false);
                if (cards.Count > 0)
                    cards[cards.Count - 1].gameObject.SetActive(true);
                if(reverseStack && cards.Count > 0)
                    cards[cards.Count - 1].ShowFront(false);
                updateFrontVisibility = false;
            }
        }

        protected override void OnCardRemoved(CardLogic card)
        {
            // A card leaving is made active and face up again, since this stack may have hidden
            // it.
            card.gameObject.SetActive(true);
            card.ShowFront(true);
            updateFrontVisibility = true;
        }
        
        protected override void OnCardAdded(CardLogic card)
        {
            updateFrontVisibility = true;
        }
    }
}
