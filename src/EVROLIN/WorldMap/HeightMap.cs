/*
 * Builds and queries a grid of terrain cells. Generator.GenerateHeightMap samples Perlin noise,
 * optionally multiplies it by a circle-based island mask, and snaps each value to a height step.
 * It then marks the sea, groups equal-height regions into layers, and derives valleys, summits and
 * lakes from those layers. The steps run in a fixed order because each one reads fields the
 * previous one wrote: isSea before layers, heightLayersIndex before classification, and
 * valleyIndex/summitIndex before expansion and lake filling. HeightMap exposes the cells through
 * an indexer, enumeration, sector and radius queries, and a four-neighbour FloodFill that every
 * generation step reuses, while IslandNameGenerator separately builds a seeded name from syllable,
 * prefix and suffix tables.
 */
using UnityEngine;

using System;

using System.Collections.Generic;

using Random = System.Random;
using EVROLIN.WorldMap;
using System.Linq;

namespace EVROLIN.WorldMap {


    /// <summary>
    /// Holds the cell grid plus the derived layer, valley and summit lists. Only the nested
    /// Generator can construct one and fill its private fields, since the constructor is private.
    /// </summary>
    public class HeightMap {



        /// <summary>
        /// Indexed [x, z]. Entries start null and are created on first read through the indexer, so
        /// code that reads the array directly (TryGetCell, GetEnumerator) sees null for slots never
        /// touched.
        /// </summary>
        private readonly Cell[,] heightMap;

        /// <summary>
        /// Each inner list is one four-connected region of equal height, and a cell's
        /// heightLayersIndex points here. Lake creation may later clear an inner list in place.
        /// </summary>
        private readonly List<List<Cell>> heightLayers = new List<List<Cell>>();
        /// <summary>
        /// Indexed by Cell.valleyIndex and Cell.summitIndex. Entries are replaced or cleared but
        /// never removed, so stored indices stay valid, and Valleys() and Summits() filter out the
        /// emptied ones.
        /// </summary>
        private readonly List<Area> valleys = new List<Area>();
        private readonly List<Area> summits = new List<Area>();
        /// <summary>
        /// Lowest and highest generated heights; they are not updated when lake generation later
        /// raises pond cells.
        /// </summary>
        private float minHeight;
        private float maxHeight;

        private HeightMap(int xSize, int zSize) {
            heightMap = new Cell[xSize, zSize];
        }

        public List<List<Cell>> HeightLayers => heightLayers;

        /// <summary>
        /// Skips areas that were cleared or merged into another area, so it can yield fewer areas
        /// than the indices stored in cells suggest.
        /// </summary>
        public IEnumerable<Area> Valleys() {
            foreach (var valley in valleys) {
                if (valley.Count > 0) {
                    yield return valley;
                }
            }
        }

        public IEnumerable<Area> Summits() {
            foreach (var summit in summits) {
                if (summit.Count > 0) {
                    yield return summit;
                }
            }
        }

        /// <summary>
        /// Scans every cell; a cell counts only when it has both a landmark record and an assigned
        /// prefab.
        /// </summary>
        public IEnumerable<Cell> Landmarks() {
            foreach (var cell in this) {
                if (cell.landmark != null &&
                    cell.landmark.prefab != null) {
                    yield return cell;
                }
            }
        }

        /// <summary>
        /// Same scan, additionally requiring the prefab to carry a Landmark component whose
        /// LandmarkTypes includes the requested type.
        /// </summary>
        public IEnumerable<Cell> Landmarks(LandmarkType landmarkType) {

            foreach (var cell in this) {
                if (cell.landmark != null &&
                    cell.landmark.prefab != null &&
                    cell.landmark.prefab.TryGetComponent<Landmark>(out var landmark) &&
                    landmark.LandmarkTypes.Contains(landmarkType)) {
                    yield return cell;
                }
            }
        }

        /// <summary>
        /// Walks the SectorSize by SectorSize block starting at the sector's coordinates, e.g. a
        /// sector at (8, 16) of size 8 covers x 8..15 and z 16..23. There is no bounds check, so
        /// the block must lie inside the map or the indexer throws.
        /// </summary>
        public IEnumerable<Cell> CellsInSector(Sector sector) {
            for (int x = sector.Coordinates.x; x < sector.Coordinates.x + sector.SectorSize; x++) {
                for (int z = sector.Coordinates.z; z < sector.Coordinates.z + sector.SectorSize; z++) {
                    yield return this[x, z];
                }
            }
        }

        /// <summary>
        /// Yields the square of side 2*radius+1 centred on the coordinates, clipped to the map:
        /// radius 1 at (0, 0) gives only the four cells with x and z in 0..1.
        /// </summary>
        public IEnumerable<Cell> CellsAroundCoordinates(TypedCoordinates<TileCoordinates> coordinates, int radius) {
            for (int x = coordinates.x - radius; x <= coordinates.x + radius; x++) {
                for (int z = coordinates.z - radius; z <= coordinates.z + radius; z++) {
                    if (IsInside(x, z)) {
                        yield return this[x, z];
                    }
                }
            }
        }

        public int SizeX => heightMap.GetLength(0);

        public int SizeZ => heightMap.GetLength(1);

        public float MinHeight => minHeight;

        public float MaxHeight => maxHeight;

