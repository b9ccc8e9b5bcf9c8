/*
 * Builds a grid world and streams it in and out. On Awake it picks a seed and creates one inactive
 * Sector object per cell of a mapSizeX by mapSizeZ grid. It then generates a height map,
 * regenerating it until at least one sector is a single walkable piece. Next it sorts sectors into
 * shore, flooded or land and assigns biomes and landmarks from that same random stream. Each
 * frame, registered loci report the sectors they want active; the component marks nearby sectors
 * discovered, may spawn one encounter, deactivates at most one unwanted sector and advances the
 * generation of one wanted sector. Coordinate helpers convert between world positions, tile,
 * sector and height map coordinates, assuming square sectors of sectorSize tiles, each tileSize
 * meters wide.
 */
using System;
using System.Collections.Generic;
using EVROLIN;
using EVROLIN.Camera;
using EVROLIN.Navigation;
using EVROLIN.Progression;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using Sirenix.OdinInspector;
using UnityEngine;
using Random = System.Random;
using UnityEngine.Events;

namespace EVROLIN.WorldMap
{
    /// <summary>
    /// The WorldMap only has a few features :
    /// - generate sectors
    /// - compute height map
    /// - generate biomes on this maps
    ///
    /// The rest of the game systems will register as observers of this component
    ///
    /// Use the Locus component to activate sectors taking into account the radius of interactions around the character
    /// </summary>
    [RequireComponent(typeof(WorldMapNavigationGridComponent))]
    public class WorldMapComponent : MonoBehaviour, DebugGUI.IDrawDebugGUI
    {
        // We can't serialize events, so we have to create them once for all and tell Unity to not serialize them
        [NonSerialized]
        public UnityEvent<Sector> onSectorDiscovered = new UnityEvent<Sector>();
        [NonSerialized]
        public UnityEvent<Sector> onSectorCleared = new UnityEvent<Sector>();

        /// <summary>
        /// Invoked by UpdateLocus after a sector finishes generating, has been activated and has
        /// been added to the active set; the teleport helper also listens here to wait for a target
        /// sector.
        /// </summary>
        [NonSerialized]
        public UnityEvent<Sector> onSectorLoaded = new UnityEvent<Sector>();

        /// <summary>
        /// Invoked by UpdateLocus right after a sector is removed from the active set and
        /// deactivated.
        /// </summary>
        [NonSerialized]
        public UnityEvent<Sector> onSectorUnLoaded = new UnityEvent<Sector>();

        /// <summary>
        /// Flat array of every sector, indexed as z + x * mapSizeZ; GenerateSectors fills it in
        /// that same x-then-z order, so each index equals the sector's sectorId.
        /// </summary>
        private Sector[] sectorList;
        /// <summary>
        /// Starts at (0,0) and is overwritten in GenerateHeightMap with the first sector that is
        /// neither shore nor fully flooded, or with the first sector when no such sector exists.
        /// </summary>
        private TypedCoordinates<SectorCoordinates> defaultSectorCoordinates = new TypedCoordinates<SectorCoordinates>(0, 0);
        /// <summary>
        /// Sources of active sectors, polled every frame by UpdateLocus; entries come and go
        /// through RegisterLocus and UnRegisterLocus.
        /// </summary>
        private readonly List<ILocus> locus = new List<ILocus>();
        /// <summary>
        /// Only counted by HasActiveLocusPreloader; a set, so registering the same preloader twice
        /// keeps one entry.
        /// </summary>
        private HashSet<LocusPreloader> activeLocusPreloaders = new HashSet<LocusPreloader>();
        private const string sectorRootName = "Sectors";
        private TilesProvider tilesProviders;
        private IPrefabPools prefabPools;
        private HeightMap heightMap;
        /// <summary>
        /// Largest distance from shore over all sectors, recomputed at the end of GenerateHeightMap
        /// and used as the scale for progression tiers.
        /// </summary>
        private int maxDistanceFromShore;
        private Dictionary<Biome, float> biomeUsageRatio = new Dictionary<Biome,float>();
        private float waterBiomeUsageRatio = 0f;
        /// <summary>
        /// Tile coordinates of every placed landmark, grouped by landmark type; PlaceLandmarks
        /// reads the per-type count when computing spawn chances, and the debug GUI shows the
        /// counts.
        /// </summary>
        private Dictionary<LandmarkType, List<TypedCoordinates<TileCoordinates>>> placedLandmarkTypes = new Dictionary<LandmarkType, List<TypedCoordinates<TileCoordinates>>>();
        private WorldMapNavigationGridComponent navigationGrid;
        /// <summary>
        /// Drawn from the island random stream after all sector seeds are created, so the same
        /// world seed always gives the same height map.
        /// </summary>
        [SerializeField, HideInInspector] private int heightMapSeed = 0;
        /// <summary>
        /// The single sector whose generation is in progress; null when nothing is being generated.
        /// </summary>
        private Sector sectorGenerating;
        /// <summary>
        /// Sectors currently loaded and active in the hierarchy; EnumerateSectors returns this set
        /// when includeUnactive is false.
        /// </summary>
        private readonly HashSet<Sector> activeSectors = new HashSet<Sector>();
        /// <summary>
        /// Scratch sets reused by UpdateLocus on every frame; the first three are cleared at its
        /// start so each frame begins from empty.
        /// </summary>
        private readonly HashSet<Sector> activeCandidates = new HashSet<Sector>();
        private readonly HashSet<Sector> encountersCandidates = new HashSet<Sector>();
        private readonly HashSet<Sector> unactiveCandidates = new HashSet<Sector>();
        /// <summary>
        /// Starts true and is recomputed each frame as "a sector is being generated".
        /// </summary>
        private bool isStreaming = true;
        private ContentDispatcher contentDispatcher = new ContentDispatcher();

        /// <summary>
        /// When no locus asks for any sector, keeps the default sector active so the world is never
        /// empty.
        /// </summary>
        [SerializeField]
        private bool useDefaultSectorWithoutLocus = true;

        /// <summary>
        /// Forwarded to the height map generator as inEditorGeneration, but only while the game is
        /// not playing.
        /// </summary>
        [SerializeField]
        private bool shapeOnly = false;

        // <[WORLDMAP CONTENT OPTIONS]>

        [SerializeField]
        private Biome defaultBiome;

        /// <summary>
        /// Applied in GenerateBiomes to every cell at or below waterLevel; when left empty those
        /// cells get defaultBiome instead.
        /// </summary>
        [SerializeField]
        private Biome shoreBiome;

        /// <summary>
        /// Candidate biomes for valley and summit areas; GenerateBiomes tries them in random order
        /// and picks the first whose flags and height range fit.
        /// </summary>
        [SerializeField]
        private List<BiomeInfo> biomes;

        [SerializeField]
        private UnityEngine.GameObject waterTile;

        [SerializeField]
        private UnityEngine.GameObject seaTile;

        [SerializeField]
        private UnityEngine.GameObject waterBottomTile;

        /// <summary>
        /// When set, the default sector is forced to distance 0 from shore after distances are
        /// computed, which lowers its progression tier.
        /// </summary>
        [SerializeField]
        private bool countDefaultSectorAsShore;

        /// <summary>
        /// Forwarded with the maximum below to Sector.TrySpawnEncounters each time a locus stands
        /// in a sector that is eligible for encounters.
        /// </summary>
        [SerializeField]
        private int minEmptySectorCountBetweenEncounters = 1;

        [SerializeField]
        private int maxEmptySectorCountBetweenEncounters = 4;

        /// <summary>
        /// Passed to the height map generator to choose the overall outline of the island.
        /// </summary>
        [SerializeField]
        private HeightMap.MapShape mapShape;


        /// <summary>
        /// Width of one tile in local units; a sector spans sectorSize * tileSize, 20 with the
        /// defaults.
        /// </summary>
        [SerializeField]
        private float tileSize = 2.0f;

