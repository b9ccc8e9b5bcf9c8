/*
 * Statue that exposes the object activation crystals aim their beams at and opens a statue popup
 * when interacted with. Closing or cancelling that popup ends the interaction.
 */
using GameUI;
using EVROLIN.WorldMap;
using UnityEngine;

namespace EVROLIN.GPE
{
    [RequireComponent(typeof(InteractionComponent))]
    public class EndingStatue : MonoBehaviour
    {
        public GameObject LightBeamTargetGao => lightBeamTargetGao;

        [SerializeField]
        private GameObject lightBeamTargetGao;
        [SerializeField]
        private StatuePopup statuePopupPrefab;

        private InteractionComponent interactionComponent;
        private TypedCoordinates<TileCoordinates> statueCoordinates;
        /// <summary>
        /// Used only in OnEnable to turn the statue's position into tile coordinates.
        /// </summary>
        private WorldMapComponent worldMap;

        private void Awake()
        {
            this.worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            this.interactionComponent = GetComponent<InteractionComponent>();
            this.interactionComponent.onStartInteraction.AddListener(OnStartInteraction);
        }


        public void OnEnable()
        {
            this.statueCoordinates = this.worldMap.ConvertToTileCoordinates(this.transform.position);
        }

        private void OnStartInteraction(GameObject gao)
        {
            var popup = Popup.CreateAndOpen(this.statuePopupPrefab, new StatuePopup.Parameters());
            popup.onCloseOrCancel.AddListener(canceled =>
            {
                // Any way of closing the popup, cancel included, ends the interaction.
                interactionComponent.CancelInteraction(null);
            });
        }
    }
}
