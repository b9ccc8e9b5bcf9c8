/*
 * Builds and manages one square block of world-map tiles. It creates tiles from the world map's
 * height map, dresses them with landmarks, points of interest and biome dressing, builds a
 * navigation sector over them, and releases everything to the pools when disabled. Setup must run
 * first, because the world map, pools, navigation grid component and battle manager all come from
 * it. Generate starts GenerateSectorAsync, which warms biomes, creates tiles, and repeats dressing
 * plus navigation building until every must-reach tile is reachable or five attempts pass.
 * Distances from shore and landmarks spread recursively across neighbouring sectors, while
 * discovery, clearing and encounters read and write the active run save.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Random = System.Random;

using Object = UnityEngine.Object;
using System.Collections;
using System.Linq;

using DG.Tweening;
using EVROLIN.WorldMap;

namespace EVROLIN.WorldMap

{
    /// <summary>
    /// The serialized fields let a sector placed in the editor run GenerateSectorInEditor from
    /// inspector values alone. The fields it needs are worldMap, seed, sectorSize,
    /// sectorCoordinates and navigationGrid.
    /// </summary>
    public class Sector : MonoBehaviour
    {
        /// <summary>
        /// Key for this sector in the save's cleared set and per-sector save data. Also used as the
        /// navigation sector's ID.
        /// </summary>
        [SerializeField]
        private ushort sectorId;

        /// <summary>
        /// Position in whole-sector steps. It is multiplied by sectorSize to reach tile
        /// coordinates, as in GetTileHolder and GetSectorCenter.
        /// </summary>
        [SerializeField]
        private TypedCoordinates<SectorCoordinates> sectorCoordinates;

        /// <summary>
        /// IslandSeed drives tile and dressing generation, so a given seed rebuilds the same
        /// layout. DailySeed drives the encounter roll.
        /// </summary>
        [SerializeField]
        private WorldSeed seed;

        /// <summary>
        /// A flooded sector gets only sea and water-bottom tiles. It has no tiles array, no
        /// dressing and no navigation sector.
        /// </summary>
        [SerializeField]
        private bool flooded;

        /// <summary>
        /// Tiles per side. The tiles array and the navigation sector are both sectorSize by
        /// sectorSize.
        /// </summary>
        [SerializeField]
        private ushort sectorSize;

        [SerializeField]
        private EVROLIN.Navigation.WorldMapNavigationGridComponent navigationGrid;

        [SerializeField]
        private WorldMapComponent worldMap;

        /// <summary>
        /// One-way latch: SetDiscovered acts only on its first call, and nothing shown resets it.
        /// </summary>
        private bool discovered;
        private Battle.BattleManager battleManager;
        /// <summary>
        /// Built lazily by GenerateNavigationGrid. It stays null for flooded sectors and is set
        /// back to null when a reachability check fails.
        /// </summary>
        private Navigation.Grid.Sector navigationSector;
        private GameObject tilesRoot;
        private GameObject wanderingHero;
        /// <summary>
        /// Created on the first AddToCastAwayHeroes call, so it may be null.
        /// </summary>
        private List<GameObject> castAwayHeroes;
        private GameObject seaTile;
        private GameObject waterBottomTile;
        private bool isDefaultSector;
        private bool validForBattle;
        /// <summary>
        /// Indexed [x, z] in local tile coordinates. It is null for flooded sectors and after
        /// ReleaseTiles.
        /// </summary>
        private TileHolder[,] tiles;
        private IPrefabPools prefabPools;
        /// <summary>
        /// Local coordinates of tiles whose POI pattern marks them mustBeReachable. SpawnPOI fills
        /// it, and it is cleared at the start of each dressing attempt.
        /// </summary>
        private List<TypedCoordinates<LocalTileCoordinates>> alwaysReachableTiles;
        /// <summary>
        /// A non-null value blocks TrySpawnEncounters until UnspawnEncounters clears it.
        /// </summary>
        private MonstersEncounter activeEncounter;
        /// <summary>
        /// Together with activeGenerationCoroutine this gives three states. Idle means false and
        /// null, running means a non-null coroutine, and done means true and null.
        /// </summary>
        private bool generationComplete;
        private Coroutine activeGenerationCoroutine;

        /// <summary>
        /// -1 means not yet reached by SetDistanceFromShore. Distances passed in must therefore be
        /// non-negative, or they would read as unset.
        /// </summary>
        [SerializeField]
        private int distanceFromShore = -1;

        /// <summary>
        /// Stays -1 until GenerateSectorAsync finishes and stores max minus min height.
        /// </summary>
        private float altitudeDelta = -1;

        /// <summary>
        /// Flooded sectors that registered here as their closest unflooded sector. Discovering this
        /// sector discovers them too.
        /// </summary>
        private readonly List<Sector> floodedNeighboors = new();
        /// <summary>
        /// Smallest step count seen per landmark type. A missing key means no landmark of that type
        /// has reached this sector.
        /// </summary>
        private readonly Dictionary<LandmarkType, int> distanceFromLandmarks = new();

        public uint SectorSize => sectorSize;
        public WorldSeed Seed => seed;
        public float AltitudeDelta => altitudeDelta;

        /// <summary>
        /// Unreached landmark types report int.MaxValue, so any "within N sectors" comparison fails
        /// for them.
        /// </summary>
        public int GetDistanceFromLandmark(LandmarkType landmarkType)
        {
            if (!distanceFromLandmarks.ContainsKey(landmarkType))
                return int.MaxValue;
            return distanceFromLandmarks[landmarkType];
        }

        /// <summary>
        /// Maps the -1 sentinel to int.MaxValue, so callers never see a negative distance.
        /// </summary>
        public int GetDistanceFromShore()
        {
            if (distanceFromShore < 0)
                return int.MaxValue;
            return distanceFromShore;
        }

        public bool IsDefaultSector()
        {
            return isDefaultSector;
        }

        public ushort SectorId => sectorId;

        public bool ValidForBattle => validForBattle;

        /// <summary>
        /// Must be called before generation, encounters or distance propagation, since those use
        /// worldMap, prefabPools, navigationGrid and battleManager. The navigation grid component
        /// is taken from the world map's own game object.
        /// </summary>
        public void Setup(WorldMapComponent worldMap, IPrefabPools prefabPools, ushort sectorId,
            TypedCoordinates<SectorCoordinates> coordinates, ushort sectorSize, WorldSeed seed)
        {
            this.sectorId = sectorId;
            this.seed = seed;
            this.sectorSize = sectorSize;

            this.worldMap = worldMap;
            this.prefabPools = prefabPools;

            sectorCoordinates = coordinates;
            navigationGrid = worldMap.GetComponent<EVROLIN.Navigation.WorldMapNavigationGridComponent>();
            battleManager = GameManagers.TryGetManager<Battle.BattleManager>();
        }

        /// <summary>
        /// CreateTiles, DressSector and GenerateNavigationGrid read this flag while generating.
        /// Changing it afterwards does not rebuild tiles until the sector is released and generated
        /// again.
        /// </summary>
        public void SetFlooded(bool flooded = true)
        {
            this.flooded = flooded;
        }

        /* Register flooded sector to the closest not flooded neighboor sector
         */
        public void RegisterToClosestUnfloodedSector()
        {
            // Breadth-first search over four-neighbour sector coordinates. The first unflooded
            // sector dequeued is therefore the fewest grid steps away.
            if (flooded)
            {
                // We are looking for the closest not flooded sector in the world by:
                // - Start from the given sector
                // - Look for it non flooded neighboors to see if one of those aren't flooded
                //     - Add an index for each neighboor
                // Continue until we find an not flooded sector.
                var sectorsToCheck = new Queue<TypedCoordinates<SectorCoordinates>>();
                // Marks coordinates when they are enqueued, not when dequeued, so each coordinate
                // enters the queue once.
                var checkedSectors = new HashSet<TypedCoordinates<SectorCoordinates>>();
                sectorsToCheck.Enqueue(Coordinates);
                checkedSectors.Add(Coordinates);
                while (sectorsToCheck.Count > 0)
                {
                    // This local shadows the field of the same name; from here on it is the
                    // coordinate being visited, not this sector's own.
                    var sectorCoordinates = sectorsToCheck.Dequeue();
                    var sector = worldMap.GetSector(sectorCoordinates);
                    // The starting sector is skipped by the sector != this test. Coordinates with
                    // no sector simply fall through to the neighbour expansion.
                    if (sector != null && sector != this)
                        if (!sector.Flooded)
                        {
                            if(floodedNeighboors.Contains(sector))
                                break;
                            // Registering in the found sector's list makes its SetDiscovered
                            // cascade to this flooded sector. Ties go to enqueue order: with
                            // flooded (3,3) and unflooded (4,3) and (3,4), (4,3) is found first.
                            sector.floodedNeighboors.Add(this);
                            break;
                        }

                    // Neighbours are enqueued whether or not a sector exists there, so the search
                    // can pass through gaps in the map.
                    foreach (var neighboorSectorCoordinates in new TypedCoordinates<SectorCoordinates>[]
                             {
                                 new(sectorCoordinates.x + 1, sectorCoordinates.z),
                                 new(sectorCoordinates.x - 1, sectorCoordinates.z),
                                 new(sectorCoordinates.x, sectorCoordinates.z + 1),
                                 new(sectorCoordinates.x, sectorCoordinates.z - 1)
                             })
                    {
                        if (!checkedSectors.Contains(neighboorSectorCoordinates))
                        {
                            checkedSectors.Add(neighboorSectorCoordinates);
                            sectorsToCheck.Enqueue(neighboorSectorCoordinates);
                        }
                    }
                }
            }
        }

        public bool Flooded => flooded;

        public void SetValidForBattle(bool isSectorValidForBattle)
        {
            validForBattle = isSectorValidForBattle;
        }

        public TypedCoordinates<SectorCoordinates> Coordinates => sectorCoordinates;

        /// <summary>
        /// Recursive relaxation. The value is stored and distance + 1 is pushed to the four
        /// neighbours only when it improves on the current value. Example: a landmark at (0,0) with
        /// 0 gives (1,0)=1 and (2,0)=2; a later call at (3,0) with 0 lowers (2,0) to 1. Spreading
        /// stops where GetSector returns null.
        /// </summary>
        public void SetDistanceFromLandmark(LandmarkType landmarkType, int distance)
        {
            // Local helper that captures landmarkType, so every recursive call updates the same
            // landmark kind.
            void SetSectorDistanceFromLandmark(TypedCoordinates<SectorCoordinates> sectorCoordinates, int distance)
            {
                var sector = worldMap.GetSector(sectorCoordinates);
                if (sector != null)
                    sector.SetDistanceFromLandmark(landmarkType, distance);
            }

            // A strict less-than stops the recursion. Reaching a sector again with an equal
            // distance pushes nothing further.
            if (!distanceFromLandmarks.ContainsKey(landmarkType) || distance < distanceFromLandmarks[landmarkType])
            {
                distanceFromLandmarks[landmarkType] = distance;
                SetSectorDistanceFromLandmark(new TypedCoordinates<SectorCoordinates>(sectorCoordinates.x + 1, sectorCoordinates.z), distance + 1);
                SetSectorDistanceFromLandmark(new TypedCoordinates<SectorCoordinates>(sectorCoordinates.x - 1, sectorCoordinates.z), distance + 1);
                SetSectorDistanceFromLandmark(new TypedCoordinates<SectorCoordinates>(sectorCoordinates.x, sectorCoordinates.z + 1), distance + 1);
                SetSectorDistanceFromLandmark(new TypedCoordinates<SectorCoordinates>(sectorCoordinates.x, sectorCoordinates.z - 1), distance + 1);
            }
        }

        /// <summary>
        /// Same relaxation as the landmark version, using -1 as the unset marker instead of a
        /// missing key.
        /// </summary>
        public void SetDistanceFromShore(int distance)
        {
            void SetSectorDistanceFromShore(int x, int z, int distance)
            {
                var sector = worldMap.GetSector(new TypedCoordinates<SectorCoordinates>(x, z));
                if (sector != null)
                    sector.SetDistanceFromShore(distance);
            }

            if (distanceFromShore == -1 || distance < distanceFromShore)
            {
                distanceFromShore = distance;
                SetSectorDistanceFromShore(sectorCoordinates.x + 1, sectorCoordinates.z, distance + 1);
                SetSectorDistanceFromShore(sectorCoordinates.x - 1, sectorCoordinates.z, distance + 1);
                SetSectorDistanceFromShore(sectorCoordinates.x, sectorCoordinates.z + 1, distance + 1);
                SetSectorDistanceFromShore(sectorCoordinates.x, sectorCoordinates.z - 1, distance + 1);
            }
        }

        /// <summary>
        /// Looks up the Hero component on every access. Returns null when no wandering hero is set.
        /// </summary>
        public Hero WanderingHero => wanderingHero == null ? null : wanderingHero.GetComponent<Hero>();

        /// <summary>
        /// The latch is set before the cascade, so a sector reached again through the cascade
        /// returns immediately. Calls from the save path skip the flooded-neighbour cascade.
        /// Cascaded calls pass false, so they cascade from their own lists in turn.
        /// </summary>
        public void SetDiscovered(bool discoveredFromSave = false)
        {
            if (!discovered)
            {
                discovered = true;
                Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.SetSectorCharted(this);
                if (!discoveredFromSave)
                {
                    foreach (var floodedNeighboor in floodedNeighboors)
                    {
                        floodedNeighboor.SetDiscovered(false);
                    }
                }

                // When the navigation sector does not exist yet, GenerateNavigationGrid later
                // skips the Undiscovered flag because discovered is already true.
                if (navigationSector != null)
                {
                    foreach (var cell in navigationSector)
                    {
                        cell.RemoveBaseFlag(Navigation.CellFlags.Undiscovered);
                    }
                }

                // Fired once per sector, after the save is updated and navigation flags are
                // cleared.
                worldMap.onSectorDiscovered.Invoke(this);
            }
        }

        /// <summary>
        /// The counter of sectors cleared since the last battle is reset or incremented on every
        /// call, even for an already cleared sector. The event fires only when Add reports the id
        /// was not yet in the cleared collection.
        /// </summary>
        public void SetCleared(bool hadBattle = false)
        {
            if (hadBattle)
                Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.numberOfSectorClearedSinceLastBattle = 0;
            else
                Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.numberOfSectorClearedSinceLastBattle++;

            if (Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.clearedSectors.Add(sectorId))
                worldMap.onSectorCleared.Invoke(this);
        }

        /// <summary>
        /// Only the sector part of the node ID is compared, so any cell belonging to this
        /// navigation sector matches.
        /// </summary>
        public bool IsInNavigationSector(Navigation.GridNodeID cellID)
        {
            return navigationSector != null && navigationSector.SectorID == cellID.sectorId;
        }
        
        #region Unity events

        /// <summary>
        /// Any disable releases everything and resets generationComplete, so the sector must go
        /// through Generate again after being re-enabled.
        /// </summary>
        void OnDisable()
        {
            ReleaseAll();
        }

        #endregion

        #region Releasing

        /// <summary>
        /// The generation coroutine is stopped first so it cannot keep creating tiles or dressing
        /// while they are being released.
        /// </summary>
        void ReleaseAll()
        {
            if (activeGenerationCoroutine != null)
            {
                CoroutineRunner.StopCoroutine(activeGenerationCoroutine);
            }
            UnspawnHeroes();
            UnspawnEncounters();
            ReleaseTiles();
            RemoveNavigationGrid();
            
            generationComplete = false;
            activeGenerationCoroutine = null;
        }

        #endregion

        #region Encounter

        /// <summary>
        /// Declines without rolling when an encounter is already active, a battle is running, the
        /// sector is cleared, or the cheat setting disables encounters. Otherwise it either starts
        /// a battle or marks the sector cleared.
        /// </summary>
        public bool TrySpawnEncounters(int chancesOfEncounters, int minEmptySectorCountBetweenEncounters, int maxEmptySectorCountBetweenEncounters)
        {
            if (activeEncounter != null || battleManager.IsInBattle() || IsCleared()) return false;
            if (Save.SaveDataSingleton<Save.GameSettings>.ActiveSave != null && Save.SaveDataSingleton<Save.GameSettings>.ActiveSave.cheats.disableAllEncounters)
                return false;
            // Worked example with min 2 and max 5. A counter of 1 is forbidden, so the sector is
            // cleared and the counter becomes 2. A counter of 5 or more forces an encounter, and 2
            // to 4 rolls the chance.
            var forcedEncounterDueToEmptySectorCount = Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.numberOfSectorClearedSinceLastBattle >= maxEmptySectorCountBetweenEncounters;
            var forbiddenEncounterDueToEmptySectorCount = Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.numberOfSectorClearedSinceLastBattle < minEmptySectorCountBetweenEncounters;

            // A fresh Random seeded with DailySeed on each call, so repeated calls under the same
            // seed give the same roll.
            Random rand = new Random(seed.DailySeed);
            if (!forbiddenEncounterDueToEmptySectorCount && (forcedEncounterDueToEmptySectorCount || Helpers.Random.Chances(rand, chancesOfEncounters)))
            {
                // The challenge window is centred on the evaluated expression and clamped at zero.
                // With challenge 10 and bracket 3 the range is 7..13; with challenge 2 it is 0..5.
                var computedChallenge = GlobalSettings.GameplaySettings.challengeExpression.Evaluate(new ExpressionEngine.ContextAllocator<ChallengeExpressionContext>(() => new ChallengeExpressionContext(battleManager.AttributesComponent, this)));
                ChallengeRange encounterChallengeRange = new ChallengeRange
                {
                    minimum = Math.Max(0, computedChallenge - GlobalSettings.GameplaySettings.challengeBracket),
                    maximum = computedChallenge + GlobalSettings.GameplaySettings.challengeBracket
                };
                activeEncounter = battleManager.StartBattle(rand, this, encounterChallengeRange);
                // If StartBattle returns null, the method returns false without calling
                // SetCleared. Only a failed or forbidden roll clears the sector.
                if (activeEncounter != null)
                {
                    return true;
                }
            }
            else
            {
                SetCleared();
            }

            return false;
        }
        #endregion

        #region Dressing
        /// <summary>
        /// Retries dressing plus navigation until the must-reach tiles are reachable. tryCount
        /// starts at 1 and reachability is checked only while tryCount &lt; 5, so attempts 1 to 4
        /// may fail. The fifth calls GenerateNavigationGrid(false), which always succeeds, so there
        /// are at most five dressing passes.
        /// </summary>
        private IEnumerator SpawnDressingAndGenerateNavigationGrid(Random randomGenerator)
        {
            var spawnedDressings = new List<GameObject>();

            var tryCount = 1;
            const int maxTry = 5;
            while (true)
            {
                spawnedDressings.Clear();
                // SpawnPOI appends to this list, so it is emptied before each attempt to avoid
                // keeping entries from discarded dressing.
                alwaysReachableTiles?.Clear();

                // The same randomGenerator carries on across attempts, so each retry draws
                // different dressing.
                yield return DressSector(prefabPools, randomGenerator, spawnedDressings);

                if (GenerateNavigationGrid(tryCount < maxTry))
                    break;

                if (++tryCount >= maxTry)
                {
                    Debug.LogError($"[{name}] Couldn't generate a sector which respect in always reachable cell after {tryCount} tries. Sector, Seed = {worldMap.Seed}");
                }
                else
                {
                    Debug.LogWarning($"[{name}] Sector generation result in always reachable cell being not reachable, retrying");
                }

                // Every dressing from the failed attempt is destroyed before the next pass, so
                // nothing from it stays on the tiles.
                foreach (var dressingGao in spawnedDressings)
                {
                    GaoHelpers.DestroyGao(dressingGao, true);
                }

                // No need to RecycleAllDressing release pool already store existing dressing, no need to recycle

                // reset tiles
                foreach (var tileHolder in tiles)
                {
                    // Tile state is rebuilt from scratch. worldMapPos is recomputed because
                    // SpawnPOI raised it by the pattern's navigationCellOffset, and keeping that
                    // offset would stack it on the next attempt.
                    tileHolder.walkable = true;
                    tileHolder.alreadyDressed = false;
                    tileHolder.worldMapPos = navigationGrid.transform.InverseTransformPoint(tileHolder.tile.transform.position);
                    tileHolder.dressing.Clear();
                }

            }

        }

        /// <summary>
        /// Meant to be polled. It returns true only once generation has finished, and a call while
        /// a coroutine runs just returns false. isDefaultSector is recorded only by the call that
        /// starts the coroutine.
        /// </summary>
        public bool Generate(bool isDefaultSector)
        {
            if (generationComplete) { return true; }

            if (activeGenerationCoroutine == null)
            {
                this.isDefaultSector = isDefaultSector;
                // The completion callback flips the state to done. If the save already lists this
                // sector as charted, it calls SetDiscovered(true), which skips the
                // flooded-neighbour cascade.
                activeGenerationCoroutine = CoroutineRunner.StartCoroutine(GenerateSectorAsync(worldMap.GetOrCreateTilesProvider(), new Random(seed.IslandSeed), () =>
                {
                    generationComplete = true;
                    activeGenerationCoroutine = null;
                    if (Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null && Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.IsSectorCharted(this, true))
                    {
                        SetDiscovered(true);
                    }
                }));
            }

            return false;
        }

        /// <summary>
        /// Does nothing unless a generation coroutine is running. The handle is nulled before
        /// ReleaseAll, so ReleaseAll does not try to stop it a second time.
        /// </summary>
        public void CancelGeneration()
        {
            if (activeGenerationCoroutine != null)
            {
                if (generationComplete)
                {
                    Debug.LogWarning("Generation has been canceled but it was already completed");
                }
                
                CoroutineRunner.StopCoroutine(activeGenerationCoroutine);
                activeGenerationCoroutine = null;
                ReleaseAll();
            }
        }

        /// <summary>
        /// Order matters: dressing reads the tiles array that CreateTiles fills, and the altitude
        /// delta is stored only after everything else. The result of WarmUpBiomes is not used here.
        /// </summary>
        private IEnumerator GenerateSectorAsync(TilesProvider tilesProvider, Random randomGenerator, Action onComplete = null)
        {
            WarmUpBiomes();
            
            yield return CreateTiles(tilesProvider, randomGenerator);
            
            yield return SpawnDressingAndGenerateNavigationGrid(randomGenerator);

            altitudeDelta = ComputeAltitudeDelta();
            onComplete?.Invoke();
        }

        /// <summary>
        /// Uses EditorPrefabPools and its own TilesProvider instead of the world map's. It never
        /// sets generationComplete and only activates the game object when done.
        /// </summary>
        public void GenerateSectorInEditor()
        {
            prefabPools = new EditorPrefabPools();
            var tilesProvider = new TilesProvider(prefabPools);
            Random randomGenerator = new Random(seed.IslandSeed);
            CoroutineRunner.StartCoroutine(GenerateSectorAsync(tilesProvider, randomGenerator, () =>
            {
                gameObject.SetActive(true);
            }));
        }

        /// <summary>
        /// Flood-fill connectivity rule: two cells are joined when their heights differ by at most
        /// 1. For example 2.0 and 2.8 connect, while 2.0 and 3.5 do not.
        /// </summary>
        private static bool CellConnected(Navigation.GridNode currentCell, Navigation.GridNode destinationCell)
        {
            return Mathf.Abs(currentCell.pos.y - destinationCell.pos.y) <= 1.0f;
        }
        
        /// <summary>
        /// Collects each distinct biome over every cell of the sector and warms it. Because &amp;=
        /// on bool evaluates both sides, every biome is warmed even after one reports false. The
        /// result is true only if all of them report true.
        /// </summary>
        private bool WarmUpBiomes()
        {
            var biomes = new HashSet<Biome>();
            for (int x = 0; x < sectorSize; ++x)
            {
                for (int z = 0; z < sectorSize; ++z)
                {
                    var heightMapCell = worldMap.GetHeightMapCell(sectorCoordinates, x, z);
                    biomes.Add(heightMapCell.biome);
                }
            }

            bool biomeWarmupIsComplete = true;
            foreach (var biome in biomes)
            {
                biomeWarmupIsComplete &= biome.WarmUp(prefabPools);
            }

            return biomeWarmupIsComplete;
        }
        
        /// <summary>
        /// A flooded sector reports success without building anything. Otherwise the navigation
        /// sector is built only when none exists, so a failed reachability check must null it to
        /// force a rebuild.
        /// </summary>
        private bool GenerateNavigationGrid(bool checkReachability)
        {
            if (flooded) { return true; }
            
            if (navigationSector == null)
            {
                navigationSector = new Navigation.Grid.Sector(sectorSize, sectorId);

                for (var x = 0; x < sectorSize; ++x)
                {
                    for (var z = 0; z < sectorSize; ++z)
                    {
                        // Cells sit half a tile above the tile's position in navigation-grid
                        // space, matching the boundaries and the reference height below.
                        Vector3 position = tiles[x, z].worldMapPos + Vector3.up * (worldMap.TileSize / 2.0f);
                        if (tiles[x, z].walkable)
                        {
                            Navigation.GridCell cell = AddCellToNavigationSector(x, z, position);
                            // A walkable tile whose height-map water level is above its own y is
                            // flagged as shallow water.
                            if (tiles[x, z].heightMapCell.waterLevel > tiles[x, z].worldMapPos.y)
                            {
                                cell.AddBaseFlag(Navigation.CellFlags.ShallowWater);
                            }
                            // Links are stored in the order +x, +z, -x, -z. GetCellAtPosition
                            // returns invalid when the neighbour is more than 1 unit higher, so
                            // climbing is limited while descending any height links. From y 2, a
                            // neighbour at 4 is not linked but one at 0 is.
                            cell.neighboors[0] = GetCellAtPosition(x + 1, z, position.y);
                            cell.neighboors[1] = GetCellAtPosition(x, z + 1, position.y);
                            cell.neighboors[2] = GetCellAtPosition(x - 1, z, position.y);
                            cell.neighboors[3] = GetCellAtPosition(x, z - 1, position.y);
                        }
                    }
                }

                // Centre tile by integer division: size 9 gives (4,4) and size 8 gives (4,4) as
                // well.
                var referenceCellCoordinates = new Vector2Int(sectorSize / 2, sectorSize / 2);
                var referenceTile = tiles[referenceCellCoordinates.x, referenceCellCoordinates.y];

                // Set the world position boundaries of the sector, from the world position of the 4 corner tiles, rotated by the spawn rotation
                var boundaries = new[]
                {
                    tiles[0, 0].worldMapPos + Vector3.up * (worldMap.TileSize / 2.0f),
                    tiles[0, sectorSize - 1].worldMapPos + Vector3.up * (worldMap.TileSize / 2.0f),
                    tiles[sectorSize - 1, sectorSize - 1].worldMapPos + Vector3.up * (worldMap.TileSize / 2.0f),
                    tiles[sectorSize - 1, 0].worldMapPos + Vector3.up * (worldMap.TileSize / 2.0f)
                };

                var averageBoundaryPosition = Vector3.zero;
                for (var i = 0; i < boundaries.Length; ++i)
                    averageBoundaryPosition += boundaries[i];

                // The centre is the mean of the four corner positions. Its y is then replaced by
                // the reference tile's height.
                averageBoundaryPosition /= 4.0f;

                //  We put the y on the reference cell to avoid side effect on cell added in this section
                averageBoundaryPosition.y = referenceTile.worldMapPos.y + (worldMap.TileSize / 2.0f);

                navigationSector.SetBoundaries(averageBoundaryPosition, boundaries);

                // Flood fills each connected area and keeps only the largest; cells in every other
                // area get the DeadEnd flag. A candidate must be strictly larger to win, so on a
                // tie the earlier area stays. With areas of 5, 12 and 12 in iteration order, the
                // first 12 wins and the 5 and second 12 become dead ends.
                var floodFill = new Navigation.FloodFill(null, navigationSector);
                floodFill.Initialize(CellConnected);

                // since we can ask for nodes on another sector, I use a hashset instead of a stack
                var currentLargestArea = new HashSet<Navigation.GridNodeID>();
                var candidateArea = new HashSet<Navigation.GridNodeID>();
                
                var cellToRemove = new HashSet<Navigation.GridNodeID>();
                foreach (var node in navigationSector)
                {
                    // Cells already assigned to the winning or the removed set are skipped, so
                    // each area is flood filled only once.
                    if (currentLargestArea.Contains(node.nodeID) || cellToRemove.Contains(node.nodeID))
                    {
                        // this cell is already part of a bigger or equal area
                        continue;
                    }
                    
                    candidateArea.Clear();

                    var candidateAreaSize = floodFill.Compute(node, c => candidateArea.Add(c));
                    if (candidateAreaSize <= currentLargestArea.Count)
                    {
                        cellToRemove.UnionWith(candidateArea);
                        continue;
                    }

                    cellToRemove.UnionWith(currentLargestArea);
                    // The two sets are swapped rather than copied, and the old winner's set
                    // becomes the next candidate buffer after being cleared.
                    var swapSet = currentLargestArea;
                    currentLargestArea = candidateArea;
                    candidateArea = swapSet;
                }
                
                // MARK ALL CELLS NOT IN THE BIGGEST AREA AS DEAD END
                foreach (var cellToRemoveID in cellToRemove)
                {
                    // Only cells of this navigation sector are flagged. An ID from another sector
                    // is just logged.
                    if (cellToRemoveID.sectorId == navigationSector.SectorID)
                    {
                        var cell = navigationSector.GetNode(cellToRemoveID) as Navigation.GridCell;
                        cell.AddBaseFlag(Navigation.CellFlags.DeadEnd);
                        continue;
                    }

                    Debug.Log($"The cell is not in the current sector");
                }

                // A sector discovered before its grid was built never gets the Undiscovered flag.
                if (!discovered)
                {
                    foreach (var cell in navigationSector)
                    {
                        cell.AddBaseFlag(Navigation.CellFlags.Undiscovered);
                    }    
                }
            }

            // A must-reach tile that was made unwalkable has no cell, so GetCell returns null and
            // the tile passes. Only a cell flagged DeadEnd fails the check.
            if (checkReachability && alwaysReachableTiles != null)
            {
                foreach (var alwaysReachableTile in alwaysReachableTiles)
                {
                    var cell = navigationSector.GetCell(alwaysReachableTile.x, alwaysReachableTile.z);
                    if (cell != null && cell.HasBaseFlag(Navigation.CellFlags.DeadEnd))
                    {
                        // Nulling makes the next attempt's call rebuild every cell from the
                        // freshly reset tiles.
                        navigationSector = null; // reset navigation sector which won't be valid anymore
                        return false;
                    }
                }
            }
            
            // This will generate big waypoints to speed up long distance pathfinding
            navigationSector.GenerateBigAnchorWaypoints();
            
            // The grid is handed to the navigation component only after the reachability check
            // passes. A discarded attempt is therefore never loaded.
            navigationGrid.LoadSector(navigationSector);
            
            return true;
        }
        
        /// <summary>
        /// One sea tile placed at the sector's middle at the world water level, scaled by
        /// sectorSize on x and z. With size 8 and tile size 2 it sits at (8, water level, 8).
        /// </summary>
        private void CreateSectorSeaTile(IPrefabPools pools)
        {
            var pos = new Vector3((sectorSize * worldMap.TileSize) / 2.0f, worldMap.WaterLevel, (sectorSize * worldMap.TileSize) / 2.0f);
            seaTile = pools.GetFromPool(worldMap.SeaTile);
            seaTile.transform.parent = tilesRoot.transform;
            seaTile.transform.SetLocalPositionAndRotation(pos, Quaternion.identity);
            seaTile.transform.localScale = new Vector3(sectorSize, 1.0f, sectorSize);
        }

        /// <summary>
        /// Returns false when there is no active run save.
        /// </summary>
        public bool IsCleared()
        {
            return Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null && Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.clearedSectors.Contains(sectorId);
        }
        
        /// <summary>
        /// Any earlier tiles are released first. The Tiles root object is created once and reused
        /// across generations.
        /// </summary>
        private IEnumerator CreateTiles(TilesProvider tilesProvider, Random randomGenerator)
        {
            ReleaseTiles();
            if (tilesRoot == null)
            {
                tilesRoot = new GameObject("Tiles");
                tilesRoot.transform.parent = transform;
                tilesRoot.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            }

            if (flooded)
            {
                CreateSectorSeaTile(prefabPools);
                var waterBottomTileWithOffset = new Vector3((sectorSize * worldMap.TileSize) / 2.0f, worldMap.WaterLevel, (sectorSize * worldMap.TileSize) / 2.0f);
                if (worldMap.WaterBottomTile != null)
                {
                    // The water-bottom tile sits 1.4 tile sizes below the water level, for example
                    // 2.8 units lower with tile size 2.
                    waterBottomTileWithOffset.y -= worldMap.TileSize * 1.4f;
                    waterBottomTile = prefabPools.GetFromPool(worldMap.WaterBottomTile);
                    waterBottomTile.transform.parent = tilesRoot.transform;
                    waterBottomTile.transform.SetLocalPositionAndRotation(waterBottomTileWithOffset, Quaternion.identity);
                    waterBottomTile.transform.localScale = new Vector3(sectorSize, 1.0f, sectorSize);
                }
            }
            else
            {
                // Tile centres are at index times tile size plus half a tile: with tile size 2, x
                // = 3 lands at 7.
                tiles = new TileHolder[sectorSize, sectorSize];
                bool needSeaTile = false;
                for (var x = 0; x < sectorSize; ++x)
                {
                    for (var z = 0; z < sectorSize; ++z)
                    {
                        var position = new Vector3
                        {
                            x = x * worldMap.TileSize + (worldMap.TileSize / 2.0f),
                            y = worldMap.GetHeight(sectorCoordinates, x, z),
                            z = z * worldMap.TileSize + (worldMap.TileSize / 2.0f),
                        };

                        var heightMapCell = worldMap.GetHeightMapCell(sectorCoordinates, x, z);
                        // The tile provider receives the neighbour height differential from
                        // GetTileCenterHeight. It reports through lateGenerationWarmUp whether
                        // this frame should end after the tile.
                        var tile = tilesProvider.CreateTile(heightMapCell.biome, randomGenerator, out var lateGenerationWarmUp,
                            GetTileCenterHeight(new TypedCoordinates<LocalTileCoordinates>(x, z)));

                        tile.name = $"Tile [{x},{z}]";
                        tile.transform.parent = tilesRoot.transform;
                        tile.transform.SetLocalPositionAndRotation(position, Quaternion.identity);

                        GameObject waterTile = null;
                        // A separate water tile is placed only where the cell's water rises above
                        // the world water level.
                        if (heightMapCell.IsFlooded && heightMapCell.waterLevel > worldMap.WaterLevel)
                        {
                            var waterPosition = position;
                            waterPosition.y = heightMapCell.waterLevel;
                            waterTile = prefabPools.GetFromPool(worldMap.WaterTile);
                            waterTile.transform.parent = tilesRoot.transform;
                            waterTile.transform.SetLocalPositionAndRotation(waterPosition, Quaternion.identity);
                            waterTile.transform.localScale = Vector3.one;
                        }

                        tiles[x, z] = new TileHolder
                        {
                            localPos = position,
                            worldMapPos = navigationGrid.transform.InverseTransformPoint(tile.transform.position),
                            tile = tile,
                            walkable = true,
                            waterTile = waterTile,
                            alreadyDressed = false,
                            heightMapCell = heightMapCell,
                            x = x,
                            z = z
                        };

                        // Flooded cells with a water level of exactly 0 only set a flag, and one
                        // shared sea tile is added after the loop.
                        if (heightMapCell.IsFlooded && heightMapCell.waterLevel == 0f)
                        {
                            needSeaTile = true;
                        }

                        // Yielding here spreads tile creation over several frames whenever the
                        // provider asks for it.
                        if (lateGenerationWarmUp)
                        {
                            yield return null;
                        }

                    }
                }

                if (needSeaTile)
                {
                    CreateSectorSeaTile(prefabPools);
                }
            }
        }

        /// <summary>
        /// Unloads the grid from the navigation component, and does nothing when none was ever
        /// built.
        /// </summary>
        private void RemoveNavigationGrid()
        {
            if (navigationSector != null)
            {
                navigationGrid.UnloadSector(navigationSector);
            }
        }

        /// <summary>
        /// Spread of sampled heights across the sector. Heights 1, 3 and 7 give 6.
        /// </summary>
        private float ComputeAltitudeDelta()
        {
            float minY = float.MaxValue;
            float maxY = float.MinValue;

            for (int z = 0; z < sectorSize; ++z)
            {
                for (int x = 0; x < sectorSize; ++x)
                {
                    float y = worldMap.GetHeight(sectorCoordinates, x, z);
                    if (y < minY)
                        minY = y;

                    if (y > maxY)
                        maxY = y;
                }
            }

            return maxY - minY;
        }

        /// <summary>
        /// The target tile is found from the world position, and positions outside this sector are
        /// logged and ignored. Randomization uses an unseeded Random, so the result is not
        /// reproducible from the world seed. With tweenScale the object grows from zero to its
        /// prefab scale over 0.5 seconds through DOTween.
        /// </summary>
        public void AddPrefabToSector(GameObject prefab, Vector3 position, Quaternion rotation, bool tweenScale = false)
        {
            var tile = GetTileHolder(position);
            if (tile == null)
            {
                Debug.LogError("position is not in the given sector");
                return;
            }

            if (prefab != null)
            {
                var gameObject = prefabPools.GetFromPool(prefab, true);
                gameObject.transform.parent = tile.tile.transform;
                gameObject.transform.SetPositionAndRotation(position, rotation);
                if (gameObject.TryGetComponent<TileRandomizer>(out var randomizer))
                {
                    randomizer.Randomize(new Random());
                }

                if (tweenScale)
                {
                    var scale = gameObject.transform.localScale;
                    gameObject.transform.localScale = Vector3.zero;
                    gameObject.transform.DOScale(scale, 0.5f);
                }

                gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Landmarks are placed in a first full pass, so the tiles they mark as already dressed are
        /// skipped by the ordinary dressing in the second pass. Inner enumerators are driven by
        /// hand, with each value they yield passed on, so they run inside this same coroutine.
        /// </summary>
        private IEnumerator DressSector(IPrefabPools pools, Random randomGenerator, List<GameObject> spawnedDressing)
        {
            if (flooded) { yield break; }
            
            // First spawn all landmarks
            foreach (var tile in tiles) 
            {
                var heightMapCell = worldMap.GetHeightMapCell(Coordinates, tile.x, tile.z);
                if (heightMapCell.landmark != null)
                {
                    // Landmarks use their stored rotation directly. Only the tile-size check in
                    // SpawnPOI applies to them, not the emptiness and rotation checks of
                    // TrySpawnPOI.
                    var coroutine = SpawnPOI(tile, heightMapCell.landmark.prefab, heightMapCell.landmark.rotation, pools, randomGenerator, poi =>
                    {
                        spawnedDressing.Add(poi);
                    });
                    while (coroutine.MoveNext())
                    {
                        yield return coroutine.Current;
                    }
                }
            }
            
            // Then spawn biomes dressing and POI
            foreach (var tile in tiles)
            {
                var coroutine = TrySpawnDressing(tile, pools, randomGenerator, dressing =>
                {
                    spawnedDressing.Add(dressing);
                });
                while (coroutine.MoveNext())
                {
                    yield return coroutine.Current;
                }
            }
        }

        /// <summary>
        /// Only the hero currently wandering here can be recruited. The save flag stops it from
        /// respawning, and dropping the reference keeps UnspawnHeroes from returning it to the
        /// pool.
        /// </summary>
        public void RecruitWanderingHero(Hero hero)
        {
            if (hero.gameObject == wanderingHero)
            {
                Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.GetOrCreateSectorData(sectorId).dontRespawnWanderingHero = true;
                wanderingHero = null;
            }
            else
            {
                Debug.LogError($"{hero} is not wandering on that sector");
            }
        }

        public void AddToCastAwayHeroes(Hero hero)
        {
            if (castAwayHeroes == null)
            {
                castAwayHeroes = new List<GameObject>(1);
            }
            castAwayHeroes.Add(hero.gameObject);
        }

        /// <summary>
        /// Logs an error when the list was never created or the hero was not in it.
        /// </summary>
        public void RemoveFromCastAwayHeroes(Hero hero)
        {
            if (castAwayHeroes == null || !castAwayHeroes.Remove(hero.gameObject))
            {
                Debug.LogError($"{hero} wasn't not Cast Away on that sector");
            }
        }

        /// <summary>
        /// Centre in global tile coordinates using integer division. Sector (2,1) with size 8 gives
        /// tile (20,12).
        /// </summary>
        public Vector3 GetSectorCenter()
        {
            return worldMap.ConvertToWorldSpacePosition(new TypedCoordinates<TileCoordinates>(sectorCoordinates.x * sectorSize + sectorSize / 2, sectorCoordinates.z * sectorSize + sectorSize / 2));
        }
        #endregion

        #region Releases
        public void UnspawnEncounters()
        {
            activeEncounter?.UnspawnEncounter();
            activeEncounter = null;
        }

        /// <summary>
        /// A dead wandering hero is flagged in the save so it does not respawn. Wandering and
        /// cast-away heroes are then returned to the pools.
        /// </summary>
        private void UnspawnHeroes()
        {
            if (wanderingHero != null)
            {
                if (wanderingHero.GetComponent<LifeComponent>().IsDead())
                {
                    Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.GetOrCreateSectorData(sectorId).dontRespawnWanderingHero = true;
                }
                prefabPools.ReturnToPool(wanderingHero);
                wanderingHero = null;
            }

            if (castAwayHeroes != null)
            {
                foreach (var castAwayHero in castAwayHeroes)
                {
                    prefabPools.ReturnToPool(castAwayHero);
                }

                castAwayHeroes.Clear();
            }
        }

        /// <summary>
        /// Nothing is placed on a tile already dressed or taken by a landmark. Otherwise a dressing
        /// list is drawn from the biome and its prefabs are tried in the order
        /// Helpers.Random.RandomItems gives them. The first POI that spawns, or the first plain
        /// prefab passing SpawnConstraints, ends the loop, so a tile gets at most one item here.
        /// </summary>
        private IEnumerator TrySpawnDressing(TileHolder tile, IPrefabPools pools, Random randomGenerator, Action<GameObject> onDressingSpawned = null)
        {
            var heightMapCell = worldMap.GetHeightMapCell(Coordinates, tile.x, tile.z);
            if (tile.alreadyDressed || heightMapCell.takenByLandmark) yield break;

            var dressingList = tile.heightMapCell.biome.GetRandomDressingsList(randomGenerator);
            if (dressingList != null)
            {
                foreach (var dressing in Helpers.Random.RandomItems<GameObject>(randomGenerator, dressingList.Prefabs()))
                {
                    if (dressing.TryGetComponent(out POI poiPrefab))
                    {
                        GameObject poi = null;
                        var coroutine = TrySpawnPOI(tile, poiPrefab, pools, randomGenerator, spawnedPoi =>
                        {
                            poi = spawnedPoi;
                        });
                        while (coroutine.MoveNext())
                        {
                            yield return coroutine.Current;
                        }
                        // A POI that finds no empty cell or valid rotation leaves poi null, and
                        // the loop moves on to the next candidate.
                        if (poi != null)
                        {
                            onDressingSpawned?.Invoke(poi);
                            break;
                        }
                    }
                    else if (SpawnConstraints.CanSpawn(tile, dressing))
                    {
                        var coroutine = AddDressing(tile, dressing, pools, randomGenerator, onDressingSpawned);
                        while (coroutine.MoveNext())
                        {
                            yield return coroutine.Current;
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Spawns only on a cell whose height-map entry is totally empty and only when the POI's
        /// tile size matches the world's. With no valid rotation it yields nothing and never
        /// invokes the callback.
        /// </summary>
        private IEnumerator TrySpawnPOI(TileHolder tile, POI poiPrefab, IPrefabPools pools, Random randomGenerator, Action<GameObject> onPoiSpawned = null)
        {
            if (!tile.heightMapCell.IsTotallyEmpty) { yield break; }

            if (poiPrefab.TileSize != worldMap.TileSize)
            {
                Debug.LogError($"The tile size of the world ({worldMap.TileSize}) does not match the tile size of the poi {poiPrefab.gameObject.name} ({poiPrefab.TileSize})");
                yield break;
            }

            var validRotation = poiPrefab.FindValidRandomRotation(worldMap, this, new TypedCoordinates<TileCoordinates>(tile.x,tile.z), 0 ,randomGenerator);
            if (validRotation is POI.POIRotation rotation)
            {
                var coroutine = SpawnPOI(tile, poiPrefab, rotation, pools, randomGenerator, onPoiSpawned);
                while (coroutine.MoveNext())
                {
                    yield return coroutine.Current;
                }
            }
        }

        /// <summary>
        /// Waits frame by frame until the pool is warm, then places the POI at the anchor tile's
        /// origin. It is turned 90 degrees per rotation step, so step 3 gives 270 degrees.
        /// </summary>
        private IEnumerator SpawnPOI(TileHolder tile, POI poiPrefab, POI.POIRotation rotation, IPrefabPools pools, Random randomGenerator, Action<GameObject> onPoiSpawned = null)
        {
            if (poiPrefab.TileSize != worldMap.TileSize)
            {
                Debug.LogError($"The tile size of the world ({worldMap.TileSize}) does not match the tile size of the poi {poiPrefab.gameObject.name} ({poiPrefab.TileSize})");
                yield break;
            }
            
            while (!pools.WarmUpPool(poiPrefab.gameObject))
            {
                yield return null;
            }

            var poi = pools.GetFromPool(poiPrefab.gameObject, true);
            poi.transform.parent = tile.tile.transform;
            poi.transform.localEulerAngles = new Vector3(0, 90.0f * (int)rotation, 0);
            poi.transform.localPosition = Vector3.zero;
            if (poi.TryGetComponent<TileRandomizer>(out var tileRandomizer))
            {
                tileRandomizer.Randomize(randomGenerator);
            }

            foreach (var losOccluderGenerator in poi.GetComponentsInChildren<LosOccluderGenerator>())
            {
                losOccluderGenerator.Setup(worldMap, this);
            }
            
            poi.SetActive(true);

            tile.dressing.Add(poi);
            
            // Pattern offsets are relative to the anchor tile. Each covered tile becomes dressed,
            // takes the pattern's walkability and is raised by its navigation offset. Tiles marked
            // mustBeReachable are recorded for the reachability check.
            foreach (var tilePattern in poiPrefab.GetRotateTilesPattern(rotation))
            {
                var localTileCoordinates = new TypedCoordinates<LocalTileCoordinates>(tile.x + tilePattern.x, tile.z + tilePattern.z);
                tiles[localTileCoordinates.x, localTileCoordinates.z].alreadyDressed = true;
                tiles[localTileCoordinates.x, localTileCoordinates.z].walkable = tilePattern.walkable;
                tiles[localTileCoordinates.x, localTileCoordinates.z].worldMapPos += Vector3.up * tilePattern.navigationCellOffset;
                if (tilePattern.mustBeReachable)
                {
                    alwaysReachableTiles ??= new List<TypedCoordinates<LocalTileCoordinates>>();
                    alwaysReachableTiles.Add(localTileCoordinates);
                }
            }

            onPoiSpawned?.Invoke(poi);
        }

        /// <summary>
        /// Plain dressing sits half a tile above the tile origin. A StaticObstacle component makes
        /// the tile unwalkable for the navigation grid, and POI prefabs are rejected with an error.
        /// </summary>
        private IEnumerator AddDressing(TileHolder tile, GameObject prefab, IPrefabPools pools, Random randomGenerator, Action<GameObject> onDressingSpawned = null)
        {
            if (!prefab.TryGetComponent(out POI _))
            {
                while (!pools.WarmUpPool(prefab))
                {
                    yield return null;
                }

                var dressing = pools.GetFromPool(prefab, true);
                dressing.transform.parent = tile.tile.transform;
                dressing.transform.SetLocalPositionAndRotation(Vector3.up * (worldMap.TileSize / 2.0f), Quaternion.identity);
                if (dressing.TryGetComponent<TileRandomizer>(out var randomizer))
                {
                    randomizer.Randomize(randomGenerator);
                }

                dressing.SetActive(true);

                tile.dressing.Add(dressing);
                tile.alreadyDressed = true;
                if (dressing.TryGetComponent<StaticObstacle>(out _))
                {
                    tile.walkable = false;
                }

                if (dressing.TryGetComponent<LosOccluderGenerator>(out var losOccluderGenerator))
                {
                    losOccluderGenerator.Setup(worldMap, this);
                }

                onDressingSpawned?.Invoke(dressing);
            }
            else
            {
                Debug.LogError("You are trying to spawn a POI (" + prefab.name + ") with AddDressing");
            }
        }

        /// <summary>
        /// In play mode, tiles go back to the tile provider and water, water-bottom and sea tiles
        /// go back to the pools. Outside play mode they are destroyed immediately. Either way the
        /// references are cleared, so a second call finds nothing to release.
        /// </summary>
        private void ReleaseTiles()
        {
            if (Application.IsPlaying(gameObject))
            {
                var tilesProvider = worldMap.GetOrCreateTilesProvider();
                if (tiles != null)
                {
                    foreach (var tileHolder in tiles)
                    {
                        if (tileHolder != null)
                        {
                            tilesProvider.ReleaseTile(tileHolder.tile);
                            if (tileHolder.waterTile != null)
                            {
                                prefabPools.ReturnToPool(tileHolder.waterTile);
                            }
                        }
                    }
                }

                if (waterBottomTile != null)
                {
                    prefabPools.ReturnToPool(waterBottomTile);
                }

                if (seaTile != null)
                {
                    prefabPools.ReturnToPool(seaTile);
                }
            }
            else
            {
                if (tiles != null)
                {
                    foreach (var tile in tiles)
                    {
                        DestroyImmediate(tile.tile.gameObject);
                    }
                }

                if (waterBottomTile != null)
                {
                    DestroyImmediate(waterBottomTile);
                }

                if (seaTile != null)
                {
                    DestroyImmediate(seaTile);
                }
            }

            tiles = null;
            seaTile = null;
            waterBottomTile = null;
        }
        #endregion

        #region Getters
        /// <summary>
        /// Converts a world position to a local tile index. With tile size 2 and sector (1,0) of
        /// size 8, local x 21.5 floors to 10, minus 8 gives 2. Floor rather than truncation sends
        /// positions just below zero to -1, so they are rejected.
        /// </summary>
        public TileHolder GetTileHolder(Vector3 position)
        {
            var localPosition = worldMap.transform.InverseTransformPoint(position);
            var x = (int)Math.Floor(localPosition.x / worldMap.TileSize) - sectorCoordinates.x * sectorSize;
            var z = (int)Math.Floor(localPosition.z / worldMap.TileSize) - sectorCoordinates.z * sectorSize;

            if (x < 0 || x >= sectorSize || z < 0 || z >= sectorSize)
            {
                return null;
            }

            return tiles[x, z];
        }

        public bool IsCharted()
        {
            return Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave != null && Save.SaveDataSingleton<Save.RunSaveData>.ActiveSave.IsSectorCharted(this, false);
        }
        #endregion

        #region Navigation
        /// <summary>
        /// Idempotent: a cell already created, for example as an earlier cell's neighbour, is
        /// returned instead of being added again.
        /// </summary>
        private Navigation.GridCell AddCellToNavigationSector(int x, int z, Vector3 position)
        {
            if (navigationSector.GetCell(x, z) == null)
            {
                navigationSector.AddCell(x, z, position);
            }

            return navigationSector.GetCell(x, z);
        }

        /// <summary>
        /// Coordinates outside this sector give an invalid ID, so links built here never cross a
        /// sector edge. The 1-unit rule compares centre heights only upward, so a neighbour 0.5
        /// above links and one 1.5 above does not.
        /// </summary>
        private Navigation.GridNodeID GetCellAtPosition(int x, int z, float currentHeight)
        {
            if (x < 0 || z < 0) return Navigation.GridNodeID.invalid;
            if (x >= sectorSize || z >= sectorSize) return Navigation.GridNodeID.invalid;

            var otherSectorTile = tiles[x, z];
            Vector3 position = otherSectorTile.worldMapPos + Vector3.up * (worldMap.TileSize / 2.0f);
            if (otherSectorTile.walkable && position.y <= currentHeight + 1.0f) // Not counting a slope higher than this
            {
                return AddCellToNavigationSector(x, z, position).nodeID;
            }

            return Navigation.GridNodeID.invalid;
        }
        #endregion

        #region Height differential

        /// <summary>
        /// Scores each of the four neighbours 0, 1 or 2 and returns the highest. A missing height
        /// counts 1, this cell higher by more than 2 counts 2, and higher by up to 2 counts 1. A
        /// neighbour in another flooded sector counts 2 for a dry cell and 1 for a flooded one. A
        /// neighbour outside the sector counts 1 and anything else counts 0. Example: height 5
        /// against neighbours 2, 4 and 6 scores 2, 1 and 0.
        /// </summary>
        float GetTileCenterHeight(TypedCoordinates<LocalTileCoordinates> localTileCoordinates)
        {
            var x = localTileCoordinates.x;
            var z = localTileCoordinates.z;
            var heightMapCell = worldMap.GetHeightMapCell(sectorCoordinates, x, z);
            // The sector found at these coordinates is used only to tell whether a neighbouring
            // tile belongs to a different sector.
            var sector = worldMap.GetSector(sectorCoordinates);
            var thisHeight = heightMapCell.height;

            float GetNeighborHeightDifferential(int neighborX, int neighborZ)
            {
                // NaN is passed as the fallback height, so a neighbour without height data is
                // detected with IsNaN and scored 1.
                var neighbouringHeight = worldMap.GetHeight(sectorCoordinates, neighborX, neighborZ, float.NaN);
                if (float.IsNaN(neighbouringHeight))
                {
                    return 1f;
                }
                var heightDiff = thisHeight - neighbouringHeight;
                if (heightDiff > 2f)
                {
                    return 2f;
                }
                if (heightDiff > 0f)
                {
                    return 1f;
                }

                var neighborSector = worldMap.GetSector(sectorCoordinates, new TypedCoordinates<LocalTileCoordinates>(neighborX, neighborZ));
                if (neighborSector != null && neighborSector != sector)
                {
                    if (neighborSector.flooded)
                    {
                        if (!heightMapCell.IsFlooded)
                        {
                            return 2f;
                        }

                        return 1f;
                    }
                }
                
                if (neighborX < 0 || neighborZ < 0 || neighborX >= sectorSize || neighborZ >= sectorSize)
                {
                    return 1f;
                }

                return 0f;
            }

            var maxNeighbourHeight = 0f;
            var neighborHeight = GetNeighborHeightDifferential(x + 1, z);
            if (neighborHeight > maxNeighbourHeight)
            {
                maxNeighbourHeight = neighborHeight;
            }

            neighborHeight = GetNeighborHeightDifferential(x - 1, z);
            if (neighborHeight > maxNeighbourHeight)
            {
                maxNeighbourHeight = neighborHeight;
            }

            neighborHeight = GetNeighborHeightDifferential(x, z + 1);
            if (neighborHeight > maxNeighbourHeight)
            {
                maxNeighbourHeight = neighborHeight;
            }

            neighborHeight = GetNeighborHeightDifferential(x, z - 1);
            if (neighborHeight > maxNeighbourHeight)
            {
                maxNeighbourHeight = neighborHeight;
            }

            return maxNeighbourHeight;
        }
        #endregion
    }
}