        /// <summary>
        /// Number of tiles along each side of a sector; the height map is mapSizeX * sectorSize by
        /// mapSizeZ * sectorSize tiles.
        /// </summary>
        [SerializeField]
        private UInt16 sectorSize = 10;

        /// <summary>
        /// Number of sectors along x; together with mapSizeZ it sets the length of sectorList.
        /// </summary>
        [SerializeField]
        private int mapSizeX = 10;
        public int MapSizeX
        {
            get
            {
                return mapSizeX;
            }
        }

        /// <summary>
        /// Number of sectors along z; also the stride of the sectorList index.
        /// </summary>
        [SerializeField]
        private int mapSizeZ = 10;

        public int MapSizeZ
        {
            get
            {
                return mapSizeZ;
            }
        }

        /// <summary>
        /// Only exposed through DisplayUndiscoveredSectors for other components to read.
        /// </summary>
        [SerializeField] 
        private bool displayUndiscoveredSectors = false;

        // </[WORLDMAP CONTENT OPTIONS]>

        // <[WORLD GENERATION OPTIONS]>

        [SerializeField]
        [Unit(Units.Meter)]
        private float minHeight = -1.0f;
        /// <summary>
        /// Reports the generated height map's minimum rather than the serialized minHeight, and 0
        /// before any height map exists.
        /// </summary>
        [Unit(Units.Meter)]
        public float MinHeight
        {
            get
            {
                if (heightMap == null)
                {
                    return 0.0f;
                }
                return heightMap.MinHeight;
            }
        }

        [SerializeField]
        [Unit(Units.Meter)]
        private float maxHeight = 20.0f;
        /// <summary>
        /// Same as MinHeight: the generated map's maximum, or 0 before generation.
        /// </summary>
        [Unit(Units.Meter)]
        public float MaxHeight
        {
            get
            {
                if (heightMap == null)
                {
                    return 0.0f;
                }
                return heightMap.MaxHeight;
            }
        }

        /// <summary>
        /// Passed to the height map generator; the inspector limits it to the range 0 to 1.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1.0f)]
        float maxEmptySpaceRatio = 0.2f;

        [SerializeField]
        private float lakeMaxSize = 100.0f;

        // </[WORLD GENERATION OPTIONS]>

        // <[WORLD CONTENT OPTIONS]>

        [SerializeField]
        private int chancesOfEncounters;

        /// <summary>
        /// Prefab list that PlaceLandmarks scans for Landmark components; when it is null no
        /// landmark is placed.
        /// </summary>
        [SerializeField]
        private PrefabsListBase landmarks;

        /// <summary>
        /// Cells at or below this height get the shore biome; the value is also passed to the
        /// height map generator.
        /// </summary>
        [SerializeField]
        [Unit(Units.Meter)]
        private float waterLevel;

        [SerializeField]
        private float contrast = 3f;

        /// <summary>
        /// Used only when there is no active run save; a save's seed always takes priority.
        /// </summary>
        [SerializeField]
        private WorldSeed forceSeed;

        /// <summary>
        /// Seed chosen by GenerateSectors, exposed through Seed and shown in the debug GUI.
        /// </summary>
        [SerializeField]
        private WorldSeed currentSeed;

        public WorldSeed ForceSeed
        {
            get
            {
                return forceSeed;
            }
        }

        // </[WORLD CONTENT OPTIONS]>

        // <[Setter/Getters]>

        private const string biomesGroup = "Biomes";
        private const string heightMapGroup = "Height Map";
        private const string dimensionsGroup = "Map Dimensions";
        private const string seedGroup = "Seed";
        private const string encountersGroup = "Encounters";
        private const string landmarksGroup = "Landmarks";
        private const string wanderingHeroesGroup = "Wandering Heroes";
        private const string generationGroup = "In Editor Generation";
        private const string mapOptions = "Map Options";

        /// <summary>
        /// Returns null when sectorList has not been built yet, since GetSector checks for that.
        /// </summary>
        public Sector GetDefaultSector()
        {
            return GetSector(defaultSectorCoordinates);
        }

        public UnityEngine.GameObject WaterTile
        {
            get
            {
                return waterTile;
            }
        }

        public UnityEngine.GameObject SeaTile
        {
            get
            {
                return seaTile;
            }
        }

        public UnityEngine.GameObject WaterBottomTile
        {
            get
            {
                return waterBottomTile;
            }
        }

        public bool DisplayUndiscoveredSectors
        {
            get
            {
                return displayUndiscoveredSectors;
            }
        }

        public WorldSeed Seed
        {
            get
            {
                return currentSeed;
            }
        }
        public float WaterLevel
        {
            get
            {
                return waterLevel;
            }
        }
        public UInt16 SectorSize
        {
            get
            {
                return sectorSize;
            }
        }

        public float TileSize
        {
            get
            {
                return tileSize;
            }
        }

        public HeightMap HeightMap
        {
            get
            {
                return heightMap;
            }
        }

        // </[Setter/Getters]>

        #region BUILT-IN

        // We generate an WorldMap on awake since environment sectors can be spawn
        // before the WorldMap is initialized
        void Awake()
        {
            // Fetched before GenerateSectors because every Sector.Setup call receives the pools.
            prefabPools = GameManagers.GetManager<PrefabPools>();
            navigationGrid = GetComponent<WorldMapNavigationGridComponent>();
            // Builds sectors, the height map, biomes, landmarks and content dispatch in one pass,
            // so all lookups work before any Update runs.
            GenerateSectors();
            WorldMapNavigationGridComponent navigationGridComponent;
            if (TryGetComponent<WorldMapNavigationGridComponent>(out navigationGridComponent))
                navigationGridComponent.CreateNavigationGrid(tileSize, mapSizeX * sectorSize, mapSizeZ * sectorSize, sectorSize);
            // Runs one streaming step right away, so the default or a locus sector can begin
            // generating on the first frame.
            UpdateLocus();
        }

        /// <summary>
        /// With includeUnactive the whole sectorList is returned, loaded or not; otherwise only the
        /// live activeSectors set, which changes as UpdateLocus runs.
        /// </summary>
        public IEnumerable<Sector> EnumerateSectors(bool includeUnactive = true)
        {
            return includeUnactive ? sectorList : activeSectors;
        }

        public float GetWaterBiomeUsageRatio()
        {
            return waterBiomeUsageRatio;
        }

        /// <summary>
        /// Biomes never counted in the last GenerateBiomes pass report 0 instead of throwing.
        /// </summary>
        public float GetBiomeUsageRatio(Biome biome)
        {
            return biomeUsageRatio.TryGetValue(biome, out var result) ? result : 0.0f;
        }

        /// <summary>
        /// Created lazily on first request and then reused; it needs prefabPools, so calls before
        /// Awake would pass a null pool.
        /// </summary>
        public TilesProvider GetOrCreateTilesProvider()
        {
            if (tilesProviders == null)
            {
                tilesProviders = new TilesProvider(prefabPools);

            }
            return tilesProviders;
        }

        /// <summary>
        /// Duplicates are allowed in the list, and a locus added twice feeds its sectors twice per
        /// frame.
        /// </summary>
        public void RegisterLocus(ILocus locus)
        {
            this.locus.Add(locus);
        }
        public void UnRegisterLocus(ILocus locus)
        {
            this.locus.Remove(locus);
        }

        /// <summary>
        /// Converts a sector-local tile offset to a global height map cell.
        /// </summary>
        public float GetHeight(TypedCoordinates<SectorCoordinates> sectorCoordinates, int x, int z, float? defaultValue = null)
        {
            // For example sector (2,3), offset (4,5), sectorSize 10 gives cell (24,35).
            int adjacentHeightMapCellX = sectorCoordinates.x * sectorSize + x;
            int adjacentHeightMapCellZ = sectorCoordinates.z * sectorSize + z;
            // The bounds check happens only when a default is supplied; without one the indexer is
            // used directly.
            if (defaultValue.HasValue && !heightMap.IsInside(adjacentHeightMapCellX, adjacentHeightMapCellZ))
                return defaultValue.Value;
            return heightMap[adjacentHeightMapCellX, adjacentHeightMapCellZ].height;
        }

