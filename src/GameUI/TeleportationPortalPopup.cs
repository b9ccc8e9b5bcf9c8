/*
 * Portal popup that teleports all heroes to the tile of the first non-custom player marker. With
 * more than one saved portal coordinate, Open shows the teleport text and the map and hooks the
 * button; otherwise it shows the can't-teleport text and hides the map. Update enables the button
 * only while that marker exists, differs from the current portal's coordinates, and its content
 * holds a TeleportationPortal. The teleport coroutine closes the popup only after the world map's
 * completion callback has fired and streaming has stopped.
 */
using EVROLIN.Save;
using System.Collections;
using System.Collections.Generic;
using Dino.LocalizationKeyGenerator;
using EVROLIN.GameUI;
using EVROLIN.Progression;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace GameUI
{
    public class TeleportationPortalPopup : PopupWithParameters<TeleportationPortalPopup.Parameters>
    {
        [System.Serializable]
        public class Parameters : PopupParameters
        {
            public TypedCoordinates<TileCoordinates> currentPortalCoordinates;
        }
        
        [SerializeField] private LocalizeStringEvent underText;
        [SerializeField] private Button teleportButton;
        [SerializeField] private MapDisplay mapDisplay;
        [SerializeField, AutoKey("{rootName}_TeleportString", true)] private LocalizedString teleportString;
        [SerializeField, AutoKey("{rootName}_CantTeleportString", true)] private LocalizedString cantTeleportString;
        
        private PlayerMarkersManager playerMarkersManager;
        /// <summary>
        /// These are the coordinates of the portal that opened the popup; Update compares the
        /// target against them to refuse a teleport onto the same portal.
        /// </summary>
        private TypedCoordinates<TileCoordinates> currentPortalCoordinates;

        private void Awake()
        {
            playerMarkersManager = GameManagers.GetManager<PlayerMarkersManager>();
        }
        
        public override void Open(GameObject parent, Parameters popupParameters)
        {
            currentPortalCoordinates = popupParameters.currentPortalCoordinates;
            
            if (SaveDataSingleton<RunSaveData>.ActiveSave.portalsCoordinates.Count > 1)
            {
                underText.StringReference = teleportString;
                mapDisplay.gameObject.SetActive(true);
                teleportButton.onClick.AddListener(() =>
                {
                    // The target is read at click time, so it follows whatever marker exists when
                    // the button is pressed, not the one present at Open.
                    StartCoroutine(DoTeleportCoroutine(playerMarkersManager.FirstNonCustomMarker.coordinates));
                });
            }
            else
            {
                underText.StringReference = cantTeleportString;
                mapDisplay.gameObject.SetActive(false);
            }
        }

        private IEnumerator DoTeleportCoroutine(TypedCoordinates<TileCoordinates> teleportCoordinates)
        {
            var worldMap = GameManagers.WorldMap.GetComponent<EVROLIN.WorldMap.WorldMapComponent>();
            bool teleportDone = false;
            GameManagers.WorldMap.GetComponent<EVROLIN.WorldMap.WorldMapComponent>().TeleportAllHeroesToCoordinates(teleportCoordinates, () =>
            {
                teleportDone = true;
            });
            yield return new WaitUntil(() => teleportDone && !worldMap.IsStreaming);
            Close();
        }

        private void Update()
        {
            var firstNonCustomMarker = playerMarkersManager.FirstNonCustomMarker;
            // A null marker, the current portal's own tile, or content without a
            // TeleportationPortal each leave the button disabled.
            if(firstNonCustomMarker != null && firstNonCustomMarker.coordinates != currentPortalCoordinates && firstNonCustomMarker.contentRef.GetFirstComponent<EVROLIN.GPE.TeleportationPortal>() != null)
            {
                teleportButton.interactable = true;
            }
            else
            {
                teleportButton.interactable = false;
            }
        }
    }
}
