/*
 * Drives the two upgrade badges of the CardDisplay in its parents. The max-level badge is set once
 * at Start. The upgrade-available badge is refreshed every frame while the card instance's object
 * is active in the hierarchy, using ProgressionManager to check for upgrade material.
 */
using CardEngine;
using EVROLIN.Progression;
using UnityEngine;
using UnityEngine.Serialization;

namespace GameUI
{
    public class UpgradeBadge : MonoBehaviour
    {
        [SerializeField] private GameObject maxUpgradeBadge;
        [SerializeField] private GameObject upgradeAvailableBadge;
        private CardInstance cardInstance;

        ProgressionManager progressionManager;
        private void Awake()
        {
            // The manager is fetched in Awake so it is ready when Start and Update use it.
            progressionManager = GameManagers.GetManager<ProgressionManager>();
        }

        // Start is called before the first frame update
        void Start()
        {
            var cardDisplay = GetComponentInParent<CardDisplay>();
            if (cardDisplay != null)
            {
                cardInstance = cardDisplay.CardInstance;

                // The max-level badge is not refreshed in Update, so it reflects the level at
                // Start.
                maxUpgradeBadge.SetActive(cardInstance.HasReachMaxUpgradeLevel());
                upgradeAvailableBadge.SetActive(progressionManager.HaveCardUpgradeMaterial(cardInstance));
            }
            else
            {
                Debug.LogError("Couldn't find a cardDisplay component in the parents");
                // Without a CardDisplay the whole badge is hidden, which also stops Update.
                gameObject.SetActive(false);
            }
        }

        void Update()
        {
            // Skips the check while the card instance's object is inactive in the hierarchy.
            if (cardInstance != null && cardInstance.gameObject.activeInHierarchy)
            {
                upgradeAvailableBadge.SetActive(progressionManager.HaveCardUpgradeMaterial(cardInstance));
            }
        }
    }
}