        public HeightMap.Cell GetHeightMapCell(TypedCoordinates<SectorCoordinates> sectorCoordinates, int x, int z)
        {
            int adjacentHeightMapCellX = sectorCoordinates.x * sectorSize + x;
            int adjacentHeightMapCellZ = sectorCoordinates.z * sectorSize + z;
            return heightMap[adjacentHeightMapCellX, adjacentHeightMapCellZ];
        }

        /// <summary>
        /// Tile coordinates and height map cell indices are the same grid, so no conversion is
        /// needed.
        /// </summary>
        public HeightMap.Cell GetHeightMapCell(TypedCoordinates<TileCoordinates> tileCoordinate)
        {
            // There is continuity between sectors so the tileMap is identical
            return heightMap[tileCoordinate.x, tileCoordinate.z];
        }

        /// <summary>
        /// Lookup delegated to HeightMap.TryGetCell, for callers that may pass coordinates off the
        /// map.
        /// </summary>
        public HeightMap.Cell TryGetHeightMapCell(TypedCoordinates<TileCoordinates> tileCoordinate)
        {
            return heightMap.TryGetCell(tileCoordinate);
        }

        /// <summary>
        /// Expects a position already in this component's local space.
        /// </summary>
        HeightMap.Cell GetHeightMapCellFromLocalPosition(UnityEngine.Vector3 position)
        {
            // Global tile index from local units; for example x = 45 with tileSize 2 gives tile
            // 22.
            int xGlobalIndex = Mathf.FloorToInt(position.x / tileSize);
            int zGlobalIndex = Mathf.FloorToInt(position.z / tileSize);
            var sectorCoordinates = new TypedCoordinates<SectorCoordinates>
            {
                x = Mathf.FloorToInt(xGlobalIndex / sectorSize),
                z = Mathf.FloorToInt(zGlobalIndex / sectorSize)
            };
            // Splits the global tile into sector and offset (22 becomes sector 2, offset 2 with
            // sectorSize 10); GetHeightMapCell recombines them, so the result is the cell at tile
            // 22.
            int heightmapCellX = xGlobalIndex - sectorCoordinates.x * sectorSize;
            int heightmapCelZ = zGlobalIndex - sectorCoordinates.z * sectorSize;
            return GetHeightMapCell(sectorCoordinates, heightmapCellX, heightmapCelZ);
        }

        /// <summary>
        /// Converts a world position into local space first, so a moved or rotated map still
        /// resolves the right cell.
        /// </summary>
        public HeightMap.Cell GetHeightMapCell(UnityEngine.Vector3 position)
        {
            UnityEngine.Vector3 localPosition = transform.InverseTransformPoint(position);
            return GetHeightMapCellFromLocalPosition(localPosition);
        }
        #endregion

        /// <summary>
        /// Streaming is driven every frame; each call does at most one unload and one step of one
        /// sector's generation.
        /// </summary>
        void Update()
        {
            UpdateLocus();
        }
        
        public int ActiveSectorCount => activeSectors.Count;

        public bool IsStreaming => isStreaming;
        
        /// <summary>
        /// Per-frame streaming step: collect the sectors that loci want, handle discovery and
        /// encounters, then unload one unwanted sector and advance one wanted sector.
        /// </summary>
        void UpdateLocus()
        {
            // The candidate sets are rebuilt from scratch each frame, so a sector stays wanted
            // only while some locus still reports it.
            activeCandidates.Clear();
            unactiveCandidates.Clear();
            encountersCandidates.Clear();
            foreach (var aLocus in locus)
            {
                // Each locus adds its own sectors into the shared set, so candidates from several
                // loci merge without duplicates.
                aLocus.GetLocusSectors(activeCandidates);

                // Discovery marks the locus's current sector and any nearby sectors that its
                // discovering radius reaches.
                if (aLocus.DiscoverSectors)
                {
                    Sector actualSector = aLocus.GetActualSector();
                    // Only sectors that are already active can be discovered.
                    if (actualSector && actualSector.gameObject.activeInHierarchy)
                    {
                        actualSector.SetDiscovered(false);
                    }

                    // The radius is in tiles and is first turned into a search range in sectors.
                    if (actualSector != null && aLocus.DiscoveringRadius > 0)
                    {
                        // Integer ceiling of radius / sectorSize: radius 15 with sectorSize 10
                        // gives (10 + 15 - 1) / 10 = 2 sectors, radius 10 gives 1.
                        int radiusAsSectorCount = (sectorSize + aLocus.DiscoveringRadius - 1) / sectorSize;
                        // A new list is allocated for each discovering locus on each frame.
                        List<Sector> adjacentSectors = new List<Sector>();
                        GetAdjancentSectors(actualSector.Coordinates, radiusAsSectorCount, adjacentSectors);
                        foreach (var adjacentSector in adjacentSectors)
                        {
                            // Turns the tile radius into local units as the tolerance, so a sector
                            // counts if the locus lies within that distance of its bounds.
                            if (adjacentSector.gameObject.activeInHierarchy && IsInsideSector(adjacentSector, aLocus.Position, aLocus.DiscoveringRadius * tileSize))
                            {
                                adjacentSector.SetDiscovered(false);
                            }
                        }
                    }
                }

                // Only a locus standing in an active, battle-valid, uncleared sector can make that
                // sector an encounter candidate.
                if (aLocus.SpawnEncounters)
                {
                    Sector actualSector = aLocus.GetActualSector();
                    if (actualSector
                        && actualSector.gameObject.activeInHierarchy
                        && actualSector.ValidForBattle
                        && !actualSector.IsCleared())
                    {
                        // Looks up the navigation node under the locus position.
                        NavigationNode navigationNode = navigationGrid.FindNodeFromPosition(aLocus.Position);
                        // The node must be valid and not a dead end, and the negative tolerance
                        // requires the position to be at least 0.5 units inside the sector's
                        // edges.
                        if (navigationNode.IsValid()
                            && !navigationNode.HasFlag(CellFlags.DeadEnd)
                            && IsInsideSector(actualSector, aLocus.Position, -0.5f))
                        {
                            encountersCandidates.Add(actualSector);
                        }
                    }
                }
            }

            // Candidates are tried in set order; the first successful spawn stops the loop.
            foreach (Sector aCandidate in encountersCandidates)
            {
                if (aCandidate.TrySpawnEncounters(chancesOfEncounters, minEmptySectorCountBetweenEncounters, maxEmptySectorCountBetweenEncounters))
                {
                    // We only spawn at most 1 encounter par frame
                    break;
                }
            }

            // Falls back to the default sector only when no locus asked for anything; GetSector
            // may yield null if sectors are not built.
            if (activeCandidates.Count == 0 && useDefaultSectorWithoutLocus)
            {
                activeCandidates.Add(GetSector(defaultSectorCoordinates));
            }


            // Every active sector not wanted this frame becomes an unload candidate.
            foreach (Sector activeSectors in activeSectors)
            {
                if (!activeCandidates.Contains(activeSectors))
                {
                    unactiveCandidates.Add(activeSectors);
                }
            }

            // Only the first candidate is unloaded each frame, so unloading a large area spreads
            // over several frames.
            foreach (Sector unloadCandidate in unactiveCandidates)
            {
                activeSectors.Remove(unloadCandidate);
                // Deactivated before the event is raised, so listeners see the sector already
                // inactive.
                unloadCandidate.gameObject.SetActive(false);
                onSectorUnLoaded.Invoke(unloadCandidate);
                break;
            }

            // A sector still generating that is no longer wanted has its generation cancelled and
            // is released.
            if (sectorGenerating != null && !activeCandidates.Contains(sectorGenerating))
            {
                sectorGenerating.CancelGeneration();
                sectorGenerating = null;
            }

            // Picks the first wanted sector that is not yet active; only one sector generates at a
            // time.
            if (sectorGenerating == null)
            {
                foreach (Sector candidate in activeCandidates)
                {
                    if (!activeSectors.Contains(candidate))
                    {
                        sectorGenerating = candidate;
                        break;
                    }
                }
            }

            // True whenever some sector is still generating or has just been picked.
            isStreaming = sectorGenerating != null;

            // Generate is called again on each frame until it returns true; the flag tells it
            // whether this is the default sector.
            if (sectorGenerating != null
                && (sectorGenerating.Generate(sectorGenerating.Coordinates == defaultSectorCoordinates) == true))
            {
                // Activation, load event and joining the active set happen together, only once
                // generation has reported completion.
                sectorGenerating.gameObject.SetActive(true);
                onSectorLoaded.Invoke(sectorGenerating);
                activeSectors.Add(sectorGenerating);
                sectorGenerating = null;
            }
        }

