/*
 * On enable, the chest finds its tile and checks the run save. If the chest is listed as opened
 * there, it is shown open at once and its interaction is disabled. Starting the interaction opens
 * the chest and picks a weapon prefab; when the prefab carries a HeroWeapon, a pooled instance is
 * shown in a popup. Closing that popup, or finding no weapon, marks the chest's tile coordinates
 * as opened in the run save and autosaves. The opened state is therefore keyed by tile
 * coordinates.
 */
using GameUI;
using EVROLIN.WorldMap;
using UnityEngine;

namespace EVROLIN.GPE
{
    // Chest holding one weapon: the prefab dispatched to it, or the debug forced content.
    [RequireComponent(typeof(InteractionComponent))]
    public class WeaponChest : MonoBehaviour
    {
        /// <summary>
        /// When set, takes precedence over dispatched content for every chest opened.
        /// </summary>
        public static GameObject forceContent;

        [SerializeField] private WeaponChestPopup weaponChestPopupPrefab;

        private InteractionComponent interactionComponent;
        private TypedCoordinates<TileCoordinates> chestCoordinates;
        private WorldMapComponent worldMap;
        private TreasureChestAnimator treasureChestAnimator;

        private void Awake()
        {
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            interactionComponent = GetComponent<InteractionComponent>();
            treasureChestAnimator = GetComponent<TreasureChestAnimator>();
            interactionComponent.onStartInteraction.AddListener(OnStartInteraction);
        }

        public void OnEnable()
        {
            // Computed on each enable from the current position.
            chestCoordinates = worldMap.ConvertToTileCoordinates(transform.position);
            bool alreadyOpened = Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null && Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.openChests.Contains(chestCoordinates);
            interactionComponent.enabled = !alreadyOpened;
            // Shows the saved state at once, without the opening animation.
            treasureChestAnimator.OpenChest(alreadyOpened, immediate: true, force: true);
        }

        private void OnPopupClose()
        {
            // Ends the interaction before disabling it, so the chest cannot be used again.
            interactionComponent.CancelInteraction(null);
            interactionComponent.enabled = false;
            if (Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null)
            {
                // Without an active run save nothing is recorded, so on its next enable the chest
                // becomes usable again.
                Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.openChests.Add(chestCoordinates);
                Save.SaveDataSingleton<Save.RunSaveData>.AutoSave();
            }
        }

        private void OnStartInteraction(GameObject gao)
        {
            // An already open chest ignores further interactions.
            if (treasureChestAnimator.IsOpen)
                return;

            GameObject weaponPrefab = forceContent;
            // forceContent wins; otherwise dispatched data is used only when the chest has a
            // ContentDispatchTarget.
            if (weaponPrefab == null && TryGetComponent(out ContentDispatchTarget contentDispatchTarget))
                weaponPrefab = worldMap.GetDispatchedData<GameObject>(contentDispatchTarget);

            treasureChestAnimator.OpenChest();
            if (weaponPrefab == null || !weaponPrefab.TryGetComponent(out HeroWeapon weapon))
            {
                // Nothing was dispatched to this chest: it stays open and empty.
                OnPopupClose();
                return;
            }

            var parameters = new WeaponChestPopup.Parameters { instantiatedWeapon = GaoHelpers.InstantiateGaoFromPool(weapon) };
            // Closing and cancelling the popup both record the chest as opened.
            Popup.CreateAndOpen(weaponChestPopupPrefab, parameters).onCloseOrCancel.AddListener((cancel) => OnPopupClose());
        }
    }
}
