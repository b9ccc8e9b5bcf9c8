/*
 * Builds and maintains a hidden copy of the battle, so effects can be evaluated without touching
 * the real state. CreateBattlePreview puts together one GameObject holding a mirrored navigation
 * grid, preview attributes, preview cards and battle managers, and this component. It then asks
 * each BattlePreviewFactory in the sector for a preview object. Awake creates an inactive preview
 * character for every registered character and keeps that list in step with CharactersManager's
 * register and unregister events. Sync pushes a PreviewConfig into every part before an
 * evaluation, and OnDestroy unsubscribes and drops the preview modifiers.
 */
using CardEngine;
using GameplayAttributes;
using EVROLIN;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using System.Collections.Generic;
using UnityEngine;

namespace Battle
{
    public class BattlePreview : MonoBehaviour
    {
        /// <summary>
        /// Holds one preview character per registered real character, each linked back through
        /// SetMentalRepresentation. Entries are added only by Awake and the register event, and
        /// removed only by the unregister event.
        /// </summary>
        private readonly List<PreviewCharacter> allCharacters = new List<PreviewCharacter>();
        public List<PreviewCharacter> AllCharacters => allCharacters;

        /// <summary>
        /// Preview objects keyed by the GameObject of the factory that made them. A factory can
        /// therefore be registered at most once, and can later be found again for removal.
        /// </summary>
        private readonly Dictionary<GameObject, BattlePreviewGao> battlePreviews = new Dictionary<GameObject, BattlePreviewGao>();

        private NavigationGridComponentMentalRepresentation mentalNavigationGridComponent;
        private PreviewAttributesComponent battleAttributes;

        private CharactersManager charactersManager;

        private PreviewBattleManager previewBattleManager;
        private PreviewCardsManager previewCardsManager;

        /// <summary>
        /// Inactive parent for every preview object, created in Awake. Because it is inactive,
        /// every object under it stays inactive in the hierarchy.
        /// </summary>
        private GameObject battlePreviewGaoRoot;

        public static BattlePreview CreateBattlePreview(NavigationGridComponentBase originalNavigationGridComponent,
            Sector battleSector)
        {
            var battlePreviewGO = new GameObject("Battle Preview");
            // Parented to the real grid with a zero local offset, so the preview shares the grid's
            // space.
            battlePreviewGO.transform.parent = originalNavigationGridComponent.transform;
            battlePreviewGO.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

            var mentalImageNavGridComponent =
                battlePreviewGO.AddComponent<NavigationGridComponentMentalRepresentation>();
            // The sector id is read from the real BattleManager rather than from the battleSector
            // argument, so that manager must already be registered.
            ushort battleSectorId = GameManagers.GetManager<BattleManager>().BattleSector.SectorId;
            mentalImageNavGridComponent.UseOtherComponentGrid(originalNavigationGridComponent, battleSectorId);

            // Battle Preview Attributes Component
            PreviewAttributesComponent previewAttributesComponent =
                battlePreviewGO.AddComponent<PreviewAttributesComponent>();
            previewAttributesComponent.SetOriginalAttributeComponent(GameManagers.GetManager<BattleManager>()
                .GetComponent<AttributesComponent>());

            // Battle Preview
            BattlePreview battlePreview = battlePreviewGO.AddComponent<BattlePreview>();

            battlePreview.previewCardsManager = battlePreviewGO.AddComponent<PreviewCardsManager>();
            // The cards manager is added first because PreviewBattleManager's Awake fetches it
            // with GetComponent.
            battlePreview.previewBattleManager = battlePreviewGO.AddComponent<PreviewBattleManager>();

            battlePreviewGO.AddComponent<PreviewDamagePropagationManager>();

            //Create Battle Previews
            var battlePreviewGaoFactories = battleSector.GetComponentsInChildren<BattlePreviewFactory>();
            foreach (var battlePreviewFactory in battlePreviewGaoFactories)
            {
                battlePreview.CreateBattlePreviewGao(battlePreviewFactory);
            }

            return battlePreview;
        }

        public void CreateBattlePreviewGao(BattlePreviewFactory battlePreviewFactory)
        {
            var battlePreviewGao = battlePreviewFactory.CreateBattlePreview(battlePreviewGaoRoot.transform);
            // A factory that returns null is ignored silently. A second registration for the same
            // factory GameObject fails TryAdd and is only logged.
            if (battlePreviewGao != null && !battlePreviews.TryAdd(battlePreviewFactory.gameObject, battlePreviewGao))
            {
                Debug.LogError("Couldn't add " + battlePreviewFactory.name + " to Mental Image");
            }
        }

        public bool IsRegisteredToBattlePreview(BattlePreviewFactory battlePreviewFactory)
        {
            return battlePreviews.ContainsKey(battlePreviewFactory.gameObject);
        }