        /// <summary>
        /// Returns null outside the grid on either axis, or when sectorList has not been built yet.
        /// </summary>
        public Sector GetSector(TypedCoordinates<SectorCoordinates> sectorCoordinates)
        {
            if (sectorCoordinates.x < 0 || sectorCoordinates.x >= mapSizeX)
                return null;

            if (sectorCoordinates.z < 0 || sectorCoordinates.z >= mapSizeZ)
                return null;

            // Row-major by x: with mapSizeZ 10, sector (2,3) is at index 3 + 2 * 10 = 23.
            if (sectorList != null)
                return sectorList[sectorCoordinates.z + sectorCoordinates.x * mapSizeZ];

            return null;
        }

        /// <summary>
        /// Takes a world position and converts it to local space first.
        /// </summary>
        public Sector GetSector(Vector3 worldSpacePosition)
        {
            var localPosition = transform.InverseTransformPoint(worldSpacePosition);

            // One sector spans sectorSize * tileSize local units: with 10 and 2, local x = 45
            // falls in sector 2.
            var sectorCoordinates = new TypedCoordinates<SectorCoordinates>
            {
                x = Mathf.FloorToInt(localPosition.x / (sectorSize * tileSize)),
                z = Mathf.FloorToInt(localPosition.z / (sectorSize * tileSize))
            };

            return GetSector(sectorCoordinates);
        }
        
        public Sector GetSector(HeightMap.Cell cell)
        {
            return GetSector(ConvertToTileCoordinates(cell));
        }

        /// <summary>
        /// The id is the sectorList index; ids beyond the array return null.
        /// </summary>
        public Sector GetSector(UInt16 sectorId)
        {
            if (sectorId < sectorList.Length)
            {
                return sectorList[sectorId];
            }

            return null;
        }

        /// <summary>
        /// Divides tile coordinates by sectorSize; tile (24,35) with sectorSize 10 lands in sector
        /// (2,3).
        /// </summary>
        public Sector GetSector(TypedCoordinates<TileCoordinates> tileCoordinate)
        {
            var sectorCoordinates =
                new TypedCoordinates<SectorCoordinates>
                {
                    x = Mathf.FloorToInt(tileCoordinate.x / sectorSize),
                    z = Mathf.FloorToInt(tileCoordinate.z / sectorSize)
                };
            return GetSector(sectorCoordinates);
        }

        public Sector GetSector(TypedCoordinates<SectorCoordinates> sectorCoordinates, TypedCoordinates<LocalTileCoordinates> localTileCoordinate)
        {
            return GetSector(ConvertToTileCoordinates(sectorCoordinates, localTileCoordinate));
        }

        /// <summary>
        /// Inverse of the split used by GetSector: sector (2,3) with local tile (4,5) and
        /// sectorSize 10 gives tile (24,35).
        /// </summary>
        public TypedCoordinates<TileCoordinates> ConvertToTileCoordinates(
            TypedCoordinates<SectorCoordinates> sectorCoordinates,
            TypedCoordinates<LocalTileCoordinates> localTileCoordinate)
        {
            return new TypedCoordinates<TileCoordinates>(
                sectorCoordinates.x * sectorSize + localTileCoordinate.x,
                sectorCoordinates.z * sectorSize + localTileCoordinate.z);
        }

        /// <summary>
        /// Returns the world position of the tile's center, raised half a tile above the terrain
        /// height.
        /// </summary>
        public Vector3 ConvertToWorldSpacePosition(TypedCoordinates<TileCoordinates> tileCoordinates)
        {
            // We want the position to be centered in the tile or the tile wont have the right biome
            var localPosition = new Vector3(
                tileCoordinates.x * tileSize + TileSize / 2.0f,
                GetHeightMapCell(tileCoordinates).height + TileSize / 2.0f,
                tileCoordinates.z * tileSize + TileSize / 2.0f);
            // With tileSize 2, tile (3,4) at height h has local position (7, h + 1, 9) before this
            // transform.
            var worldSpacePosition = transform.TransformPoint(localPosition);
            return worldSpacePosition;
        }

        /// <summary>
        /// Floors local coordinates by tileSize; local x = 7.9 with tileSize 2 gives tile 3.
        /// </summary>
        public TypedCoordinates<TileCoordinates> ConvertToTileCoordinates(Vector3 worldSpacePosition)
        {
            var localPosition = transform.InverseTransformPoint(worldSpacePosition);
            return new TypedCoordinates<TileCoordinates>
            {
                x = Mathf.FloorToInt(localPosition.x / tileSize),
                z = Mathf.FloorToInt(localPosition.z / tileSize)
            };
        }

        /// <summary>
        /// A height map cell stores its own grid position, which is the tile coordinate directly.
        /// </summary>
        public TypedCoordinates<TileCoordinates> ConvertToTileCoordinates(HeightMap.Cell heightMapCell)
        {
            return new TypedCoordinates<TileCoordinates>(heightMapCell.xCoordinate, heightMapCell.zCoordinate);
        }

        /// <summary>
        /// Tests a position against the sector's bounds in local units, including the edges.
        /// </summary>
        public bool IsInsideSector(Sector sector, Vector3 position, float tolerence = 0.0f)
        {
            // A positive tolerance widens the bounds on every side and a negative one shrinks
            // them.
            var localPosition = transform.InverseTransformPoint(position);
            float sectorUnitSize = sectorSize * tileSize;
            // Sector x = 1 with span 20 covers local x from 20 to 40; tolerance 0.5 accepts 19.5
            // to 40.5, while -0.5 accepts only 20.5 to 39.5.
            if (localPosition.x + tolerence < sector.Coordinates.x * sectorUnitSize)
                return false;
            if (localPosition.x - tolerence > sector.Coordinates.x * sectorUnitSize + sectorUnitSize)
                return false;
            if (localPosition.z + tolerence < sector.Coordinates.z * sectorUnitSize)
                return false;
            if (localPosition.z - tolerence > sector.Coordinates.z * sectorUnitSize + sectorUnitSize)
                return false;
            return true;
        }

        /// <summary>
        /// Tile version of the test: the lower bound is inclusive and the upper bound exclusive.
        /// </summary>
        public bool IsInsideSector(Sector sector, TypedCoordinates<TileCoordinates> tileCoordinates, int borderOffset = 0)
        {
            // borderOffset trims that many tiles from each side; sector x = 1, sectorSize 10 and
            // offset 2 accept only x = 12 to 17.
            if (tileCoordinates.x < sector.Coordinates.x * sectorSize + borderOffset)
                return false;
            if (tileCoordinates.x >= sector.Coordinates.x * sectorSize + sectorSize - borderOffset)
                return false;
            if (tileCoordinates.z < sector.Coordinates.z * sectorSize + borderOffset)
                return false;
            if (tileCoordinates.z >= sector.Coordinates.z * sectorSize + sectorSize - borderOffset)
                return false;

            return true;
        }

