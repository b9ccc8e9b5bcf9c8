/*
 * Sets up the popup that starts a new run: hero display, start button, an optional
 * weapons-inventory toggle and the starting-position map. The number of charted starting positions
 * picks the layout. With none, the weapons replace the map and no selection is needed. With one, a
 * marker is placed automatically; with more, the player places it. Update enables start only while
 * a usable selection exists, and a start click hands the first marker's content, or null, to
 * onPierSelected.
 */
using GameUI;
using EVROLIN;
using EVROLIN.GameUI;
using EVROLIN.Inventory;
using EVROLIN.Progression;
using EVROLIN.WorldMap;
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Localization.Components;
using NewRunPopupParameters = EVROLIN.GameUI.NewRunPopup.Parameters;

namespace EVROLIN.GameUI
{
    public class NewRunPopup : PopupWithParameters<NewRunPopupParameters>
    {
        [SerializeField] private Button startButton;
        [SerializeField] private Button showWeaponsInventoryButton;
        [SerializeField] private HeroDisplay heroDisplay = null;
        [SerializeField] private MapDisplay mapDisplay = null;

        [SerializeField] private LocalizedString chooseWeaponText;
        [SerializeField] private LocalizedString choosePierText;
        [SerializeField] private LocalizedString showMapText;

        private PlayerMarkersManager playerMarkersManager = default;
        private bool isShowingWeaponInventory = false;
        private LocalizeStringEvent showWeaponsInventoryButtonText;
        /// <summary>
        /// Kept from Open for use by the weapons toggle and Update.
        /// </summary>
        private Parameters parameters;
        
        private void Awake()
        {
            playerMarkersManager = GameManagers.TryGetManager<PlayerMarkersManager>();
            showWeaponsInventoryButtonText = showWeaponsInventoryButton.GetComponentInChildren<LocalizeStringEvent>();
        }
        
        public override void Open(GameObject parent, Parameters popupParameters)
        {
            parameters = popupParameters;
            heroDisplay.Setup(popupParameters.hero, false, null);

            if (popupParameters.onPierSelected != null)
            {
                // The first marker is read at click time, not at Open; with no marker the callback
                // gets null.
                startButton.onClick.AddListener(() =>
                {
                    popupParameters.onPierSelected(
                        this,
                        playerMarkersManager.Markers.Count > 0
                        ? playerMarkersManager.Markers[0].contentRef
                        : null);
                });
            }
            else
            {
                // With no callback there is nothing to start, so the button is hidden.
                startButton.gameObject.SetActive(false);
            }

            // weapons inventory button only if there are weapons and at least one charted starting position
            if(GameManagers.GetManager<InventoryManager>().Weapons.Count > 0 && popupParameters.numberOfChartedStartingPositions > 0)
            {
                showWeaponsInventoryButton.gameObject.SetActive(true);
                showWeaponsInventoryButton.onClick.AddListener(OnClickShowWeaponsInventory);
                showWeaponsInventoryButtonText.StringReference = showWeaponsInventoryButtonText.StringReference;
            }
            else
            {
                // Reached when there are no weapons or no charted positions; the toggle is hidden
                // and the view is fixed here once.
                showWeaponsInventoryButton.gameObject.SetActive(false);
                
                // display the weapons when there is no map
                if (popupParameters.numberOfChartedStartingPositions == 0)
                {
                    heroDisplay.ShowWeaponInventory();
                    mapDisplay.gameObject.SetActive(false);
                }
                else
                {
                    heroDisplay.HideWeaponInventory();
                    mapDisplay.gameObject.SetActive(true);
                }
            }

            // Exactly one charted position leaves nothing to choose, so marking defaultSelection
            // lets Update enable start straight away.
            if (popupParameters.numberOfChartedStartingPositions == 1)
            {
                // auto-create marker on the only one starting position
                playerMarkersManager.AddMarker(new MarkerData(popupParameters.defaultSelection));
            }

            // center the map on the default starting position
            if (popupParameters.numberOfChartedStartingPositions > 0)
            {
                mapDisplay.TryCenterMap(popupParameters.defaultSelection);
            }
        }

        private void OnClickShowWeaponsInventory()
        {
            // Switches between weapons and map. The button text names what the next click shows,
            // or asks for a pier when several positions exist and none is marked.
            if (isShowingWeaponInventory)
            {
                heroDisplay.HideWeaponInventory();
                mapDisplay.gameObject.SetActive(true);
                isShowingWeaponInventory = false;
                showWeaponsInventoryButtonText.StringReference = chooseWeaponText;
            }
            else
            {
                heroDisplay.ShowWeaponInventory();
                mapDisplay.gameObject.SetActive(false);
                isShowingWeaponInventory = true;

                // if several starting positions are available and there is no marker, show the choose pier text
                if (parameters.numberOfChartedStartingPositions > 1 && playerMarkersManager.Markers.Count == 0)
                {
                    showWeaponsInventoryButtonText.StringReference = choosePierText;
                }
                else
                {
                    showWeaponsInventoryButtonText.StringReference = showMapText;
                }
            }
        }

        void Update()
        {
            // Only the first non-custom marker counts, and only if its content has a
            // StartingPosition component.
            StartingPosition selectedStartingPosition = null;
            if (playerMarkersManager.FirstNonCustomMarker != null)
            {
                selectedStartingPosition = playerMarkersManager.FirstNonCustomMarker.contentRef.GetFirstComponent<StartingPosition>();
            }
            // For example, with 3 charted positions and no marker the button stays disabled, while
            // with 0 positions it is always enabled.
            startButton.interactable = selectedStartingPosition != null || parameters.numberOfChartedStartingPositions == 0;
        }

        [Serializable]
        public class Parameters : PopupParameters
        {
            public Action<NewRunPopup, PoiContentReference> onPierSelected;
            public Hero hero;
            /// <summary>
            /// Drives the layout in Open: 0 hides the map, 1 auto-marks defaultSelection, and more
            /// leaves the choice to the player.
            /// </summary>
            public int numberOfChartedStartingPositions;
            public PoiContentReference defaultSelection;
        }
    }
}
