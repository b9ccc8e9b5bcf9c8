/*
 * Awake makes sure a global save exists and decides whether this is a new run. With no run save it
 * creates one seeded from the world map; otherwise it reloads the exploration attributes. Start
 * then either begins onboarding (main hero, pier popup, teleport, autosave) or respawns the saved
 * heroes and crystal light beams. Afterwards, other code calls in for party changes, crystal
 * activations and battle endings, and most of these calls autosave. Managers are looked up in
 * Awake, while spawning waits for Start, which Unity calls after the Awake of the objects
 * activated together.
 */
using System.Collections.Generic;
using Battle;
using CardEngine;
using EVROLIN.GameUI;
using EVROLIN.GPE;
using EVROLIN.Inventory;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using GameplayAttributes;
using UnityEngine;
using UnityEngine.Events;

namespace EVROLIN.Progression
{
    /// <summary>
    /// The run: begins a new one (new-run popup, main hero, its deck and weapons) or brings the saved one back,
    /// keeps the party (recruit, dismiss), the activated crystals, the exploration attributes, and ends battles and the game.
    /// </summary>
    [RequireComponent(typeof(AttributesComponent))]
    public class ProgressionManager : MonoBehaviour
    {
        /// <summary>
        /// Resources paths of the popups loaded when a run begins and when the game ends.
        /// </summary>
        public const string NewRunPopupPath = "Popups/NewRunPopup";
        public const string EndGamePopupPath = "Popups/EndGamePopup";

        [SerializeField] private Hero mainHeroPrefab;
        /// <summary>
        /// IsGroupFull compares the party size with this value: with 3, a party of 3 is full.
        /// </summary>
        [SerializeField] private int maxGroupSize = 3;
        /// <summary>
        /// Landmark type counted by AreAllCrystalsActivated; when unset, that check returns false.
        /// </summary>
        [SerializeField] private LandmarkType activationCrystal;
        [SerializeField] private ItemLootTable battleLootTable;
        [SerializeField] private DeckDescriptor cardsLootTable;

        /// <summary>
        /// Invoked only for a newly saved activation, not for duplicates nor for crystals restored
        /// in Start.
        /// </summary>
        public UnityEvent onCrystalActivated = new UnityEvent();

        private AttributesComponent explorationAttributes;
        private CharactersManager charactersManager;
        private WorldMapComponent worldMap;
        private bool isNewRun;
        /// <summary>
        /// True from BeginNewRun until EndOnboarding, that is, until the pier teleport completes or
        /// the popup prefab turns out to be missing.
        /// </summary>
        private bool onboardingInProgress;

        /// <summary>
        /// Both read the singleton's current ActiveSave on each access.
        /// </summary>
        public RunSaveData RunSaveData => SaveDataSingleton<RunSaveData>.ActiveSave;
        public GlobalSaveData GlobalSaveData => SaveDataSingleton<GlobalSaveData>.ActiveSave;
        public AttributesComponent ExplorationAttributes => explorationAttributes;
        public ItemLootTable BattleLootTable => battleLootTable;
        public DeckDescriptor CardsLootTable => cardsLootTable;
        public bool IsOnboardingInProgress => onboardingInProgress;

        private void Awake()
        {
            explorationAttributes = GetComponent<AttributesComponent>();
            charactersManager = GameManagers.GetManager<CharactersManager>();
            worldMap = GameManagers.WorldMapComponent;

            // The global save is created only when none is active; EndGame keeps it and deletes
            // only the run save.
            if (SaveDataSingleton<GlobalSaveData>.ActiveSave == null)
            {
                SaveDataSingleton<GlobalSaveData>.CreateNew();
            }

            // No active run save means a new run; Start reads this flag to choose between
            // onboarding and restoring.
            isNewRun = SaveDataSingleton<RunSaveData>.ActiveSave == null;
            if (isNewRun)
            {
                var run = SaveDataSingleton<RunSaveData>.CreateNew();
                if (worldMap != null)
                {
                    // Without a world map the seed is left unset.
                    run.seed = worldMap.Seed;
                }
            }
            else
            {
                // Only a resumed run restores attributes; a new run keeps the component's initial
                // values.
                explorationAttributes.InitializeFromSaveData(RunSaveData.explorationAttributes);
            }
        }