        /// <summary>
        /// Convenience overload that forwards the component's GameObject.
        /// </summary>
        public PoiContentReference BuildPoiContentReference(HeightMap.Cell poiCell, Component monoBehavior)
        {
            return BuildPoiContentReference(poiCell, monoBehavior.gameObject);
        }

        /// <summary>
        /// Reads the landmark prefab from the cell, so the cell must carry a landmark.
        /// </summary>
        public PoiContentReference BuildPoiContentReference(
            HeightMap.Cell poiCell, UnityEngine.GameObject gameObject)
        {
            // The prefab computes the object's position in local space; it is moved to world
            // space, then back to the tile that contains it.
            UnityEngine.Vector3 poiGaoWorldPosition = transform.TransformPoint(
                poiCell.landmark.prefab.ComputePoiGaoPosition(poiCell, gameObject));
            var tileCoordinates = ConvertToTileCoordinates(poiGaoWorldPosition);
            var poiContentReference = new PoiContentReference(
                this, poiCell, tileCoordinates);
            return poiContentReference;
        }

        /// <summary>
        /// Empties the active save's cleared-sector list and then unspawns encounters in every
        /// sector; an active RunSaveData must exist.
        /// </summary>
        public void ResetEncounters()
        {
            SaveDataSingleton<RunSaveData>.ActiveSave.clearedSectors.Clear();
            foreach (Sector sector in sectorList)
            {
                sector.UnspawnEncounters();
            }
        }

        /// <summary>
        /// Adds every sector in the square of radius dist around coordinates, clamped to the grid,
        /// including the center sector itself.
        /// </summary>
        public void GetAdjancentSectors(
            TypedCoordinates<SectorCoordinates> coordinates,
            int dist,
            ICollection<Sector> sectorsCollection)
        {
            // dist 1 around (0,5) on a 10 by 10 map visits x 0 to 1 and z 4 to 6, six sectors; the
            // collection is appended to, not cleared.
            for (int i = System.Math.Max(0, coordinates.x - dist); i <= System.Math.Min((coordinates.x + dist), mapSizeX - 1); i++)
            {
                for (int j = System.Math.Max(0, coordinates.z - dist); j <= System.Math.Min((coordinates.z + dist), mapSizeZ - 1); j++)
                {
                    Sector adjacentSector = GetSector(new TypedCoordinates<SectorCoordinates>(i, j));
                    if (adjacentSector != null)
                        sectorsCollection.Add(adjacentSector);
                }
            }
        }

        /// <summary>
        /// The position is in world space; the prefab is handed to the sector that contains it.
        /// </summary>
        public void AddPrefabToWorldMap(GameObject prefab, Vector3 position, Quaternion rotation, bool tweenScale = false)
        {
            Sector containingSector = GetSector(position);
            containingSector.AddPrefabToSector(prefab, position, rotation ,tweenScale);
        }

        /// <summary>
        /// All three overloads reduce their input to a tile coordinate and query the content
        /// dispatcher filled during generation.
        /// </summary>
        public T GetDispatchedData<T>(
            DispatchConfigBase dispatchConfig,
            TypedCoordinates<TileCoordinates> tileCoordinates) where T : UnityEngine.Object
        {
            return contentDispatcher.GetDispatchedData<T>(dispatchConfig, tileCoordinates);
        }

        public T GetDispatchedData<T>(
            DispatchConfigBase dispatchConfig,
            UnityEngine.Vector3 worldPosition) where T : UnityEngine.Object
        {
            return contentDispatcher.GetDispatchedData<T>(
                dispatchConfig, ConvertToTileCoordinates(worldPosition));
        }

        /// <summary>
        /// Uses the target's own dispatch config and current world position.
        /// </summary>
        public T GetDispatchedData<T>(ContentDispatchTarget contentDispatchTarget) where T : UnityEngine.Object
        {
            // A target that never awoke only gets an error logged; the lookup still runs with its
            // position.
            if (!contentDispatchTarget.didAwake)
            {
                Debug.LogError(
                    "ContentDispatchTarget " 
                    + contentDispatchTarget.name 
                    + " did not awake, you are most likely trying to use ContentDispachTarget from"
                    + " a prefab not instantiated in the scene."
                    + " Use GetDispatchedData<T>(DispatchConfigBase dispatchConfig,"
                    + " TypedCoordinates<TileCoordinates> tileCoordinates instead"
                );
            }
            return contentDispatcher.GetDispatchedData<T>(
                contentDispatchTarget.dispatchConfig,
                ConvertToTileCoordinates(contentDispatchTarget.transform.position)
            );
        }

        /// <summary>
        /// Converts the cell to its tile, then uses the tile overload.
        /// </summary>
        public ProgressionTier GetProgressionTier(HeightMap.Cell cell)
        {
            return GetProgressionTier(ConvertToTileCoordinates(cell));
        }

        /// <summary>
        /// Tier from the containing sector's distance to shore, relative to the largest distance on
        /// the map.
        /// </summary>
        public ProgressionTier GetProgressionTier(TypedCoordinates<TileCoordinates> tileCoordinates)
        {
            Sector sector = GetSector(tileCoordinates);
            if (sector != null)
            {
                // Flooded sectors are always Tier1, whatever their distance.
                if (sector.Flooded)
                {
                    return ProgressionTier.Tier1;
                }
                var distance = sector.GetDistanceFromShore();
                // With maxDistanceFromShore 8 the threshold is 6: distance 7 gives Tier3, 4 gives
                // Tier2 (above 3) and 3 gives Tier1.
                float tier3MinDistance = maxDistanceFromShore * 0.75f;
                if (distance > tier3MinDistance)
                {
                    return ProgressionTier.Tier3;
                }
                if (distance > tier3MinDistance / 2.0f)
                {
                    return ProgressionTier.Tier2;
                }
                return ProgressionTier.Tier1;
            }

            // Tiles outside the grid have no tier.
            return ProgressionTier.None;
        }

        /// <summary>
        /// Preloaders are tracked only so HasActiveLocusPreloader can report whether any are
        /// registered.
        /// </summary>
        public void RegisterLocusPreloader(LocusPreloader locusPreloader)
        {
            activeLocusPreloaders.Add(locusPreloader);
        }

        public void UnregisterLocusPreloader(LocusPreloader locusPreloader)
        {
            activeLocusPreloaders.Remove(locusPreloader);
        }

        public bool HasActiveLocusPreloader()
        {
            return activeLocusPreloaders.Count > 0;
        }

