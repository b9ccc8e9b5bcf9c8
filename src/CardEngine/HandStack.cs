/*
 * Fans the hand out along an arc of a circle whose chord is width and whose rise is height,
 * capping the spread at maxCardAngle per gap between cards. Cards being dragged are skipped, and
 * the card being played is placed only when it is also the card to recenter. The inspected card is
 * raised and pushed forward, and the cards after it are shifted along the arc to open a gap.
 */
using UnityEngine;

namespace CardEngine
{
    public class HandStack : CardsStack
    {
        [SerializeField] private float height = 0.5f;
        [SerializeField] private float width = 1.0f;
        [Range(0, 90)] [SerializeField] private float maxCardAngle = 5f;
        [SerializeField] private float yPerCard = -0.005f;
        [SerializeField] private float zDistance;
        [SerializeField] private float inspectionYOffset = 1.5f;
        [SerializeField] private float inspectionZOffset = -0.5f;
        [SerializeField] private float inspectionSpacing = 0.6f;
        
        protected override void UpdatePositions()
        {
            // Radius of the circle through the arc, from its chord and rise: width 1 and height
            // 0.5 give 0.25 + 1/4 = 0.5; for a near-zero height, width squared over 0.001 is used
            // instead.
            var centerHeight = Mathf.Abs(height) < 0.001f ? width * width / 0.001f * Mathf.Sign(height) : height / 2f + width * width / (8 * height);
            var angle = 2 * Mathf.Asin(0.5f * width / centerHeight) * Mathf.Rad2Deg;
            // With that radius the arc spans 180 degrees, but three cards with maxCardAngle 5 cap
            // it at 10, giving steps of 5 and rotations of 5, 0 and -5.
            angle = Mathf.Sign(angle) * Mathf.Min(Mathf.Abs(angle), maxCardAngle * (cards.Count - 1));
            var angleStep = cards.Count == 1 ? 0 : angle / (cards.Count - 1f);
            bool hasInspected = false;
            int currentIndex = 0;
            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i].CardInstance == cardsManager.CardInstanceBeingPlayed)
                {
                    if (cards[i].CardInstance == cardsManager.CardToRecenter)
                    {
                        if (cards[i].CardInstance.HideRecenteredCardOnPlay)
                        {
                            ApplyPosition(cards[i], cardsHolders[i], 
                                new Vector3(0,height-inspectionYOffset / 2, inspectionZOffset),
                                Vector3.zero); 
                        }
                        else
                        {
                            ApplyPosition(cards[i], cardsHolders[i],
                                new Vector3(0, height + inspectionYOffset, inspectionZOffset),
                                Vector3.zero);
                        }
                    }
                }
                else if (!cards[i].IsDragged)
                {
                    // Cards after the inspected one are shifted by inspectionSpacing along the arc
                    // to make room around it.
                    float index = hasInspected ? currentIndex + inspectionSpacing : currentIndex;

                    Vector3 toCenter = new Vector3(0, centerHeight, 0);
                    toCenter = Quaternion.Euler(0, 0, angle / 2f - angleStep * index) * toCenter;
                    if (cards[i] == cardInspected)
                    {
                        toCenter.y = centerHeight + inspectionYOffset;
                        hasInspected = true;
                        toCenter.z += inspectionZOffset;
                    }
                    else
                    {
                        toCenter += currentIndex * new Vector3(0, yPerCard, zDistance);
                    }

                    // Shifts the circle down so that the top of the arc sits at height.
                    toCenter.y += height - centerHeight;

                    ApplyPosition(cards[i], cardsHolders[i], toCenter,
                        new Vector3(0, 0, cards[i] == cardInspected ? 0 : angle / 2f - angleStep * i));
                    currentIndex++;
                }
            }
        }
    }
}