        public void DestroyBattlePreviewGao(BattlePreviewFactory battlePreviewFactory)
        {
            // The entry is removed before the components are notified and the object destroyed, so
            // the map never holds a destroyed preview.
            if (battlePreviews.TryGetValue(battlePreviewFactory.gameObject, out var battlePreview))
            {
                battlePreviews.Remove(battlePreviewFactory.gameObject);
                battlePreview.OnDestroyBattlePreviewGao();
                GaoHelpers.DestroyGao(battlePreview, true);
            }
            else
            {
                Debug.LogError("Couldn't find " + battlePreviewFactory.name + " in Mental Image");
            }
        }

        private void Awake()
        {
            mentalNavigationGridComponent = GetComponent<NavigationGridComponentMentalRepresentation>();
            battleAttributes = GetComponent<PreviewAttributesComponent>();
            charactersManager = GameManagers.GetManager<CharactersManager>();

            battlePreviewGaoRoot = new GameObject("Battle Preview");
            battlePreviewGaoRoot.SetActive(false);
            battlePreviewGaoRoot.transform.parent = transform;
            battlePreviewGaoRoot.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

            foreach (var currentCharacter in charactersManager.Characters)
            {
                AddCharacterToMentalImage(currentCharacter);
            }

            charactersManager.onCharacterRegistered.AddListener(OnCharacterRegistered);
            charactersManager.onCharacterUnRegistered.AddListener(OnCharacterUnRegistered);
        }

        private void AddCharacterToMentalImage(Character character)
        {
            // Clones the settings prefab at the character's pose under this object, disabled so it
            // does not run as a live character.
            var mentalCharacter = Instantiate(GlobalSettings.Settings.mentalRepresentation, character.transform.position, character.transform.rotation, transform);
            mentalCharacter.name = "MR - " + character.gameObject.name;
            mentalCharacter.gameObject.SetActive(false);
            mentalCharacter.SetOriginalCharacter(character);
            allCharacters.Add(mentalCharacter);
            character.SetMentalRepresentation(mentalCharacter);
        }

        public void AssignToMyGrid(ref NavigationNode cell)
        {
            mentalNavigationGridComponent.AssignToMyGrid(ref cell);
        }

        private void SyncMentalImageWithBattleBrainPreviewConfig()
        {
            Sync(BattleBrain.GetPreviewConfig(GameManagers.GetManager<BattleManager>()));
        }

        /// <summary>
        /// Order matters: the managers sync first, then the shared attributes get the config and
        /// lose the preview modifiers left from the last evaluation, then each preview character,
        /// then each preview object. That last step also reactivates any preview object deactivated
        /// since the previous Sync.
        /// </summary>
        public void Sync(PreviewConfig previewConfig)
        {
            previewBattleManager.Sync(previewConfig);
            previewCardsManager.Sync(previewConfig);
            
            battleAttributes.SetPreviewConfig(previewConfig);
            battleAttributes.ClearPreviewModifiers();
            
            foreach (PreviewCharacter mentalImageCharacter in allCharacters)
            {
                mentalImageCharacter.Sync(previewConfig);
            }
            
            foreach (var keyValuePair in battlePreviews)
            {
                keyValuePair.Value.Sync(previewConfig);
            }
        }

        /// <summary>
        /// Only unlinks the real characters; the preview characters stay in allCharacters and are
        /// not destroyed.
        /// </summary>
        public void ClearCharacterMentalRepresentation()
        {
            foreach (PreviewCharacter mentalImageCharacter in allCharacters)
            {
                mentalImageCharacter.OriginalCharacter.SetMentalRepresentation(null);
            }
        }

        private void OnDestroy()
        {
            charactersManager.onCharacterRegistered.RemoveListener(OnCharacterRegistered);
            charactersManager.onCharacterUnRegistered.RemoveListener(OnCharacterUnRegistered);
            
            // Strips preview modifiers from the shared attributes and from every preview character
            // when the preview is torn down.
            battleAttributes.ClearPreviewModifiers();
            foreach (PreviewCharacter previewCharacter in allCharacters)
            {
                previewCharacter.ClearPreviewModifiers();
            }
        }

        private void OnCharacterRegistered(Character character)
        {
            AddCharacterToMentalImage(character);
        }

        private void OnCharacterUnRegistered(Character character)
        {
            // Looks the preview up by its original character. When nothing matches, the error is
            // logged and nothing is removed.
            var mentalRepresentation = allCharacters.Find(item => item.OriginalCharacter == character);
            if (mentalRepresentation != null)
            {
                // Unlinks the real character before its preview object is destroyed.
                character.SetMentalRepresentation(null);
                allCharacters.RemoveAll(item => item == mentalRepresentation);
                Destroy(mentalRepresentation.gameObject);
            }
            else
            {
                Debug.LogError("Couldn't find " + character.name + " in Mental Representation");
            }            
        }
    }
}