        private void Start()
        {
            if (isNewRun)
            {
                BeginNewRun();
            }
            else
            {
                // Restoring spawns each saved hero, then a beam at each saved crystal tip; the
                // crystals are not added again, so onCrystalActivated does not fire.
                foreach (var heroData in RunSaveData.EnumerateHeroData())
                {
                    SpawnHero(heroData);
                }
                foreach (var crystal in RunSaveData.activatedCrystals)
                {
                    SpawnLightBeam(crystal.tipPosition);
                }
            }
        }

        #region Run

        private void BeginNewRun()
        {
            onboardingInProgress = true;
            Debug.Log($"New run on island {RunSaveData.seed}");

            // The main hero first goes to the default start (first pier found, else a sector
            // center) before the player chooses; SpawnHero has already given it a deck id when its
            // signature cards are generated.
            var mainHero = SpawnHero(mainHeroPrefab, Hero.HeroType.Main, FindStartingPosition(null));
            mainHero.GenerateSignatureCards();

            // Only piers in sectors already charted in the run save are counted, and the first
            // becomes the default selection. Example: three pier landmarks, one of them charted,
            // give a count of 1 with that pier as the default.
            var startingPositions = new List<PoiContentReference>();
            if (worldMap != null)
            {
                foreach (var cell in worldMap.HeightMap.Landmarks())
                {
                    var contentRef = BuildStartingPositionReference(cell);
                    if (contentRef != null && RunSaveData.IsSectorCharted(cell.sector))
                    {
                        startingPositions.Add(contentRef);
                    }
                }
            }

            var prefab = Resources.Load<GameObject>(NewRunPopupPath);
            // Without the popup no pier can be chosen, so onboarding ends at once and the hero
            // stays at the default start.
            if (prefab == null)
            {
                Debug.LogError($"ProgressionManager: no new-run popup at {NewRunPopupPath}");
                EndOnboarding();
                return;
            }
            global::GameUI.Popup.CreateAndOpen(prefab.GetComponent<NewRunPopup>(), new NewRunPopup.Parameters
            {
                hero = mainHero,
                numberOfChartedStartingPositions = startingPositions.Count,
                defaultSelection = startingPositions.Count > 0 ? startingPositions[0] : null,
                onPierSelected = (popup, pier) =>
                {
                    // The world map's teleport waits for the pier's sector to load.
                    worldMap.TeleportAllHeroesToCoordinates(worldMap.ConvertToTileCoordinates(FindStartingPosition(pier)), () =>
                    {
                        // The popup closes only from the teleport's completion callback, so
                        // onboarding ends after the heroes arrive.
                        popup.Close();
                        EndOnboarding();
                    });
                },
            });
        }

        /// <summary>
        /// Saves both the run and the global data once the start is settled.
        /// </summary>
        private void EndOnboarding()
        {
            onboardingInProgress = false;
            SaveDataSingleton<RunSaveData>.AutoSave();
            SaveDataSingleton<GlobalSaveData>.AutoSave();
        }

        private PoiContentReference BuildStartingPositionReference(HeightMap.Cell cell)
        {
            // Searches the landmark prefab, including inactive children, for a StartingPosition; a
            // landmark without one gives null.
            var startingPosition = cell.landmark.prefab.GetComponentInChildren<StartingPosition>(true);
            return startingPosition != null ? worldMap.BuildPoiContentReference(cell, startingPosition.gameObject) : null;
        }