        /// <summary>
        /// Moves every hero to free navigation nodes near a tile; when the target sector is not
        /// loaded yet, the move waits for its load event.
        /// </summary>
        public void TeleportAllHeroesToCoordinates(TypedCoordinates<TileCoordinates> teleportCoordinates, Action onTeleportDone = null)
        {
            // Must wait for sector to load for proper teleportation or evaluation will fail
            CameraManager cameraManager = GameManagers.GetManager<CameraManager>();
            // Heroes are placed on nodes from the navigation grid, so the target sector must be
            // loaded first.
            CharactersManager charactersManager = GameManagers.GetManager<CharactersManager>();
            NavigationGridComponentBase navigationGridComponent = GetComponent<NavigationGridComponentBase>();

            // Move camera first so culling updates instantly
            cameraManager.CameraController.transform.position = ConvertToWorldSpacePosition(teleportCoordinates);

            // Local function capturing the target and callback, so it can run either immediately
            // or later from the load listener.
            void TeleportAllHeroes()
            {
                // Nodes already given to earlier heroes are excluded so no two heroes share a
                // node.
                List<GridNode> excludedCells = new List<GridNode>();
                Vector3 targetLocation = ConvertToWorldSpacePosition(teleportCoordinates);
                foreach (Hero hero in charactersManager.Heroes)
                {
                    // The filter rejects nodes blocked by an anchor and nodes already taken in
                    // this teleport.
                    var heroCell = navigationGridComponent.FindClosestNodeFromPosition(targetLocation, hero.NavigationContext,
                        (cell) =>
                        {
                            if (navigationGridComponent.IsBlockedByAnAnchor(cell.nodeID))
                                return false;

                            if (excludedCells.Contains(cell))
                                return false;

                            return true;
                        });

                    if (heroCell.IsValid())
                    {
                        if (hero.TryGetComponent<LocomotionComponent>(out LocomotionComponent locomotionComponent))
                        {
                            locomotionComponent.Teleport(heroCell.GetPosition());
                            // Only a hero that actually teleported reserves its node.
                            excludedCells?.Add(heroCell);
                        }
                    }
                    else
                    {
                        Debug.LogError($"Couldn't teleport hero {hero.name} to {targetLocation}");
                    }
                }

                // The callback runs after every hero was tried, including heroes that could not be
                // placed.
                onTeleportDone?.Invoke();
            }

            // Get target sector so we can validate it instantly or with a custom callback
            Sector targetSector = GetSector(teleportCoordinates);
            // A target outside the grid moves only the camera: no hero moves and onTeleportDone is
            // never called.
            if (targetSector != null)
            {
                // An active sector has finished generating, so nodes can be searched at once.
                if (targetSector.gameObject.activeInHierarchy)
                {
                    // Sector is valid, teleport all heroes instantly
                    TeleportAllHeroes();
                }
                else
                {
                    // Register listener
                    void OnSectorLoaded(Sector sector)
                    {
                        // We've reached target sector
                        if (sector == targetSector)
                        {
                            TeleportAllHeroes();

                            // Unregister listener on onSectorLoaded Event
                            onSectorLoaded.RemoveListener(OnSectorLoaded);
                        }
                    }
                    // The listener removes itself after handling the target sector, so it fires
                    // once; other sector loads are ignored.
                    onSectorLoaded.AddListener(OnSectorLoaded);
                }
            }
        }

        #region DEBUGGUI

        public string GetDebugGUIName()
        {
            return "WorldMap";
        }

        /// <summary>
        /// Shows the seed, placed landmark counts per type, the active sector count, each locus
        /// with its radius and the main hero's sector id.
        /// </summary>
        public void DrawDebugGUI()
        {

            DebugGUI.Helpers.LabelField(seedGroup, currentSeed);
            foreach (var landmarkType in placedLandmarkTypes)
            {
                DebugGUI.Helpers.LabelField(landmarkType.Key.name, landmarkType.Value.Count);
            }

            DebugGUI.Helpers.LabelField("Active sectors", activeSectors.Count);

            UnityEngine.GUILayout.Label("<b>Active Locus:</b>");
            DebugGUI.Helpers.BeginIndent();
            if (locus.Count == 0)
            {
                UnityEngine.GUILayout.Label("None");
            }
            else 
            { 
                foreach (var li in locus)
                {
                    DebugGUI.Helpers.LabelField(li.Name, li.Radius);
                }
            }
            DebugGUI.Helpers.EndIndent();

            // The hero sector is shown only when the main hero exists, carries a Locus component
            // and that locus reports a sector.
            var mainHero = GameManagers.GetManager<CharactersManager>().GetMainHero();
            if (mainHero != null && mainHero.TryGetComponent<Locus>(out Locus heroLocus))
            {
                Sector sector = heroLocus.GetActualSector();
                if (sector != null)
                {
                    UnityEngine.GUILayout.Label("<b>Main Hero Sector:</b>");
                    DebugGUI.Helpers.BeginIndent();
                    DebugGUI.Helpers.LabelField("SectorId", sector.SectorId);
                    DebugGUI.Helpers.EndIndent();
                }
            }
        }
        #endregion


        #region GENERATION

        /// <summary>
        /// Seed choice, sector objects, height map and content dispatch must run in this order,
        /// because each step consumes the same random streams.
        /// </summary>
        void GenerateSectors()
        {
            // Removes any existing sector hierarchy so regeneration does not stack a second one.
            DestroySectors();

            // Seed priority: the active run save, then a forced seed, then a new random seed.
            if (SaveDataSingleton<RunSaveData>.ActiveSave != null)
            {
                currentSeed = SaveDataSingleton<RunSaveData>.ActiveSave.seed;
                Debug.Log($"Using seed {currentSeed} from save data");
            }
            else if (forceSeed.IsSet())
            {
                currentSeed = forceSeed;
                Debug.Log($"Using forced seed {currentSeed}");
            }
            else
            {
                currentSeed = WorldSeed.CreateRandomSeed();
                Debug.Log($"Generating a new random seed {currentSeed}");
            }

            // Two independent streams: the island stream shapes terrain and sector seeds, the run
            // stream feeds per-run seeds; each sector consumes both in a fixed order.
            Random islandRandomNumberGenerator = new Random(currentSeed.IslandSeed);
            Random runRandomNumberGenerator = new Random(currentSeed.RunSeed);

            // All sectors hang under one root that copies this transform, which DestroySectors
            // later finds by name.
            UnityEngine.GameObject root = new UnityEngine.GameObject(sectorRootName);
            root.transform.parent = transform;
            root.transform.SetPositionAndRotation(transform.position, transform.rotation);

            // One entry per sector; the x-outer, z-inner loop makes each sectorId equal the index
            // GetSector computes.
            sectorList = new Sector[mapSizeX * mapSizeZ];

            // UInt16 ids limit the grid to 65,536 sectors.
            UInt16 sectorId = 0;
            for (int x = 0; x < mapSizeX; ++x)
            {
                for (int z = 0; z < mapSizeZ; ++z)
                {
                    var localPosition = new UnityEngine.Vector3
                    {
                        x = x * sectorSize * tileSize,
                        y = 0.0f,
                        z = z * sectorSize * tileSize
                    };

                    // Each sector starts inactive; UpdateLocus activates it once its generation
                    // completes.
                    UnityEngine.GameObject sector =
                        new UnityEngine.GameObject($"Sector {sectorId}:{x}-{z}");
                    sector.SetActive(false);
                    sector.transform.parent = root.transform;
                    sector.transform.SetLocalPositionAndRotation(localPosition, UnityEngine.Quaternion.identity);

                    // Each sector receives its own seed from the two streams, so a given world
                    // seed always yields the same sector seeds.
                    sectorList[sectorId] = sector.AddComponent<Sector>();
                    sectorList[sectorId].Setup(
                        this,
                        prefabPools,
                        sectorId,
                        new TypedCoordinates<SectorCoordinates>(x, z),
                        sectorSize,
                        WorldSeed.Create(islandRandomNumberGenerator, runRandomNumberGenerator)
                    );
                    sectorId++;
                }
            }

            // Drawn only after every sector seed, so changing the map dimensions changes the
            // number of draws and thus the height map.
            heightMapSeed = islandRandomNumberGenerator.Next();
            GenerateHeightMap(heightMapSeed, contrast);

            // Dispatch receives the next seed from both streams, drawn after the height map seed.
            contentDispatcher.DoDispatch(this, WorldSeed.Create(islandRandomNumberGenerator, runRandomNumberGenerator));
        }

        /// <summary>
        /// Looks up the root by name under this transform and destroys it when present; sectorList
        /// is cleared in every case.
        /// </summary>
        void DestroySectors()
        {
            UnityEngine.Transform sectorRoot = transform.Find(sectorRootName);
            if (sectorRoot != null)
            {
                GaoHelpers.DestroyGao(sectorRoot.gameObject, true);
            }

            sectorList = null;
        }

