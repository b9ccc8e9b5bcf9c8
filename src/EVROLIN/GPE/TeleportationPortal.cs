/*
 * Ties a portal object to its interaction. When the interaction starts, it records the portal's
 * tile coordinates in the run save and opens the portal popup for that location. Closing or
 * cancelling the popup resets the interaction, so the portal can be selected again.
 */
using GameUI;
using EVROLIN.Save;
using UnityEngine;
using EVROLIN.WorldMap;

namespace EVROLIN.GPE
{
    [RequireComponent(typeof(InteractionComponent))]
    public class TeleportationPortal : MonoBehaviour
    {
        [SerializeField] private TeleportationPortalPopup teleportationPortalPopup;

        private InteractionComponent interactionComponent;
        private TypedCoordinates<TileCoordinates> portalCoordinates;
        private WorldMapComponent worldMap;

        private void Awake()
        {
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            interactionComponent = GetComponent<InteractionComponent>();
            interactionComponent.onStartInteraction.AddListener(OnStartInteraction);
        }

        public void OnEnable()
        {
            portalCoordinates = worldMap.ConvertToTileCoordinates(transform.position);
        }

        private void OnStartInteraction(GameObject gao)
        {
            if (teleportationPortalPopup != null)
            {
                // The portal is recorded on every use, before the popup opens.
                SaveDataSingleton<RunSaveData>.ActiveSave.portalsCoordinates.Add(portalCoordinates);

                var popup = TeleportationPortalPopup.CreateAndOpen(
                    teleportationPortalPopup,
                    new TeleportationPortalPopup.Parameters()
                    {
                        currentPortalCoordinates = portalCoordinates,
                    }
                );
                popup.onCloseOrCancel.AddListener(canceled =>
                {
                    // Null resets every user, ending the interaction whether the popup was closed
                    // or cancelled.
                    interactionComponent.CancelInteraction(null);
                });
            }
        }
    }
}