        /// <summary>The pier chosen, else the first pier of the island, else the middle of the default sector.</summary>
        private Vector3 FindStartingPosition(PoiContentReference pier)
        {
            // Without a world map, heroes start at this manager's position.
            if (worldMap == null)
            {
                return transform.position;
            }
            // With no chosen pier, the first landmark that holds a StartingPosition is used, in
            // the order Landmarks() yields them.
            if (pier == null)
            {
                foreach (var cell in worldMap.HeightMap.Landmarks())
                {
                    pier = BuildStartingPositionReference(cell);
                    if (pier != null)
                    {
                        break;
                    }
                }
            }
            if (pier != null)
            {
                // The reference converts the StartingPosition object inside the pier's content
                // into a world position.
                return pier.ComputePoiGaoPosition(pier.GetFirstComponent<StartingPosition>(true).gameObject);
            }
            var sector = worldMap.GetDefaultSector();
            // Last fallbacks: the default sector's center, else the world map's own position.
            return sector != null ? sector.GetSectorCenter() : worldMap.transform.position;
        }

        private Hero SpawnHero(Hero prefab, Hero.HeroType heroType, Vector3 position)
        {
            var gao = GameManagers.GetManager<PrefabPools>().GetFromPool(prefab.gameObject, true);
            var hero = gao.GetComponent<Hero>();
            // Parented with worldPositionStays true and then placed; without a world map the hero
            // stays at the scene root.
            gao.transform.SetParent(worldMap != null ? worldMap.transform : null, true);
            gao.transform.position = position;
            hero.SetHeroType(heroType);
            hero.GenerateDeckID();
            // Activated last, after parent, position, hero type and deck id are set.
            gao.SetActive(true);
            return hero;
        }

        private void SpawnHero(RunSaveData.HeroData heroData)
        {
            // Saved heroes are found by prefab GUID; an unknown GUID logs an error and skips that
            // hero, and the others still load.
            var prefab = SaveManager.Instance.FindPrefab(heroData.heroPrefabGuid);
            if (prefab == null)
            {
                Debug.LogError($"ProgressionManager: no hero prefab {heroData.heroPrefabGuid.Id} to load");
                return;
            }
            var gao = GameManagers.GetManager<PrefabPools>().GetFromPool(prefab, true);
            gao.transform.SetParent(worldMap != null ? worldMap.transform : null, true);
            // Unlike a new hero, this one takes its type and deck from InitializeFromSaveData,
            // before activation.
            gao.GetComponent<Hero>().InitializeFromSaveData(heroData);
            gao.SetActive(true);
        }

        /// <summary>After a battle: back to exploration when it was won, end of the game when it was lost.</summary>
        public void TerminateBattle()
        {
            var battleManager = GameManagers.GetManager<BattleManager>();
            // The outcome is read before StopBattle is called.
            bool lost = battleManager.battleStatus == BattleManager.BattleStatus.Lost;
            battleManager.StopBattle();
            if (lost)
            {
                EndGame();
            }
            else
            {
                SaveDataSingleton<RunSaveData>.AutoSave();
                SaveDataSingleton<GlobalSaveData>.AutoSave();
            }
        }

        private void EndGame()
        {
            Debug.Log($"End of the run after {RunSaveData.numberOfDaysSpentOnTheIsland} days, {RunSaveData.numberOfBattleWon} battles won");
            // The global data is force-saved before the run save is deleted.
            SaveDataSingleton<GlobalSaveData>.ForceSave();
            SaveDataSingleton<RunSaveData>.Delete();
            var prefab = Resources.Load<GameObject>(EndGamePopupPath);
            if (prefab != null)
            {
                // When the end-game popup prefab is missing, no popup opens and nothing is logged.
                global::GameUI.Popup.CreateAndOpen(prefab.GetComponent<global::GameUI.EndGamePopup>());
            }
        }

        #endregion

        #region Party

        public bool IsGroupFull() => charactersManager.GetGroupSize() >= maxGroupSize;

