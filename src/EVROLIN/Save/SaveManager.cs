/*
 * Scene component that loads the game settings when it wakes and turns saved ids back into the
 * descriptors and prefabs assigned in its serialized lists. It also restores a saved run into the
 * managers that hold one. A static field keeps the live instance, and when none is registered
 * Instance asks the manager registry instead. ReloadLastSave reads the run save from disk and
 * hands each manager its part, clearing the current markers first.
 */
using System.Collections.Generic;
using System.Linq;
using CardEngine;
using EVROLIN.Inventory;
using EVROLIN.Progression;
using GameplayAttributes;
using UnityEngine;

namespace EVROLIN.Save
{
    /// <summary>
    /// The save manager of the scene: loads the game settings, finds the assets that save data name by id,
    /// and reloads the last saved run.
    /// </summary>
    public class SaveManager : MonoBehaviour
    {
        /// <summary>
        /// Filled in the inspector; each Find method searches its list in order, skips null entries
        /// and returns null when no entry matches.
        /// </summary>
        [SerializeField] private List<CardDescriptor> cardDescriptors = new List<CardDescriptor>();
        [SerializeField] private List<ItemDescriptor> itemDescriptors = new List<ItemDescriptor>();
        [SerializeField] private List<AttributeDescriptor> attributeDescriptors = new List<AttributeDescriptor>();
        [SerializeField] private List<GameObject> prefabs = new List<GameObject>();
        [SerializeField] private List<GameObject> graphicsStatePrefabs = new List<GameObject>();

        private static SaveManager instance;

        public static SaveManager Instance => instance != null ? instance : GameManagers.TryGetManager<SaveManager>();

        private void Awake()
        {
            instance = this;
            SaveSystemManager.LoadGameSettings();
        }

        private void OnDestroy()
        {
            // Cleared only while it still points here, so destroying an older instance after a
            // newer one has woken keeps the newer one.
            if (instance == this)
            {
                instance = null;
            }
        }

        public CardDescriptor FindCardDescriptor(CardDescriptorId id) => cardDescriptors.Find(card => card != null && card.UniqueID == id);

        public ItemDescriptor FindItemDescriptor(ItemId id) => itemDescriptors.Find(item => item != null && item.UniqueId.Id == id.Id);

        public AttributeDescriptor FindAttributeDescriptor(AttributeId id) => attributeDescriptors.Find(attribute => attribute != null && attribute.UniqueID.Id == id.Id);

        /// <summary>
        /// A prefab matches through the OriginalPrefabGuid of its PrefabIdentifier; a prefab
        /// without that component never matches.
        /// </summary>
        public GameObject FindPrefab(PrefabId id) => prefabs.Find(prefab => prefab != null && prefab.TryGetComponent(out PrefabIdentifier identifier) && identifier.OriginalPrefabGuid == id);

        public IEnumerable<GameObject> GraphicsStatePrefabs() => graphicsStatePrefabs;

        /// <summary>Reads the run back from the save file and restores the managers that keep it.</summary>
        public static void ReloadLastSave()
        {
            // Load rather than ActiveSave, so the file is read again and any unsaved change to the
            // active run save is thrown away.
            var save = SaveDataSingleton<RunSaveData>.Load();
            if (save == null)
            {
                Debug.LogWarning("ReloadLastSave: no run saved");
                return;
            }
            // Each manager is optional; when one is missing, its saved part is left unused.
            GameManagers.TryGetManager<DecksManager>()?.InitializeFromSaveData(save.decksManagerData);
            GameManagers.TryGetManager<InventoryManager>()?.InitializeFromSaveData(save.inventoryManagerData);
            GameManagers.TryGetManager<HeroTrackingManager>()?.InitializeFromSaveData(save.heroTrackingManagerData);
            GameManagers.TryGetManager<IntelsManager>()?.InitializeFromSaveData(save.intelsManagerData);
            var markers = GameManagers.TryGetManager<PlayerMarkersManager>();
            if (markers != null)
            {
                // Markers are added to the current ones: drop those set since the save.
                foreach (var marker in markers.Markers.ToArray())
                {
                    markers.RemoveMarker(marker);
                }
                markers.InitializeFromSaveData(save.playerMarkersManagerData);
            }
            Debug.Log($"Run reloaded from {SaveSystemManager.FilePath}");
        }
    }
}
