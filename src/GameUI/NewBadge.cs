/*
 * Shows a "new" badge on a card while its descriptor is not yet discovered in the global save,
 * checking again every frame. It finds the card through the nearest CardDisplay in its parents,
 * and it hides itself when there is none.
 */
using CardEngine;
using UnityEngine;

namespace GameUI
{
    public class NewBadge : MonoBehaviour
    {
        private CardDescriptor cardDescriptor;
        private EVROLIN.Progression.ProgressionManager progressionManager;

        // Start is called before the first frame update
        void Start()
        {
            var cardDisplay = GetComponentInParent<CardDisplay>();
            if (cardDisplay != null)
            {
                progressionManager = GameManagers.GetManager<EVROLIN.Progression.ProgressionManager>();
                cardDescriptor = cardDisplay.CardDescriptor;

                gameObject.SetActive(!progressionManager.GlobalSaveData.IsDiscovered(cardDescriptor));
            }
            else
            {
                Debug.LogError("Couldn't find a cardDisplay component in the parents");
                // Hiding the object also stops Update, so it never runs without a progression
                // manager.
                gameObject.SetActive(false);
            }
        }

        void Update()
        {
            // Once this hides the object, its own Update stops running, so the badge stays hidden
            // unless something else reactivates it.
            gameObject.SetActive(!progressionManager.GlobalSaveData.IsDiscovered(cardDescriptor));
        }
    }
}