        /// <summary>
        /// Generates the height map and, from it, sector validity, flooding, shore distances, the
        /// default sector, biomes and landmarks.
        /// </summary>
        public void GenerateHeightMap(int seed, float contrast)
        {
            double startTime = Time.realtimeSinceStartupAsDouble;
            // The editor shape-only flag is honored only outside play mode.
            bool inEditorGeneration = !Application.IsPlaying(gameObject) && shapeOnly;
            // One random stream serves every retry, biomes and landmarks, so the whole result
            // depends only on the seed.
            Random randomNumberGenerator = new Random(seed);
            bool validHeightMap = false;
            int retryCount = 0;

            // Regenerates until at least one sector passes the flood fill test; later retries
            // continue the same stream.
            while (validHeightMap == false)
            {
                heightMap = HeightMap.Generator.GenerateHeightMap(
                    mapSizeX * sectorSize,
                    mapSizeZ * sectorSize,
                    maxEmptySpaceRatio,
                    mapShape,
                    tileSize,
                    randomNumberGenerator,
                    contrast,
                    minHeight,
                    maxHeight,
                    waterLevel,
                    lakeMaxSize,
                    inEditorGeneration
                    );
                // Without sectors there is nothing to validate, so the first generated map is
                // kept.
                if (sectorList == null || sectorList.Length == 0)
                {
                    Debug.LogError
                        ("You are trying to generate the height map before Sector generation. Result might not be accurate");
                    break;
                }
                // A sector is valid for battle when a flood fill from its first tile reaches all
                // of its tiles.
                foreach (Sector sector in sectorList)
                {
                    TypedCoordinates<TileCoordinates> sectorOriginTileCoordinate
                        = ConvertToTileCoordinates(sector.Coordinates, new TypedCoordinates<LocalTileCoordinates>(0, 0));
                    // The flood may only cross into cells of the same sector whose height differs
                    // by less than 2.0 from the current cell.
                    HeightMap.CellConnectedPredicate retryCondition =
                        (HeightMap.Cell currentCell, HeightMap.Cell destinationCell) =>
                        {
                            Sector destinationSector = GetSector(new TypedCoordinates<TileCoordinates>
                                {
                                    x = destinationCell.xCoordinate,
                                    z = destinationCell.zCoordinate
                                });
                            return sector == destinationSector
                                && Mathf.Abs(currentCell.height - destinationCell.height) < 2.0f;
                        };
                    // Starts at the sector's origin tile, local (0,0).
                    var floodArea = heightMap.FloodFill(sectorOriginTileCoordinate, retryCondition);
                    // With sectorSize 10 all 100 tiles must be reached; a single isolated tile
                    // fails the sector.
                    bool isValid = floodArea.Count == sectorSize * sectorSize;
                    sector.SetValidForBattle(isValid);
                    // One valid sector is enough to accept the map, though every sector still gets
                    // its own flag.
                    if (isValid)
                    {
                        validHeightMap = true;
                    }
                }

                // Counts attempts, so a map accepted on the first try leaves retryCount at 1.
                retryCount++;
            }

            // More than five attempts logs a warning; two to five logs an info message.
            if (retryCount > 5)
            {
                Debug.LogWarning($"The height map has been generated {retryCount} times");
            }
            else if (retryCount > 1)
            {
                Debug.Log($"The height map has been generated {retryCount} times");
            }

            // Classifies each sector as shore, fully flooded or plain land, and takes the first
            // plain land sector as default.
            bool defaultSectorCoordinatesSet = false;
            foreach (Sector sector in sectorList)
            {
                // Stays true only while every tile seen so far is flooded.
                bool insideSectorFlooded = true;
                bool sectorContainSea = false;
                bool sectorIsShore = false;
                // Scans tiles until the sector is known to be shore, then stops early.
                for (var offsetX = 0; offsetX < sectorSize; offsetX++)
                {
                    for (var offsetZ = 0; offsetZ < sectorSize; offsetZ++)
                    {
                        var x = sector.Coordinates.x * sectorSize + offsetX;
                        var z = sector.Coordinates.z * sectorSize + offsetZ;
                        if (!heightMap[x, z].IsFlooded)
                        {
                            insideSectorFlooded = false;
                        }
                        if (heightMap[x, z].isSea)
                        {
                            sectorContainSea = true;
                        }
                        // Shore means at least one sea tile plus at least one unflooded tile among
                        // the tiles scanned so far.
                        sectorIsShore = sectorContainSea && !insideSectorFlooded;
                        if (sectorIsShore)
                        {
                            break;
                        }
                    }

                    if (sectorIsShore)
                    {
                        break;
                    }
                }

                // Shore sectors get distance 0 and fully flooded sectors are marked flooded; a
                // sector with flooded tiles but no sea is neither.
                if (sectorIsShore)
                {
                    sector.SetDistanceFromShore(0);
                }
                else if (insideSectorFlooded)
                {
                    sector.SetFlooded(true);
                }
                else if (!defaultSectorCoordinatesSet)
                {
                    defaultSectorCoordinates = sector.Coordinates;
                    defaultSectorCoordinatesSet = true;
                }
            }
            // When every sector is shore or flooded, all are unflooded and the first sector in the
            // list becomes default.
            if (!defaultSectorCoordinatesSet)
            {
                foreach (Sector sector in sectorList)
                {
                    sector.SetFlooded(false);
                    if (!defaultSectorCoordinatesSet)
                    {
                        defaultSectorCoordinates = sector.Coordinates;
                        defaultSectorCoordinatesSet = true;
                    }
                }
            }

            // Runs after all flooded flags are final, since it searches for unflooded sectors.
            foreach (Sector sector in sectorList)
            {
                sector.RegisterToClosestUnfloodedSector();
            }

            // Applied before the maximum is taken, so it can lower maxDistanceFromShore.
            if (countDefaultSectorAsShore)
            {
                var defaultSector = GetSector(defaultSectorCoordinates);
                if (defaultSector)
                {
                    defaultSector.SetDistanceFromShore(0);
                }
            }

            // Reset before taking the maximum, so a regeneration does not keep an older, larger
            // value.
            maxDistanceFromShore = 0;
            foreach (var sector in sectorList)
            {
                maxDistanceFromShore = Mathf.Max(maxDistanceFromShore, sector.GetDistanceFromShore());
            }

            // Biomes come before landmarks and both draw from the same stream, so their order
            // fixes the outcome.
            GenerateBiomes(randomNumberGenerator);
            PlaceLandmarks(randomNumberGenerator);

            Debug.Log($"The Heightmap has been generate in {(Time.realtimeSinceStartupAsDouble - startTime):0.00}s");
        }

