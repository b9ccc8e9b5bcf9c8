/*
 * Turns an interactable into a loot chest whose opened state is kept per tile coordinate in the
 * run save. On enable it reads the save to show the lid open or closed, and allows interaction
 * only for unopened chests. Starting the interaction opens a loot popup and the lid. Closing the
 * popup ends the interaction, disables it and records the chest as opened with an autosave.
 */
using System;
using GameUI;
using EVROLIN.Inventory;
using EVROLIN.WorldMap;
using UnityEngine;

namespace EVROLIN.GPE
{
    [RequireComponent(typeof(InteractionComponent))]
    public class ItemChest : MonoBehaviour
    {
        [SerializeField] private LootPopup lootPopupPrefab;
        [SerializeField] private ItemLootTable lootTable;

        private InteractionComponent interactionComponent;
        private TypedCoordinates<TileCoordinates> chestCoordinates;
        private WorldMapComponent worldMap;

        private TreasureChestAnimator treasureChestAnimator;

        private LootPopup lootPopupInstance;

        private void Awake()
        {
            worldMap = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            interactionComponent = GetComponent<InteractionComponent>();
            treasureChestAnimator = GetComponent<TreasureChestAnimator>();
            interactionComponent.onStartInteraction.AddListener(OnStartInteraction);
        }

        public void OnEnable()
        {
            // Coordinates are recomputed from the current position on every enable and serve as
            // the save key.
            chestCoordinates = worldMap.ConvertToTileCoordinates(transform.position);
            // Without an active save every chest counts as unopened.
            bool alreadyOpened = Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null && Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.openChests.Contains(chestCoordinates);
            interactionComponent.enabled = !alreadyOpened;
            // immediate and force snap the lid to the saved state even when the animator's own
            // flag already matches.
            treasureChestAnimator.OpenChest(alreadyOpened, immediate: true, force: true);
        }

        private void OnPopupClose()
        {
            interactionComponent.CancelInteraction(null);
            interactionComponent.enabled = false;
            // Without an active save nothing is recorded, so the next enable shows the chest
            // closed and interactable again.
            if (Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null)
            {
                Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.openChests.Add(chestCoordinates);
                Save.SaveDataSingleton<Save.RunSaveData>.AutoSave();
            }
        }

        private void OnStartInteraction(GameObject gao)
        {
            // An open lid blocks a second popup.
            if (!treasureChestAnimator.IsOpen)
            {
                LootPopup.Parameters parameters = null;
                // A ContentDispatchTarget yields exactly one fixed item; otherwise loot is rolled
                // from the table, and regenerateLoot lets the popup roll again.
                if (TryGetComponent<ContentDispatchTarget>(out ContentDispatchTarget contentDispatchTarget))
                {
                    // Dispatched content mode
                    ItemDescriptor dispatchedItemDescriptor = worldMap.GetDispatchedData<ItemDescriptor>(contentDispatchTarget);
                    parameters = new LootPopup.Parameters
                    {
                        lootItems = new() { new ItemWithQuantity(dispatchedItemDescriptor, 1) }
                    };
                }
                else
                {
                    // Random content mode
                    InventoryManager inventoryManager = GameManagers.GetManager<InventoryManager>();
                    parameters = new LootPopup.Parameters()
                    {
                        lootItems = lootTable.GenerateLoot(inventoryManager),
                        regenerateLoot = () => lootTable.GenerateLoot(inventoryManager)
                    };
                }

                lootPopupInstance = LootPopup.CreateAndOpen(lootPopupPrefab, parameters);
                // The cancel flag is ignored, so cancelling the popup still marks the chest as
                // opened.
                lootPopupInstance.onCloseOrCancel.AddListener((cancel) => OnPopupClose());

                treasureChestAnimator.OpenChest();
            }
        }
    }
}
