/*
 * Lays cards out in a straight row centred on the stack and can report how far the camera must be
 * for the whole row to fit.
 */
using UnityEngine;

namespace CardEngine
{
    public class LineStack : CardsStack
    {
        [SerializeField] private float spacing = 2.1f;
        [SerializeField] private bool showHelpButton;

        protected override void UpdatePositions()
        {
            // The first card starts half a row to the left: three cards at spacing 2.1 sit at x =
            // -2.1, 0 and 2.1.
            var localPosition = (cards.Count - 1) * spacing / 2f * Vector3.left;
            for (int i = 0; i < cards.Count; i++)
            {
                ApplyPosition(cards[i], cardsHolders[i], localPosition);
                localPosition.x += spacing;
            }
        }
        
        public override float ComputeMinDistanceFromCamera()
        {
            if (cards.Count == 0)
                return 0;
            

            var camera = Camera.main;
            var width = cards.Count * spacing;

            var verticalFovInRadians =camera.fieldOfView * Mathf.Deg2Rad;
            // Converts the vertical field of view to a horizontal one using the aspect ratio, then
            // finds the distance at which half the row width fills half that angle.
            var horizontalFov = 2 * Mathf.Atan(Mathf.Tan(verticalFovInRadians * 0.5f) * camera.aspect);

            return width * 0.5f / Mathf.Tan(horizontalFov * 0.5f);
        }

        protected override void OnCardRemoved(CardLogic card)
        {
            card.CardDisplay.ShowHelpButton(false);
            
        }
        
        protected override void OnCardAdded(CardLogic card)
        {
            card.CardDisplay.ShowHelpButton(showHelpButton);
        }
    }
}