        public bool IsInside(int x, int z) {
            if (x < 0 || x >= heightMap.GetLength(0)) {
                return false;
            }

            if (z < 0 || z >= heightMap.GetLength(1)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reading an empty slot creates and stores a blank Cell, so reads never return null; that
        /// cell's coordinates stay 0 until the generator sets them. Indices outside the grid throw.
        /// </summary>
        public Cell this[int x, int z] {
            set => heightMap[x, z] = value;
            get {
                if (heightMap[x, z] == null) {
                    heightMap[x, z] = new Cell();
                }

                return heightMap[x, z];
            }
        }

        /// <summary>
        /// Unlike the indexer, returns null for out-of-range coordinates and does not create
        /// missing cells.
        /// </summary>
        private Cell TryGetCell(int x, int z) {
            if (x < 0 || z < 0) {
                return null;
            }

            if (x >= SizeX || z >= SizeZ) {
                return null;
            }

            return heightMap[x, z];
        }

        public Cell TryGetCell(TypedCoordinates<TileCoordinates> coordinates) {
            return TryGetCell(coordinates.x, coordinates.z);
        }

        /// <summary>
        /// Lets foreach run over the map in x-major order (all z for x = 0, then x = 1, and so on).
        /// It yields raw entries, so untouched slots come out as null.
        /// </summary>
        public IEnumerator<Cell> GetEnumerator() {
            for (int x = 0; x < SizeX; x++) {
                for (int z = 0; z < SizeZ; z++) {
                    yield return heightMap[x, z];
                }
            }
        }

        /// <summary>
        /// Decides whether the fill may step from the current cell into a given neighbour.
        /// </summary>
        public delegate bool CellConnectedPredicate(Cell currentCell, Cell destinationCell);

        public List<Cell> FloodFill(Cell start, CellConnectedPredicate cellConnectedPredicate, Predicate<Cell> cancelFloodFillPredicate = null) {
            return FloodFill(new TypedCoordinates<TileCoordinates>(start.xCoordinate, start.zCoordinate), cellConnectedPredicate, cancelFloodFillPredicate);
        }

        /// <summary>
        /// Grows a region from the start over four-connected neighbours accepted by the predicate
        /// and returns every visited cell, in no particular order. Returns null when the start is
        /// outside the map or its slot is empty, or as soon as the cancel predicate matches a cell
        /// taken from the open list, so callers treat null as a rejected region.
        /// </summary>
        public List<Cell> FloodFill(TypedCoordinates<TileCoordinates> startCoordinates, CellConnectedPredicate cellConnectedPredicate, Predicate<Cell> cancelFloodFillPredicate = null) {

            // openList holds cells waiting to be visited and closedList those already visited;
            // using sets keeps a cell from being queued twice.
            HashSet<Cell> openList = new HashSet<Cell>();
            HashSet<Cell> closedList = new HashSet<Cell>();
            // Visited neighbours are ignored, and the predicate is consulted only for existing,
            // in-map cells.
            bool TryAddNeighboorToOpenList(Cell currentCell, Cell neighboor) {
                if (neighboor != null) {
                    if (closedList.Contains(neighboor) == false) {
                        if (cellConnectedPredicate(currentCell, neighboor)) {
                            openList.Add(neighboor);
                        }
                    }
                }

                return false;
            }

            Cell start = TryGetCell(startCoordinates);
            if (start != null) {
                openList.Add(start);
                while (openList.Count > 0) {
                    // Takes whichever cell the set enumerates first, so visiting order is neither
                    // breadth- nor depth-first; only the final set matters to callers.
                    Cell currentCell = openList.First();
                    // The cancel check runs on each cell before it is expanded, including the
                    // start cell itself.
                    if (cancelFloodFillPredicate != null) {
                        if (cancelFloodFillPredicate(currentCell)) {
                            return null;
                        }
                    }

                    // Closing the cell before examining neighbours stops them from re-queuing it.
                    openList.Remove(currentCell);
                    closedList.Add(currentCell);
                    // Add neighboor to open list
                    if (TryAddNeighboorToOpenList(currentCell, TryGetCell(currentCell.xCoordinate + 1, currentCell.zCoordinate))) {
                        return null;
                    }

                    if (TryAddNeighboorToOpenList(currentCell, TryGetCell(currentCell.xCoordinate - 1, currentCell.zCoordinate))) {
                        return null;
                    }

                    if (TryAddNeighboorToOpenList(currentCell, TryGetCell(currentCell.xCoordinate, currentCell.zCoordinate + 1))) {
                        return null;
                    }

                    if (TryAddNeighboorToOpenList(currentCell, TryGetCell(currentCell.xCoordinate, currentCell.zCoordinate - 1))) {
                        return null;
                    }
                }

                return closedList.ToList();
            }

            return null;
        }

        /// <summary>
        /// One grid tile. Its index fields stay -1 until the generator assigns a layer, valley or
        /// summit.
        /// </summary>
        public class Cell {

            public float height;
            /// <summary>
            /// Index into HeightLayers; it stays -1 for sea cells that no layer fill reached.
            /// </summary>
            public int heightLayersIndex = -1;
            /// <summary>
            /// A cell counts as flooded when this value is strictly above its height. Generation
            /// sets the same value on every cell, and lake filling sets it again for lake cells.
            /// </summary>
            public float waterLevel;
            public Biome biome;
            public Landmark landmark = null;

            public Sector sector;
            public int xCoordinate;
            public int zCoordinate;
            /// <summary>
            /// Indices into the map's summits and valleys lists; -1 means the cell belongs to
            /// neither.
            /// </summary>
            public int summitIndex = -1;
            public int valleyIndex = -1;

            /// <summary>
            /// True when no landmark occupies the cell and it is not under water.
            /// </summary>
            public bool IsTotallyEmpty => !takenByLandmark && !IsFlooded;
            public bool IsSummit => summitIndex >= 0;

            public bool IsValley => valleyIndex >= 0;
            public bool IsFlooded => waterLevel > height;
            /// <summary>
            /// Set only for flooded cells connected to the map border, which separates open sea
            /// from inland water.
            /// </summary>
            public bool isSea;
            public bool takenByLandmark = false;

            public class Landmark {
                public POI prefab;
                public POI.POIRotation rotation;
            }

            /// <summary>
            /// Yields in-map neighbours in the order +x, -x, +z, -z; edge cells yield three and
            /// corner cells two.
            /// </summary>
            public IEnumerable<Cell> Neighboors(HeightMap heightMap) {
                var right = heightMap.TryGetCell(xCoordinate + 1, zCoordinate);
                if (right != null) {
                    yield return right;
                }

                right = heightMap.TryGetCell(xCoordinate - 1, zCoordinate);
                if (right != null) {
                    yield return right;
                }

                right = heightMap.TryGetCell(xCoordinate, zCoordinate + 1);
                if (right != null) {
                    yield return right;
                }

                right = heightMap.TryGetCell(xCoordinate, zCoordinate - 1);
                if (right != null) {
                    yield return right;
                }
            }
        }

        /// <summary>
        /// Wraps a list of cells together with the height band it spans. The list is stored by
        /// reference, so clearing the source list also empties the area.
        /// </summary>
        public class Area {

            private float minHeight;
            private float maxHeight;
            private List<Cell> area;

            public Area(List<Cell> area, float minHeight, float maxHeight) {
                this.area = area;
                this.minHeight = minHeight;
                this.maxHeight = maxHeight;
            }

            /// <summary>
            /// A cleared area reports 0, whereas the indexer and enumerator would throw on it, so
            /// check Count first.
            /// </summary>
            public int Count => area == null ? 0 : area.Count;

            public Cell this[int i] => area[i];

            /// <summary>
            /// Drops the cell list without touching the cells' summitIndex or valleyIndex; callers
            /// reset those themselves where needed.
            /// </summary>
            public void Clear() {
                area = null;
            }

            /// <summary>
            /// Lets foreach iterate the cells directly.
            /// </summary>
            public IEnumerator<Cell> GetEnumerator() {
                return area.GetEnumerator();
            }

            public List<Cell> Cells => area;
            public float MaxHeight => maxHeight;

            public float MinHeight => minHeight;
        }

        public enum MapShape {
            Default,
            Island,
            Random
        }

        /// <summary>
        /// Static pipeline that builds a HeightMap. Being nested, it can call the private
        /// constructor and write the private fields.
        /// </summary>
        public class Generator {

            /// <summary>
            /// Multiplies the clamped noise by the clamped mask, so the mask scales terrain down
            /// towards 0 at island edges: noise 0.6 with mask 0.5 gives 0.3.
            /// </summary>
            private static float BlendPerlinAndShape(float perlinValue, float shapeValue) {
                return Mathf.Clamp(Mathf.Clamp(perlinValue, 0, 1) * Mathf.Clamp(shapeValue, 0, 1), 0, 1);
            }


            /// <summary>
            /// Maps a 0..1 ratio onto the height range, rounds it, then snaps it down to a multiple
            /// of gridStep. For min 0, max 20, ratio 0.37 and step 2, the value 7.4 rounds to 7,
            /// and 7 - 7 % 2 gives 6. Negative heights snap towards zero (-3 becomes -2) because %
            /// keeps the sign of the dividend.
            /// </summary>
            private static float ConvertRatioToHeight(float ratio, float minHeight, float maxHeight, int gridStep) {
                ratio = Mathf.Clamp(ratio, 0, 1);
                var absoluteHeight = Mathf.RoundToInt((maxHeight - minHeight) * ratio + minHeight);
                return absoluteHeight - (absoluteHeight % gridStep);
            }

            /// <summary>
            /// For a given Random state the result is reproducible, since every random draw comes
            /// from randomGenerator.
            /// </summary>
            public static HeightMap GenerateHeightMap(
                int sizeX, 
                int sizeZ,
                float maxEmptySpaceRatio, 
                MapShape mapShape, 
                float tileSize, 
                Random randomGenerator,
                float contrast, 
                float minHeight, 
                float maxHeight, 
                float waterLevel, 
                float lakeMaxSize,
                bool shapeOnly= false) {
                // Half the tile size, truncated, so tileSize 5 gives 2. A tileSize below 2 gives
                // 0, and the modulo in ConvertRatioToHeight then throws DivideByZeroException.
                int gridStep = (int)(tileSize / 2);
                // Random offsets shift where the Perlin field is sampled, so different seeds give
                // different terrain from the same noise function.
                Vector2Int randomOffset = new Vector2Int {
                    x = randomGenerator.Next(0,9999999),
                    y = randomGenerator.Next(0,9999999),
                };
                var heightMap = new HeightMap(sizeX, sizeZ);
                // Starting each bound at the opposite extreme lets the first cell set both.
                heightMap.minHeight = float.MaxValue;
                heightMap.maxHeight = float.MinValue;

                float[,] shape = null;
                // The Random shape picks the island mask when Helpers.Random.RandomRange returns
                // 0. Without a mask every cell uses 1, which leaves the noise unchanged.
                if (mapShape == MapShape.Island || (mapShape == MapShape.Random && Helpers.Random.RandomRange(randomGenerator,0, 2) == 0)) {
                    shape = CreateIslandShape(sizeX, sizeZ, maxEmptySpaceRatio, randomGenerator);
                }

                for (int x = 0; x < heightMap.SizeX; ++x) {
                    for (int z = 0; z < heightMap.SizeZ; ++z) {
                        // Dividing by 100 and multiplying by contrast sets the sampling frequency:
                        // higher contrast moves through the noise faster, giving more height
                        // change between neighbouring cells.
                        float perlinValue = Mathf.PerlinNoise((x + randomOffset.x) / 100f * contrast, (z + randomOffset.y) / 100f * contrast);
                        float shapeValue = shape != null ? shape[x, z] : 1.0f;
                        // With shapeOnly the noise is ignored and the island mask alone sets the
                        // height.
                        var height = ConvertRatioToHeight(shapeOnly ? shapeValue : BlendPerlinAndShape(perlinValue, shapeValue), minHeight, maxHeight, gridStep);
                        // Reading through the indexer creates each cell here, so after this loop
                        // no grid slot is null.
                        heightMap[x, z].height = height;
                        heightMap[x, z].xCoordinate = x;
                        heightMap[x, z].zCoordinate = z;
                        if (height > heightMap.maxHeight) {
                            heightMap.maxHeight = height;
                        }

                        if (height < heightMap.minHeight) {
                            heightMap.minHeight = height;
                        }

                        heightMap[x, z].waterLevel = waterLevel;
                    }
                }

                // Order matters: layers skip sea cells, and valley and summit detection reads both
                // layer indices and flooding.
                MarkSeaCell(heightMap);
                ComputeHeightLayers(heightMap);
                ComputeValleysAndSummits(heightMap, lakeMaxSize);

                return heightMap;
            }

            /// <summary>
            /// Classifies each height layer from the neighbours of its dry cells. A layer whose
            /// cells only see lower neighbours is a summit candidate, one whose cells only see
            /// higher neighbours is a valley candidate, and a layer showing both, on one cell or
            /// across cells, is discarded. A plateau at 4 ringed by cells at 2 becomes a summit,
            /// while a cell at 3 between a 2 and a 4 discards its layer.
            /// </summary>
            private static void ComputeValleysAndSummits(HeightMap heightMap, float lakeMaxSize) {
                HashSet<int> potentialValleys = new HashSet<int>();
                HashSet<int> potentialSummits = new HashSet<int>();
                HashSet<int> wastedHeightLayers = new HashSet<int>();
                foreach (var cell in heightMap) {
                    if (cell.IsFlooded) { // don't take into acount underwater cells
                        continue;
                    }
                    if (wastedHeightLayers.Contains(cell.heightLayersIndex)) { // This is to ensure that we don't use the same height layer twice
                        continue;
                    }
                    var higherNeighboor = false;
                    var lowerNeighboor = false;
                    // Inland flooded neighbours are ignored, but sea neighbours count, so height
                    // differences along the coast still apply.
                    foreach (var neighboor in cell.Neighboors(heightMap)) {
                        if (neighboor.IsFlooded && neighboor.isSea==false) {
                            continue;
                        }

                        if (neighboor.height > cell.height) {
                            higherNeighboor = true;
                        }
                        else if (neighboor.height < cell.height) {
                            lowerNeighboor = true;
                        }
                    }


                    // A cell with both higher and lower neighbours sits on a slope.
                    if (higherNeighboor && lowerNeighboor) {
                        // to remove height layers that can't be a valley or summit
                        if (potentialSummits.Contains(cell.heightLayersIndex)) {
                            potentialSummits.Remove(cell.heightLayersIndex);
                        }

                        if (potentialValleys.Contains(cell.heightLayersIndex)) {
                            potentialValleys.Remove(cell.heightLayersIndex);
                        }

                        wastedHeightLayers.Add(cell.heightLayersIndex);
                    }
                    else if (lowerNeighboor) {
                        // Only lower neighbours: the layer is discarded if an earlier cell marked
                        // it as a valley or if it lies at or below 0; otherwise it becomes a
                        // summit candidate.
                        if (potentialValleys.Contains(cell.heightLayersIndex)) {
                            potentialValleys.Remove(cell.heightLayersIndex);
                            wastedHeightLayers.Add(cell.heightLayersIndex);
                        }
                        else if (cell.height <= 0) {
                            wastedHeightLayers.Add(cell.heightLayersIndex);
                        }
                        else {
                            potentialSummits.Add(cell.heightLayersIndex);
                        }
                    }
                    else if (higherNeighboor) {
                        if (potentialSummits.Contains(cell.heightLayersIndex)) {
                            potentialSummits.Remove(cell.heightLayersIndex);
                            wastedHeightLayers.Add(cell.heightLayersIndex);
                        }
                        else {
                            potentialValleys.Add(cell.heightLayersIndex);
                        }
                    }
                }


                // Each surviving layer becomes an Area spanning exactly its own height. Cells
                // store the area's position in the list, which follows HashSet order and need not
                // match the layer index.
                foreach (var valleyIndex in potentialValleys) {
                    // The Area wraps the layer list itself, not a copy.
                    var height = heightMap.HeightLayers[valleyIndex][0].height;
                    heightMap.valleys.Add(new Area(heightMap.HeightLayers[valleyIndex], height, height));
                    foreach (var cell in heightMap.HeightLayers[valleyIndex]) {
                        cell.valleyIndex = heightMap.valleys.Count - 1;
                    }
                }


                foreach (var summitIndex in potentialSummits) {
                    var height = heightMap.HeightLayers[summitIndex][0].height;
                    heightMap.summits.Add(new Area(heightMap.HeightLayers[summitIndex], height, height));
                    foreach (var cell in heightMap.HeightLayers[summitIndex]) {
                        cell.summitIndex = heightMap.summits.Count - 1;
                    }
                }

                // Valleys expand before summits, so the valley cancel test sees only the
                // unexpanded summit layers, and summit fills are then rejected if they reach the
                // expanded valleys.
                ExpandValleysAndCreateLake(heightMap, lakeMaxSize);
                ExpandSummit(heightMap, 100);
            }

            /// <summary>
            /// Grows each summit downhill one height unit at a time. A fill from the summit's first
            /// cell may enter existing summit cells and cells no higher than the origin and at most
            /// expansionHeight below it. The fill is rejected if it reaches a valley or sea cell,
            /// or a cell with a higher non-summit neighbour. The last accepted region is kept, and
            /// summits smaller than minSummitSize are then dissolved.
            /// </summary>
            private static void ExpandSummit(HeightMap heightMap, float minSummitSize) {
                for (int summitIndex = 0; summitIndex < heightMap.summits.Count; summitIndex++) {
                    var summit = heightMap.summits[summitIndex];

                    if (summit.Count == 0) {
                        continue;
                    }

                    var summitOrigin = summit[0];
                    float expansionHeight = 1f;
                    var summitCells = heightMap.FloodFill(summitOrigin, (HeightMap.Cell currentCell, HeightMap.Cell candidate) => {
                        if (candidate.IsSummit) {
                            return true;
                        }

                        if (candidate.height > summitOrigin.height) {
                            return false;
                        }

                        if (summitOrigin.height - candidate.height > expansionHeight) {
                            return false;
                        }

                        return true;
                    }, (HeightMap.Cell candidate) => {
                        if (candidate == null) {
                            return false;
                        }

                        if (candidate.IsValley || candidate.isSea) {
                            return true;
                        }

                        foreach (var neighboor in candidate.Neighboors(heightMap)) {
                            if (neighboor.summitIndex == -1 && neighboor.height > candidate.height) {
                                return true;
                            }
                        }

                        return false;
                    });
                    // Expansion stops at the first rejected fill or once the band exceeds 5, so at
                    // most bands 1 through 5 are stored.
                    while (summitCells != null) {
                        if (expansionHeight > 5) {
                            break;
                        }

                        // Stores the accepted region with a band running from origin height minus
                        // expansionHeight up to the origin.
                        heightMap.summits[summitIndex] = new Area(summitCells, summitOrigin.height - expansionHeight, summitOrigin.height);
                        foreach (var cell in summitCells) {
                            // Taking a cell from another summit clears that summit, merging it
                            // into this one; its cells outside this fill keep their old index.
                            if (cell.summitIndex != summitIndex) {
                                if (cell.valleyIndex != -1) {
                                    Debug.LogError("Trying to expand into a valley");
                                    continue;
                                }
                                if (cell.summitIndex != -1) {
                                    heightMap.summits[cell.summitIndex].Clear();
                                }

                                cell.summitIndex = summitIndex;
                            }
                        }

                        expansionHeight += 1;
                        // Retries with a band one unit wider; the lambdas capture expansionHeight,
                        // so they see the new value.
                        summitCells = heightMap.FloodFill(summitOrigin, (HeightMap.Cell currentCell, HeightMap.Cell candidate) => {
                            if (candidate.IsSummit) {
                                return true;
                            }

                            if (candidate.height > summitOrigin.height) {
                                return false;
                            }

                            if (summitOrigin.height - candidate.height > expansionHeight) {
                                return false;
                            }

                            return true;
                        }, (HeightMap.Cell candidate) => {
                            if (candidate == null) {
                                return false;
                            }

                            if (candidate.IsValley || candidate.isSea) {
                                return true;
                            }

                            foreach (var neighboor in candidate.Neighboors(heightMap)) {
                                if (neighboor.summitIndex == -1 && neighboor.height > candidate.height) {
                                    return true;
                                }
                            }

                            return false;
                        });
                    }
                }


                // Summits() skips cleared areas, so merged summits are not visited here.
                foreach (var summit in heightMap.Summits()) {
                    // Cells are released first because Clear leaves their summitIndex pointing at
                    // the emptied area.
                    if (summit.Count < minSummitSize) {
                        foreach (var cell in summit) {
                            cell.summitIndex = -1;
                        }

                        summit.Clear();
                    }
                }
            }

            /// <summary>
            /// Expands valleys uphill the same way summits expand but without a band limit, then
            /// turns small original valleys into ponds or lakes.
            /// </summary>
            private static void ExpandValleysAndCreateLake(HeightMap heightMap, float lakeMaxSize) {
                // Candidates are taken before expansion and copied, because expansion replaces the
                // Area and lake filling may clear the layer list the original Area wraps.
                List<List<Cell>> lakeCandidate = new();
                foreach (var valley in heightMap.valleys) {
                    if (valley.Count <= lakeMaxSize) {
                        lakeCandidate.Add(new List<Cell>(valley.Cells));
                    }
                }

                // Lake fills are rejected once they reach the sea.
                bool ShouldCancel(Cell candidate) {
                    return candidate.isSea;
                }

                // Rejects a valley fill that reaches a summit, or a cell with a lower dry
                // neighbour outside every valley, where the basin would spill over.
                bool ShouldCancelValleyExpansion(Cell candidate) {
                    if (candidate == null) {
                        return false;
                    }

                    if (candidate.IsSummit) {
                        return true;
                    }

                    foreach (var neighboor in candidate.Neighboors(heightMap)) {
                        if (!neighboor.IsFlooded && neighboor.valleyIndex == -1 && neighboor.height < candidate.height) {
                            return true;
                        }
                    }

                    return false;
                }

                for (var i = 0; i < heightMap.valleys.Count; i++) {
                    var valley = heightMap.valleys[i];
                    if (valley.Count == 0) {
                        continue;
                    }

                    var valleyOrigin = valley[0];
                    float expansionHeight = 1f;
                    // Accepts existing valley cells and cells at or above the origin but no more
                    // than expansionHeight above it.
                    var valleyCells = heightMap.FloodFill(valleyOrigin, (HeightMap.Cell currentCell, HeightMap.Cell candidate) => {
                        if (candidate.IsValley) {
                            return true;
                        }

                        if (candidate.height < valleyOrigin.height) {
                            return false;
                        }

                        if (candidate.height - valleyOrigin.height > expansionHeight) {
                            return false;
                        }

                        return true;
                    }, ShouldCancelValleyExpansion);
                    // Keeps widening by one unit while fills succeed, storing each area from the
                    // origin height up to the origin plus the band. Unlike summits there is no
                    // cap, so the loop ends only when a fill is rejected.
                    while (valleyCells != null) {
                        heightMap.valleys[i] = new Area(valleyCells, valleyOrigin.height, valleyOrigin.height + expansionHeight);
                        foreach (var cell in valleyCells) {
                            if (cell.valleyIndex != i) {
                                // Cells already in a summit keep that summit; cells from another
                                // valley clear that valley and join this one.
                                if (cell.summitIndex != -1) {
                                    Debug.LogError("Trying to expand into a summit");
                                    continue;
                                }
                                if (cell.valleyIndex != -1) {
                                    heightMap.valleys[cell.valleyIndex].Clear();
                                }

                                cell.valleyIndex = i;
                            }
                        }

                        expansionHeight += 1;
                        valleyCells = heightMap.FloodFill(valleyOrigin, (HeightMap.Cell currentCell, HeightMap.Cell candidate) => {
                                if (candidate.IsValley) {
                                    return true;
                                }

                                if (candidate.height < valleyOrigin.height) {
                                    return false;
                                }

                                if (candidate.height - valleyOrigin.height > expansionHeight) {
                                    return false;
                                }

                                return true;
                            }
                            , ShouldCancelValleyExpansion);
                    }

                }

                // Each lake fill spreads over flooded cells and cells at the origin's height, and
                // is dropped if it touches the sea or exceeds lakeMaxSize.
                foreach (var lakeOrigin in lakeCandidate) {
                    var lakeOriginCell = lakeOrigin[0];
                    var removeWholeLayer = false;
                    var lakeCells = heightMap.FloodFill(lakeOrigin[0], (currentCell, candidate) => {
                        return candidate.IsFlooded || candidate.height == lakeOriginCell.height;
                    }, ShouldCancel);
                    if (lakeCells == null) {
                        continue;
                    }

                    if (lakeCells.Count > lakeMaxSize) {
                        continue;
                    }

                    // When the original valley covered its whole layer, the layer list is emptied
                    // in place, and any Area still wrapping that list then reports Count 0.
                    if (lakeOrigin.Count == heightMap.HeightLayers[lakeOrigin[0].heightLayersIndex].Count) {
                        heightMap.HeightLayers[lakeOrigin[0].heightLayersIndex].Clear();
                        removeWholeLayer = true;
                    }
                    // Cells lose their valley membership only in the whole-layer case.
                    foreach (var cell in lakeCells) {
                        if (removeWholeLayer) {
                            cell.valleyIndex = -1;
                        }

                        if (lakeOrigin.Count < 5) // Make water retentions ponds on small valleys
                        {
                            // Each pond cell is raised to its highest neighbour. Cells are
                            // processed one by one, so a later cell can see an already raised
                            // neighbour.
                            var lakeMaxHeight = float.MinValue;
                            foreach (var neighboor in cell.Neighboors(heightMap)) {
                                lakeMaxHeight = Mathf.Max(lakeMaxHeight, neighboor.height);
                            }

                            cell.height = lakeMaxHeight;
                        }
                        else {
                            // Sets water one unit above the origin, which floods cells at the
                            // origin height because IsFlooded needs waterLevel strictly above
                            // height: an origin at 6 gives waterLevel 7.
                            cell.waterLevel = lakeOriginCell.height + 1;
                        }
                    }
                }

            }

            /// <summary>
            /// Assigns every non-sea cell to a layer by filling through equal-height neighbours
            /// from each unassigned cell. The layer index is written to every filled cell, so those
            /// cells are skipped as later starts.
            /// </summary>
            private static void ComputeHeightLayers(HeightMap heightMap) {
                foreach (var cell in heightMap) {
                    if (cell.heightLayersIndex == -1 && cell.isSea==false) {
                        var cells = heightMap.FloodFill(cell, (currentCell, destinationCell) => {
                            // Compares with the current cell, but since every fill member shares
                            // the start height this equals comparing with the start.
                            return currentCell.height == destinationCell.height;
                        });
                        heightMap.heightLayers.Add(cells);
                        foreach (var fillCell in cells) {
                            fillCell.heightLayersIndex = heightMap.heightLayers.Count - 1;
                        }

                    }
                }
            }

            /// <summary>
            /// Marks as sea every flooded cell joined through flooded cells to any border cell;
            /// flooded basins with no such path stay inland water.
            /// </summary>
            private static void MarkSeaCell(HeightMap heightMap) {
                void TryMarkSea(Cell cell) {
                    // The early returns keep each sea region from being filled more than once,
                    // even though corner cells are visited by two edge loops and many border cells
                    // belong to one region.
                    if (cell.isSea) {
                        return;
                    }

                    if (!cell.IsFlooded) {
                        return;
                    }


                    cell.isSea = true;
                    var oceanCells = heightMap.FloodFill(cell, (currentCell, destinationCell) => {
                        return destinationCell.IsFlooded;
                    });
                    foreach (var oceanCell in oceanCells) {
                        oceanCell.isSea = true;
                    }
                }

                // The four loops cover the z = 0, z = max, x = 0 and x = max edges.
                for (int x = 0; x < heightMap.SizeX; ++x) {
                    TryMarkSea(heightMap[x, 0]);
                }

                for (int x = 0; x < heightMap.SizeX; ++x) {
                    TryMarkSea(heightMap[x, heightMap.SizeZ - 1]);
                }

                for (int z = 0; z < heightMap.SizeZ; ++z) {
                    TryMarkSea(heightMap[0, z]);
                }

                for (int z = 0; z < heightMap.SizeZ; ++z) {
                    TryMarkSea(heightMap[heightMap.SizeX - 1, z]);
                }
            }

            /// <summary>
            /// Builds a 0..1 mask from one main circle, then adds smaller circles until the share
            /// of cells at or below 0 drops below maxEmptySpaceRatio or 20 attempts are used up.
            /// </summary>
            private static float[,] CreateIslandShape(int sizeX, int sizeZ, float maxEmptySpaceRatio, Random randomGenerator) {
                float ComputeEmptySpaceRatio(float[,] shape) {
                    int count = 0;
                    for (int x = 0; x < shape.GetLength(0); ++x) {
                        for (int z = 0; z < shape.GetLength(1); ++z) {
                            if (shape[x, z] <= 0) {
                                count += 1;
                            }
                        }
                    }

                    return count / (float)(shape.GetLength(0) * shape.GetLength(1));
                }

                int maxSize = Mathf.Min(sizeX, sizeZ);
                // System.Random.Next excludes the upper bound, so with a smaller side of 90 the
                // radius falls in 30..44; the centre is drawn to stay at least one radius from the
                // low edges.
                var mainIslandRadius = randomGenerator.Next(maxSize / 3, maxSize / 2);
                // The inner half of the radius is kept at full height.
                float mainIslandInnerRadius = mainIslandRadius / 2.0f;
                var mainIslandPosition = new Vector2Int(randomGenerator.Next(mainIslandRadius, sizeX - mainIslandRadius), randomGenerator.Next(mainIslandRadius, sizeZ - mainIslandRadius));
                var result = new float[sizeX, sizeZ];
                DrawCircleInGrid(result, mainIslandPosition.x, mainIslandPosition.y, mainIslandRadius, mainIslandInnerRadius);
                float emptySpaceRatio = ComputeEmptySpaceRatio(result);
                const int maxTries = 20;
                int currentTry = maxTries;
                int islandGenerated = 0;
                while (emptySpaceRatio >= maxEmptySpaceRatio && currentTry > 0) {
                    // Each sub-island radius lies between a sixth and a third of the smaller side.
                    float subMainIslandRadius = randomGenerator.Next(maxSize / 6, maxSize / 3);

                    int currentMaxSubTry = 10;
                    var subMainIslandPosition = Vector2Int.zero;
                    // Makes up to 10 attempts to place the centre at least one main radius from
                    // the main island's centre; if none succeeds, the last sampled position is
                    // used anyway.
                    while (currentMaxSubTry > 0) {
                        subMainIslandPosition = new Vector2Int(randomGenerator.Next((int)subMainIslandRadius, (int)(sizeX - subMainIslandRadius)), randomGenerator.Next((int)subMainIslandRadius, (int)(sizeZ - subMainIslandRadius)));
                        if ((mainIslandPosition - subMainIslandPosition).magnitude >= mainIslandRadius) {
                            break;
                        }

                        currentMaxSubTry--;
                    }

                    // Sub-islands fall off linearly from their centre and peak at a height drawn
                    // with bounds 0.4 and 1.0, so they can stay lower than the main island.
                    DrawCircleInGrid(result, subMainIslandPosition.x, subMainIslandPosition.y, subMainIslandRadius, 0,
                        Helpers.Random.RandomRange(randomGenerator, 0.4f, 1.0f));
                    emptySpaceRatio = ComputeEmptySpaceRatio(result);
                    currentTry--;
                    islandGenerated++;
                }
                Debug.Log($"{islandGenerated} sub island generated");
                return result;
            }

            /// <summary>
            /// Raises the mask to a cone profile: full maxHeight within innerRadius, then a linear
            /// falloff to 0 at radius, keeping any existing value that is higher. With radius 10
            /// and inner radius 5, a cell 7.5 away gets 1 - 2.5/5 = 0.5; beyond the radius the
            /// formula goes negative and the existing value wins.
            /// </summary>
            internal static void DrawCircleInGrid(float[,] shape, int centerX, int centerZ, float radius, float innerRadius = 0f, float maxHeight = 1f) {
                for (int x = 0; x < shape.GetLength(0); x++) {
                    for (int z = 0; z < shape.GetLength(1); z++) {
                        float deltaXSquared = (centerX - x) * (centerX - x);
                        float deltaZSquared = (centerZ - z) * (centerZ - z);
                        float distance = Mathf.Sqrt(deltaXSquared + deltaZSquared);
                        float distanceFromInner = Mathf.Max(0f, distance - innerRadius);
                        shape[x, z] = Mathf.Max(maxHeight * (1f - Mathf.Max(0f, distanceFromInner / (radius - innerRadius))), shape[x, z]);
                    }
                }
            }
        }

    }


    /// <summary>
    /// Builds a name from the seed alone, so the same seed always gives the same name.
    /// </summary>
    class IslandNameGenerator {
        private static readonly string[] syllables = {
            "an", "be", "cor", "den", "el", "fin", "gal", "har", "ion", "jen",
            "kor", "lan", "mor", "nel", "or", "pel", "quin", "ran", "sol", "tor",
            "ul", "ven", "wyn", "xel", "yon", "zen", "ara", "eon", "ida", "uma",
            "ora", "eli", "ina", "ara", "ara", "luna", "tara", "vila", "sara", "kora", "mira", "nora"
        };

        private static readonly string[] prefixes = {
            "San", "Santa", "Isla", "Port", "New", "Old"
        };

        private static readonly string[] suffixes = {
            "ia", "ora", "una", "ara", "ine", "a", "o"
        };

        public static string GenerateIslandName(int seed) {
            var randomGenerator = new System.Random(seed);
            // Picks one of four structures, 0 to 3, because the upper bound is exclusive.
            int structure = randomGenerator.Next(0, 4);
            string name = "";

            switch (structure) {
                case 0: 
                    // Joins two or three syllables, e.g. "cor" + "el" gives "Corel" after
                    // capitalisation.
                    int numSyllables = randomGenerator.Next(2, 4);
                    for (int i = 0; i < numSyllables; i++) {
                        string syllable = syllables[randomGenerator.Next(syllables.Length)];
                        name += syllable;
                    }
                    break;

                case 1: 
                    // A prefix followed by one or two syllables with no space between them, e.g.
                    // "Port" + "an" gives "Portan".
                    string prefix = prefixes[randomGenerator.Next(prefixes.Length)];
                    int numSyllablesAfterPrefix = randomGenerator.Next(1, 3);
                    name += prefix;
                    for (int i = 0; i < numSyllablesAfterPrefix; i++) {
                        string syllable = syllables[randomGenerator.Next(syllables.Length)];
                        name += syllable;
                    }
                    break;

                case 2: 
                    // One or two syllables followed by a suffix.
                    int numSyllablesBeforeSuffix = randomGenerator.Next(1, 3);
                    for (int i = 0; i < numSyllablesBeforeSuffix; i++) {
                        string syllable = syllables[randomGenerator.Next(syllables.Length)];
                        name += syllable;
                    }
                    string suffix = suffixes[randomGenerator.Next(suffixes.Length)];
                    name += suffix;
                    break;


                case 3:
                    // Two words of one or two syllables each, capitalised separately. This case
                    // returns early and skips the shared capitalisation below.
                    string firstPart = "";

                    numSyllables = randomGenerator.Next(1, 3); // Random part structure
                    for (int i = 0; i < numSyllables; i++) {
                        string syllable = syllables[randomGenerator.Next(syllables.Length)];
                        firstPart += syllable;
                    }


                    string secondPart = "";
                    numSyllables = randomGenerator.Next(1, 3); // Random part structure
                    for (int i = 0; i < numSyllables; i++) {
                        string syllable = syllables[randomGenerator.Next(syllables.Length)];
                        secondPart += syllable;
                    }
                    name = $"{FirstCharToUpper(firstPart)} {FirstCharToUpper(secondPart)}";
                    return name;
            }

            if (name.Length > 0) {
                name = FirstCharToUpper(name); // Capitalize the first letter
            }

            return name;
        }

        /// <summary>
        /// Uppercases only the first character, using the current culture; null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string FirstCharToUpper(string input) {
            if (string.IsNullOrEmpty(input))
                return input;
            
            return char.ToUpper(input[0]) + input.Substring(1);
        }
    }


}