        /// <summary>
        /// Assigns the base biome to every cell, replaces biomes on valley and summit areas, then
        /// computes per-biome usage ratios.
        /// </summary>
        void GenerateBiomes(System.Random randomGenerator)
        {
            // Picks a biome for one area by trying the configured biomes in random order.
            Biome ChooseBiomeForArea(System.Random randomGenerator, HeightMap.Area area)
            {
                bool isSummit = false, isValley = false;
                // The flags come from the first cell that is a valley or a summit; if none is,
                // both stay false.
                foreach(var cell in area)
                {
                    isSummit = cell.IsSummit;
                    isValley = cell.IsValley;
                    if (isValley || isSummit)
                    {
                        break;
                    }
                }
                foreach (var biomeInfo in Helpers.Random.RandomItems(randomGenerator, biomes))
                {
                    // A biome qualifies when either its valley flag or its summit flag equals the
                    // area's.
                    if (biomeInfo.valley == isValley || biomeInfo.summit == isSummit)
                    {
                        // The area's whole height range must lie within the biome's range, so an
                        // area from 1 to 5 fails a biome from 2 to 10.
                        if (area.MinHeight >= biomeInfo.MinHeight
                            && area.MinHeight <= biomeInfo.MaxHeight
                            && area.MaxHeight >= biomeInfo.MinHeight
                            && area.MaxHeight <= biomeInfo.MaxHeight)
                        {
                            return biomeInfo.biome;
                        }
                    }
                }
                // No matching biome leaves the area with its base biome.
                return null;
            }

            // Every cell also gets a reference to the sector that contains it.
            for (int x = 0; x < heightMap.SizeX; ++x)
            {
                for (int y = 0; y < heightMap.SizeZ; ++y)
                {
                    heightMap[x, y].sector = GetSector(new TypedCoordinates<TileCoordinates>(x, y));
                    // Cells at or below waterLevel use the shore biome when one is set, otherwise
                    // the default biome.
                    if (heightMap[x, y].height <= waterLevel && shoreBiome != null)
                    {
                        heightMap[x, y].biome = shoreBiome;
                    }
                    else
                    {
                        heightMap[x, y].biome = defaultBiome;
                    }
                }
            }

            // Valleys are processed first and summits second, so a cell in both ends up with the
            // summit's biome.
            foreach (var area in heightMap.Valleys())
            {
                Biome chosenBiome = ChooseBiomeForArea(randomGenerator, area);
                if (chosenBiome)
                {
                    foreach (var cell in area)
                    {
                        cell.biome = chosenBiome;
                    }
                }
            }

            foreach (var area in heightMap.Summits())
            {
                Biome chosenBiome = ChooseBiomeForArea(randomGenerator, area);
                if (chosenBiome)
                {
                    foreach (var cell in area)
                    {
                        cell.biome = chosenBiome;
                    }
                }
            }

            // Ratios count only sectors that are valid for battle and not flooded.
            Dictionary<Biome, int> biomeCount = new Dictionary<Biome, int>();

            int waterBiomeCount = 0;
            int totalBiomeCount = 0;

            foreach (var sector in sectorList)
            {
                if (!sector.ValidForBattle || sector.Flooded)
                    continue;

                // Every tile of a qualifying sector counts toward the total; flooded tiles count
                // as water and skip the biome tally.
                for (var x = 0; x < sectorSize; ++x)
                {
                    for (var z = 0; z < sectorSize; ++z)
                    {
                        ++totalBiomeCount;
                        var cell = GetHeightMapCell(sector.Coordinates, x, z);
                        if (cell.IsFlooded)
                        {
                            ++waterBiomeCount;
                            continue;
                        }
                        var biome = cell.biome;
                        if (!biomeCount.ContainsKey(biome))
                        {
                            biomeCount[biome] = 0;
                        }
                        biomeCount[biome]++;
                    }
                }
            }
            // Two sectors of 100 tiles with 30 flooded give a water ratio of 0.15, and a biome
            // covering 85 tiles gets 0.425.
            foreach (var item in biomeCount)
            {
                biomeUsageRatio[item.Key] = (float)item.Value / totalBiomeCount;
            }
            waterBiomeUsageRatio = (float)waterBiomeCount / totalBiomeCount;
        }

        /// <summary>
        /// Places at most one landmark per sector, chosen by spawn chances and how many of each
        /// type exist so far.
        /// </summary>
        void PlaceLandmarks(System.Random randomGenerator)
        {
            // This log line draws a value from the stream, so it shifts every later random result
            // in placement.
            Debug.Log($"Placing landmarks - Starting seed {randomGenerator.Next()}");
            if (landmarks != null)
            {
                // Collects the distinct landmark types found on the prefab list; prefabs without a
                // Landmark component are logged as errors and skipped.
                List<LandmarkType> landmarkTypes = new List<LandmarkType>();
                foreach (var landmarkPrefab in landmarks.Prefabs())
                {
                    if (landmarkPrefab.TryGetComponent<Landmark>(out Landmark landmarkComponent))
                    {
                        foreach (var type in landmarkComponent.LandmarkTypes)
                        {
                            if (!landmarkTypes.Contains(type))
                            {
                                landmarkTypes.Add(type);
                            }
                        }
                        continue;
                    }
                    Debug.LogError($"{landmarkPrefab} doesn't have a Landmark component");
                }

                // Auto-spawned types marked noLandmarkOnFirstSector get the default sector
                // recorded as distance 0 from that type.
                Sector defaultSector = GetSector(defaultSectorCoordinates);
                foreach (var type in landmarkTypes)
                {
                    if (type.noLandmarkOnFirstSector && type.spawnPolicy == LandmarkType.SpawnPolicy.Auto)
                    {
                        defaultSector.SetDistanceFromLandmark(type, 0);
                    }
                }

                // Per-sector spawn chances for each type, cleared and refilled for every sector.
                Dictionary<LandmarkType, LandmarkChancesOfSpawn> landmarkTypeChances = new Dictionary<LandmarkType, LandmarkChancesOfSpawn>();

                // Landmark components taken from the prefabs, shuffled first so their order is
                // random before any sorting.
                List<Landmark> landmarksList = new List<Landmark>();
                foreach (var landmarkPrefab in landmarks.Prefabs())
                {
                    if (landmarkPrefab.TryGetComponent<Landmark>(out Landmark landmarkComponent))
                    {
                        landmarksList.Add(landmarkComponent);
                    }
                }
                Helpers.Random.Shuffle(landmarksList, randomGenerator);

                int placedLandmarkCount = 0;
                foreach (var sector in sectorList)
                {
                    // Chances depend on the sector and on how many landmarks of each type have
                    // already been placed.
                    landmarkTypeChances.Clear();
                    foreach (var landmarkType in landmarkTypes)
                    {
                        landmarkTypeChances[landmarkType] = landmarkType.ComputeChancesOfSpawn(
                            randomGenerator,
                            sector,
                            placedLandmarkTypes.ContainsKey(landmarkType) ? placedLandmarkTypes[landmarkType].Count : 0);
                    }

                    // In place sorting 
                    landmarksList.Sort((a, b) =>
                    {
                        // Order: landmarks not blocked from spawning first, then those below their
                        // minimum count, then by descending chance; List.Sort is unstable, so the
                        // shuffle can decide ties.
                        LandmarkChancesOfSpawn chancesA = a.ComputeChancesOfSpawn(landmarkTypeChances);
                        LandmarkChancesOfSpawn chancesB = b.ComputeChancesOfSpawn(landmarkTypeChances);
                        if (chancesA.blockSpawn != chancesB.blockSpawn)
                        {
                            if (chancesA.blockSpawn == false)
                                return -1;  // a before b
                            else
                                return 1;   // b before a
                        }
                        if (chancesA.hasReachMinimumCount != chancesB.hasReachMinimumCount)
                        {
                            if (chancesA.hasReachMinimumCount == false)
                                return -1;  // a before b
                            else
                                return 1;   // b before a
                        }
                        return -chancesA.chancesOfLandmark.CompareTo(chancesB.chancesOfLandmark); // Order descending
                    });

                    bool hasPlacedLandmark = false;
                    foreach (var landmark in landmarksList)
                    {
                        // The first landmark that manages to place wins the sector; a null cell
                        // means it did not fit.
                        HeightMap.Cell placedLandmarkCell = landmark.TryPlaceLandmark(randomGenerator, this, sector, landmarkTypeChances);
                        if (placedLandmarkCell != null)
                        {
                            // A landmark with several types is recorded under each of them at the
                            // same tile.
                            foreach (var type in landmark.LandmarkTypes)
                            {
                                placedLandmarkTypes.TryAdd(type, new List<TypedCoordinates<TileCoordinates>>());
                                placedLandmarkTypes[type].Add(ConvertToTileCoordinates(placedLandmarkCell));
                            }
                            // POI landmarks register each content dispatch target at the tile its
                            // object occupies, so GetDispatchedData can resolve it later.
                            if (landmark.TryGetComponent<POI>(out POI poi))
                            {
                                foreach (var contentDispatchTarget in landmark.ContentDispatchTargets)
                                {
                                    PoiContentReference poiContentReference = BuildPoiContentReference(placedLandmarkCell, contentDispatchTarget);
                                    contentDispatcher.RegisterDispatchTarget(poiContentReference.Coordinates, contentDispatchTarget);
                                }
                            }
                            hasPlacedLandmark = true;
                            break;
                        }
                    }
                    // Reshuffles after each placement so the next sector's ties are broken in a
                    // new order.
                    if (hasPlacedLandmark)
                    {
                        placedLandmarkCount++;
                        Helpers.Random.Shuffle(landmarksList, randomGenerator);
                    }
                }
                Debug.Log($"{placedLandmarkCount} landmarks have been placed for {sectorList.Length} sectors");
            }
        }
        #endregion
    }
}
