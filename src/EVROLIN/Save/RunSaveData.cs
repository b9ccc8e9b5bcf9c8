using System;
using System.Collections.Generic;
using CardEngine;
using EVROLIN.Inventory;
using EVROLIN.Progression;
using EVROLIN.WorldMap;
using GameplayAttributes;
using UnityEngine;

namespace EVROLIN.Save
{
    /// <summary>The state of the run in progress: the island, the party and every manager that keeps a run.</summary>
    [Serializable]
    public class RunSaveData : SaveDataSingleton<RunSaveData>
    {
        [Serializable]
        public class HeroData
        {
            public PrefabId heroPrefabGuid;
            public DeckID deckID;
            public Hero.HeroType heroType;
            public Vector3 position;
            public HeroWeapon.SaveData leftHandWeapon;
            public HeroWeapon.SaveData rightHandWeapon;
            public AttributesSaveData gameplayAttributes = new AttributesSaveData();
        }

        [Serializable]
        public class SectorData
        {
            public bool dontRespawnWanderingHero;
        }

        [Serializable]
        public class ActivatedCrystal
        {
            public TypedCoordinates<TileCoordinates> coordinates;
            public Vector3 tipPosition;
        }

        public WorldSeed seed;
        public int numberOfDaysSpentOnTheIsland;
        public int numberOfBattleWon;
        public int numberOfBattleWonToday;
        public int enemiesDefeatedThisRun;
        public int numberOfSectorClearedSinceLastBattle;
        public int numberOfChartedSector;

        public HashSet<ushort> chartedSectors = new HashSet<ushort>();
        public HashSet<ushort> clearedSectors = new HashSet<ushort>();
        public Dictionary<ushort, SectorData> sectorsData = new Dictionary<ushort, SectorData>();
        public HashSet<TypedCoordinates<TileCoordinates>> openChests = new HashSet<TypedCoordinates<TileCoordinates>>();
        public HashSet<TypedCoordinates<TileCoordinates>> usedCampFires = new HashSet<TypedCoordinates<TileCoordinates>>();
        public HashSet<TypedCoordinates<TileCoordinates>> recruitedCampFires = new HashSet<TypedCoordinates<TileCoordinates>>();
        public HashSet<TypedCoordinates<TileCoordinates>> portalsCoordinates = new HashSet<TypedCoordinates<TileCoordinates>>();
        public List<ActivatedCrystal> activatedCrystals = new List<ActivatedCrystal>();

        public List<HeroData> heroesData = new List<HeroData>();
        public AttributesSaveData explorationAttributes = new AttributesSaveData();
        public DecksManager.SaveData decksManagerData = new DecksManager.SaveData();
        public InventoryManager.SaveData inventoryManagerData = new InventoryManager.SaveData();
        public HeroTrackingManager.SaveData heroTrackingManagerData = new HeroTrackingManager.SaveData();
        public IntelsManager.SaveData intelsManagerData = new IntelsManager.SaveData();
        public PlayerMarkersManager.SaveData playerMarkersManagerData = new PlayerMarkersManager.SaveData();

        public int HeroDataCount => heroesData.Count;

        public IEnumerable<HeroData> EnumerateHeroData() => heroesData;

        public bool IsSectorCharted(Sector sector, bool ignoreCheats = false)
        {
            if (sector == null)
            {
                return false;
            }
#if UNITY_EDITOR || DEBUG
            if (!ignoreCheats && GameSettings.ActiveSave != null && GameSettings.ActiveSave.cheats.cheatsActive && GameSettings.ActiveSave.cheats.showAllMap)
            {
                return true;
            }
#endif
            return chartedSectors.Contains(sector.SectorId);
        }

        public void SetSectorCharted(Sector sector)
        {
            if (chartedSectors.Add(sector.SectorId))
            {
                numberOfChartedSector++;
            }
        }

        public SectorData GetOrCreateSectorData(ushort sectorId)
        {
            if (!sectorsData.TryGetValue(sectorId, out var sectorData))
            {
                sectorData = new SectorData();
                sectorsData.Add(sectorId, sectorData);
            }
            return sectorData;
        }

        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();

            Write(GameManagers.TryGetManager<DecksManager>(), decksManagerData);
            Write(GameManagers.TryGetManager<InventoryManager>(), inventoryManagerData);
            Write(GameManagers.TryGetManager<HeroTrackingManager>(), heroTrackingManagerData);
            Write(GameManagers.TryGetManager<IntelsManager>(), intelsManagerData);
            Write(GameManagers.TryGetManager<PlayerMarkersManager>(), playerMarkersManagerData);

            var progressionManager = GameManagers.TryGetManager<ProgressionManager>();
            if (progressionManager != null && progressionManager.ExplorationAttributes != null)
            {
                explorationAttributes.Clear();
                progressionManager.ExplorationAttributes.WriteToSaveData(explorationAttributes, false);
            }

            var charactersManager = GameManagers.TryGetManager<CharactersManager>();
            if (charactersManager != null && charactersManager.Heroes.Count > 0)
            {
                heroesData.Clear();
                foreach (var hero in charactersManager.Heroes)
                {
                    if (hero.IsPartOfTheGroup())
                    {
                        var heroData = new HeroData { heroPrefabGuid = hero.GetPrefabId() };
                        hero.WriteToSaveData(heroData);
                        heroesData.Add(heroData);
                    }
                }
            }
        }

        private static void Write<T>(ISaveInterface<T> manager, T saveData)
        {
            manager?.WriteToSaveData(saveData);
        }
    }
}