        public void RecruitHero(Hero hero)
        {
            hero.SetHeroType(Hero.HeroType.Teammate);
            if (worldMap != null)
            {
                hero.transform.SetParent(worldMap.transform, true);
            }
            // A recruited hero whose deck holds no card instances gets its signature cards; a hero
            // that already has cards keeps them.
            if (GameManagers.GetManager<DecksManager>().CountCardInstance(hero.DeckID) == 0)
            {
                hero.GenerateSignatureCards();
            }
            // The guard keeps a hero already in the party from being registered twice.
            if (!charactersManager.Heroes.Contains(hero))
            {
                charactersManager.RegisterCharacter(hero);
            }
            // The null-conditional call skips analytics when no AnalyticsManager is registered.
            GameManagers.TryGetManager<Analytics.AnalyticsManager>()?.RecordTeamUpdate();
            SaveDataSingleton<RunSaveData>.AutoSave();
        }

        public void DismissHero(Hero hero, Hero.HeroType heroType)
        {
            // The caller picks the type the hero returns to; unregistering is skipped when it was
            // not in the party.
            hero.SetHeroType(heroType);
            if (charactersManager.Heroes.Contains(hero))
            {
                charactersManager.UnRegisterCharacter(hero);
            }
            GameManagers.TryGetManager<Analytics.AnalyticsManager>()?.RecordTeamUpdate();
            SaveDataSingleton<RunSaveData>.AutoSave();
        }

        public void TryAddToUnlockedStartingWeapon(HeroWeapon weapon)
        {
            var prefabId = weapon.GetPrefabId();
            // Only a weapon with a set prefab id that is not yet unlocked is added, and the global
            // data autosaves only on such a change.
            if (prefabId.IsSet() && !GlobalSaveData.unlockedStartingWeapons.Contains(prefabId))
            {
                GlobalSaveData.unlockedStartingWeapons.Add(prefabId);
                SaveDataSingleton<GlobalSaveData>.AutoSave();
            }
        }

        public bool HaveCardUpgradeMaterial(CardInstance cardInstance)
        {
            // True when the inventory holds an item card that matches this card instance for an
            // upgrade.
            return GameManagers.GetManager<InventoryManager>().FindMatchingItemCardForUpgrade(cardInstance) != null;
        }

        #endregion

        #region Crystals

        public bool IsCrystalActivated(TypedCoordinates<TileCoordinates> coordinates)
        {
            // False when no run save is active.
            return RunSaveData != null && RunSaveData.activatedCrystals.Exists(crystal => crystal.coordinates == coordinates);
        }

        public IEnumerable<TypedCoordinates<TileCoordinates>> EnumerateActivatedCrystalsCoordinates()
        {
            // As an iterator, this reads the run save only once enumeration starts, not when the
            // method is called.
            foreach (var crystal in RunSaveData.activatedCrystals)
            {
                yield return crystal.coordinates;
            }
        }

        public void SaveCrystalActivation(TypedCoordinates<TileCoordinates> coordinates, Vector3 tipPosition)
        {
            // A duplicate returns early: no second entry, beam or event.
            if (IsCrystalActivated(coordinates))
            {
                return;
            }
            // Added to the run save without autosaving here.
            RunSaveData.activatedCrystals.Add(new RunSaveData.ActivatedCrystal { coordinates = coordinates, tipPosition = tipPosition });
            SpawnLightBeam(tipPosition);
            onCrystalActivated.Invoke();
        }

        public bool AreAllCrystalsActivated()
        {
            int crystalCount = 0;
            if (worldMap != null && activationCrystal != null)
            {
                // Counts the island's landmarks of the crystal type. Example: 4 crystals on the
                // map and 4 saved activations give true; 0 crystals give false whatever is saved.
                foreach (var cell in worldMap.HeightMap.Landmarks(activationCrystal))
                {
                    crystalCount++;
                }
            }
            return crystalCount > 0 && RunSaveData.activatedCrystals.Count >= crystalCount;
        }

        private void SpawnLightBeam(Vector3 position)
        {
            // No beam is spawned when the global settings hold no prefab; beams go under the world
            // map when there is one.
            var lightBeamPrefab = GlobalSettings.Settings.activationCrystalsLightBeamPrefab;
            if (lightBeamPrefab != null)
            {
                Instantiate(lightBeamPrefab, position, Quaternion.identity, worldMap != null ? worldMap.transform : null);
            }
        }

        #endregion
    }
}
