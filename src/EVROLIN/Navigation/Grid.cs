/*
 * Holds a navigation grid split into square sectors of sectorSize by sectorSize cells, with one
 * array slot per sector so that sectors can be loaded and unloaded on their own. A lookup turns
 * global x,z indices into a sector slot (zSector + xSector * sectorCountZ) and a local flat index
 * (z + x * sectorSize). A world position becomes indices by flooring by cellSize. When a sector
 * loads, its border cells are linked in both directions to the border cells of neighbouring
 * sectors that are already loaded. Each sector builds its own waypoints over 2x2 blocks of cells,
 * and the distance and adjacency queries expand a waypoint into its underlying cells.
 */
using System;
using System.Collections.Generic;
using Helpers;
using EVROLIN.WorldMap;
using UnityEngine;
using Random = System.Random;

namespace EVROLIN.Navigation
{
    public class Grid
    {
        /// <summary>
        /// One slot per sector, indexed by sector ID, and null while that sector is not loaded.
        /// Lookups compute the slot as zSector + xSector * sectorCountZ, so the SectorID values
        /// given to sectors have to follow the same x-major layout.
        /// </summary>
        private readonly Sector[]   gridPerSector;
        /// <summary>
        /// Width of a sector in cells. Sectors are square, so each one holds sectorSize *
        /// sectorSize cells.
        /// </summary>
        private readonly int        sectorSize;
        private readonly ushort     sectorCountX;
        private readonly ushort     sectorCountZ;
        /// <summary>
        /// Grid size in cells along x and z, used for bounds checks. It need not be a multiple of
        /// sectorSize.
        /// </summary>
        private readonly int        gridSizeX;
        private readonly int        gridSizeZ;
        /// <summary>
        /// World length of one cell side. It converts positions to cell indices and meter distances
        /// to cell counts.
        /// </summary>
        private readonly float      cellSize;

        public  float CellSize  => cellSize;
        public  int   SectorCount => sectorCountX*sectorCountZ;
        public  int   SectorSize => sectorSize;

        /// <summary>
        /// Global cell indices. A negative component marks the invalid value that is returned when
        /// a position falls outside the grid.
        /// </summary>
        private struct CellCoordinates
        {
            public int x;
            public int z;
            
            public        CellCoordinates(int x, int z) { this.x = x; this.z = z; }
            public readonly bool          IsValid() => x >= 0 && z >= 0;
            public static CellCoordinates invalid   = new CellCoordinates(-1, -1);
        }
        
        public Grid(float cellSize, int gridSizeX, int gridSizeZ, int sectorSize)
        {
            this.cellSize   = cellSize;
            this.sectorSize = sectorSize;
            this.gridSizeX  = gridSizeX;
            this.gridSizeZ  = gridSizeZ;

            // Sector counts round up so that a partial last row or column still gets a slot. For
            // example, gridSizeX 100 and sectorSize 32 give 3 with remainder 4, so there are 4
            // sectors along x.
            sectorCountX = (ushort)Math.DivRem(gridSizeX, sectorSize, out var rest);
            if (rest > 0)
                sectorCountX += 1;
            sectorCountZ = (ushort)Math.DivRem(gridSizeZ, sectorSize, out rest);
            if (rest > 0)
                sectorCountZ += 1;

            gridPerSector = new Sector[SectorCount];
        }

        /// <summary>
        /// Stores the sector in its slot, then links its border cells with cells of loaded
        /// neighbouring sectors. A sector whose size differs from the grid's is rejected with an
        /// error and is not stored.
        /// </summary>
        public void LoadSector(Sector sector)
        {
            // For each unlinked neighbour slot of a cell, steps one cellSize in that slot's
            // direction and finds the cell there. If that cell belongs to another loaded sector,
            // the two cells are linked to each other. Slots that are already valid are left alone,
            // so links made inside the sector are kept.
            void TryStitch(GridNode cell)
            {
                if (cell != null)
                {
                    for (int i = 0; i < cell.neighboors.Length; i++)
                    {
                        if (!cell.neighboors[i].IsValid())
                        {
                            Vector3 posToCheck = cell.pos;
                            // A step of exactly one cell from the cell's position lands in the
                            // adjacent cell. ComputeCellCoordinatesFromPosition turns that into
                            // global coordinates, or into the invalid value past the grid edge.
                            posToCheck += GridNode.neighboorsDirection[i] * cellSize;
                            CellCoordinates coordToCheck = ComputeCellCoordinatesFromPosition(posToCheck);
                            
                            if (coordToCheck.IsValid())
                            {
                                var neighboorCellCandidate = GetCell(coordToCheck);
                                // Same-sector neighbours are skipped because only cross-sector
                                // links are made here. A null candidate means the other sector is
                                // not loaded yet; that sector will link back when it loads.
                                if (neighboorCellCandidate != null && neighboorCellCandidate.nodeID.sectorId != cell.nodeID.sectorId)
                                {
                                    cell.neighboors[i] = neighboorCellCandidate.nodeID;
                                    // The reverse slot is the direction index plus two, modulo
                                    // four. Direction indices therefore have to place opposites
                                    // two apart: slot 1 on this cell pairs with slot 3 on the
                                    // neighbour.
                                    neighboorCellCandidate.neighboors[(i + 2) % 4] = cell.nodeID;
                                } 
                            }
                        }

                    }
                }
            }
            
            if (sectorSize == sector.SectorSize)
            {
                gridPerSector[sector.SectorID] = sector;

                // Only the four edge rows and columns can touch other sectors, so only they are
                // stitched. Corner cells are visited twice, which changes nothing because slots
                // that are already valid are skipped.
                for (int i = 0; i < sectorSize; i++)
                {
                    TryStitch(sector.GetCell(0, i));
                    TryStitch(sector.GetCell(sectorSize - 1, i));
                    TryStitch(sector.GetCell(i, 0));
                    TryStitch(sector.GetCell(i, sectorSize - 1));
                }
            }
            else
                Debug.LogError("Sector size does not match");
        }

        /// <summary>
        /// Clears the slot only. Links that point into this sector from the border cells of
        /// neighbouring sectors are not reset here.
        /// </summary>
        public void UnloadSector(Sector sector)
        {
            gridPerSector[sector.SectorID] = null;
        }

        /// <summary>
        /// Returns sector.Length, which is the full sectorSize squared capacity including empty
        /// slots, or 0 when the sector is not loaded.
        /// </summary>
        public int GetSectorCellsCount(ushort sectorID)
        {
            var sector = gridPerSector[sectorID];
            if (sector == null)
                return 0;
            return sector.Length;
        }

        /// <summary>
        /// Returns Vector3.zero for an unloaded sector, which looks the same as a real center at
        /// the origin.
        /// </summary>
        public Vector3 GetCenter(ushort sectorID)
        {
            var sector = gridPerSector[sectorID];
            if (sector == null)
                return Vector3.zero;
            return sector.Center;
        }
        
        /// <summary>
        /// Picks the boundary point with the smallest y. On ties the first such point wins, because
        /// the comparison is strict.
        /// </summary>
        public Vector3 GetLowerBound(ushort sectorID)
        {
            var sector = gridPerSector[sectorID];
            if (sector == null)
                return Vector3.zero;
            Vector3 res = sector.Boundaries[0];
            for (int i = 1; i < sector.Boundaries.Length; i++)
            {
                if(sector.Boundaries[i].y < res.y)
                    res = sector.Boundaries[i];
            }
            return res;
        }
        
        /// <summary>
        /// Takes the larger of two distances: between boundary points 0 and 2, and between points 1
        /// and 3. The boundary array therefore needs at least four points. Returns 0 for an
        /// unloaded sector.
        /// </summary>
        public float GetBiggestExtent(ushort sectorID)
        {
            var sector = gridPerSector[sectorID];
            if (sector == null)
                return 0;
            float xExtent = (sector.Boundaries[0] - sector.Boundaries[2]).magnitude;
            float zExtent = (sector.Boundaries[1] - sector.Boundaries[3]).magnitude;
            return Mathf.Max(xExtent, zExtent);
        }

        /// <summary>
        /// Lets a Grid be used in foreach. It yields every non-null cell of every loaded sector,
        /// sector by sector in slot order, and does not yield waypoints.
        /// </summary>
        public IEnumerator<GridNode> GetEnumerator()
        {
            if (gridPerSector != null)
            {
                foreach (var sector in gridPerSector)
                {
                    if (sector != null)
                    {
                        foreach (var cell in sector)
                            yield return cell;  
                    }
                }
            }
        }
        
        /// <summary>
        /// Yields loaded sectors in slot order and skips empty slots.
        /// </summary>
        public IEnumerable<Sector> Sectors()
        {
            if (gridPerSector != null)
            {
                foreach (var sector in gridPerSector)
                {
                    if (sector != null)
                        yield return sector;  
                }
            }
        }

        private GridCell GetCell(CellCoordinates cellCoordinates) { return GetCell(cellCoordinates.x, cellCoordinates.z); }

        /// <summary>
        /// Maps global cell indices to a sector slot and local indices without a bounds check, so
        /// callers have to pass coordinates inside the grid. For non-negative input the integer
        /// division already floors. Example with sectorSize 16 and sectorCountZ 4: cell (35, 10)
        /// gives sector (2, 0), slot 0 + 2 * 4 = 8, and local cell (3, 10). Returns null when that
        /// sector is not loaded.
        /// </summary>
        private GridCell GetCell(int xPos, int zPos)
        {
            ushort xIdxSector = (ushort)Mathf.FloorToInt(xPos / sectorSize);
            ushort zIdxSector = (ushort)Mathf.FloorToInt(zPos / sectorSize);
            
            ushort idxSector = (ushort)(zIdxSector + xIdxSector*sectorCountZ);
            if(gridPerSector[idxSector] != null)
                return gridPerSector[idxSector].GetCell(xPos - xIdxSector*sectorSize, zPos - zIdxSector*sectorSize);
            else
                return null;
        }

        /// <summary>
        /// Uses the same slot and local-index arithmetic as GetCell, applied to the sector's
        /// waypoint array.
        /// </summary>
        private GridWaypoint GetWaypoint(TypedCoordinates<WaypointCoordinates> waypointCoordinates)
        {
            ushort xIdxSector = (ushort)Mathf.FloorToInt(waypointCoordinates.x / sectorSize);
            ushort zIdxSector = (ushort)Mathf.FloorToInt(waypointCoordinates.z / sectorSize);
            
            ushort idxSector = (ushort)(zIdxSector + xIdxSector*sectorCountZ);
            if(gridPerSector[idxSector] != null)
                return gridPerSector[idxSector].GetWaypoint(waypointCoordinates.x - xIdxSector*sectorSize, waypointCoordinates.z - zIdxSector*sectorSize);
            else
                return null;
        }

        /// <summary>
        /// Bounds-checked entry to GetCell. Returns null outside the grid or when the owning sector
        /// is not loaded.
        /// </summary>
        public GridCell TryGetCell(int xPos, int zPos)
        {
            if (xPos >= 0 && xPos < gridSizeX && zPos >= 0 && zPos < gridSizeZ)
            {
                return GetCell(xPos, zPos);
            }
            return null;
        }

        public GridCell GetCell(GridNodeID nodeID) { return GetNodeAs<GridCell>(nodeID); }
        public GridNode GetNode(GridNodeID nodeID) { return GetNodeAs<GridNode>(nodeID); }

        /// <summary>
        /// Resolves an ID through its sector slot and that sector's flat arrays. Returns null for
        /// an invalid ID, for an unloaded sector, or for a node that is not of type T, such as a
        /// waypoint ID passed to GetCell.
        /// </summary>
        private T GetNodeAs<T>(GridNodeID nodeID) where T : GridNode
        {
            if (!nodeID.IsValid())
                return null;
            var sector = gridPerSector[nodeID.sectorId];
            if (sector != null)
                return sector.GetNode(nodeID) as T;
            return null;
        }
        
        public GridWaypoint GetWaypoint(GridNodeID nodeID) { return GetNodeAs<GridWaypoint>(nodeID); }
        
        /// <summary>
        /// Returns null outside the grid, for an unloaded sector, or for a position whose slot
        /// holds no waypoint.
        /// </summary>
        public GridWaypoint TryGetWaypoint(TypedCoordinates<WaypointCoordinates> waypointCoordinates)
        {
            if (waypointCoordinates.x >= 0 && waypointCoordinates.x < gridSizeX && 
                waypointCoordinates.z >= 0 && waypointCoordinates.z < gridSizeZ)
            {
                return GetWaypoint(waypointCoordinates);
            }
            return null;
        }

        /// <summary>
        /// Flooring by cellSize gives each cell the half-open range [x * cellSize, (x + 1) *
        /// cellSize). With cellSize 2, x = 5.9 gives index 2, and x = -0.1 gives -1, which is
        /// reported as invalid.
        /// </summary>
        private CellCoordinates ComputeCellCoordinatesFromPosition(Vector3 pos)
        {
            int xPos = Mathf.FloorToInt(pos.x / cellSize);
            int zPos = Mathf.FloorToInt(pos.z / cellSize);

            if(xPos < 0 || xPos >= gridSizeX)
                return CellCoordinates.invalid;
            if(zPos < 0 || zPos >= gridSizeZ)
                return CellCoordinates.invalid;
            return new CellCoordinates(xPos, zPos);
        }
        
        /// <summary>
        /// Subtracting half a cell shifts the floor, so waypoint x covers positions from (x + 0.5)
        /// * cellSize to (x + 1.5) * cellSize. That is the span between cells x and x + 1, which
        /// the waypoint is built over. With cellSize 2, x = 3.5 gives (3.5 - 1) / 2 = 1.25, so
        /// waypoint 1.
        /// </summary>
        private TypedCoordinates<WaypointCoordinates> ComputeWaypointsCoordinatesFromPosition(Vector3 pos)
        {
            int xPos = Mathf.FloorToInt((pos.x - cellSize / 2f) / cellSize);
            int zPos = Mathf.FloorToInt((pos.z - cellSize / 2f) / cellSize);

            if(xPos < 0 || xPos >= gridSizeX)
                return TypedCoordinates<WaypointCoordinates>.invalid;
            if(zPos < 0 || zPos >= gridSizeZ)
                return TypedCoordinates<WaypointCoordinates>.invalid;
            return new TypedCoordinates<WaypointCoordinates>(xPos, zPos);
        }

        /// <summary>
        /// Returns the one node that contains the position, either a waypoint or a cell depending
        /// on useWaypoints. Returns null outside the grid or when the sector is not loaded.
        /// </summary>
        public GridNode FindCellFromPosition(Vector3 pos, bool useWaypoints)
        {
            if (useWaypoints)
            {
                var wpCoords = ComputeWaypointsCoordinatesFromPosition(pos);
                if (wpCoords.IsValid())
                    return GetWaypoint(wpCoords);
                return null;
            }
            else
            {
                var res = ComputeCellCoordinatesFromPosition(pos);
                if (res.IsValid())
                    return GetCell(res);
                return null;
            }
        }
        
        /// <summary>
        /// Searches around the position's cell or waypoint with
        /// Helpers.Collection.VisitItemAroundPositionIn2dGrid, limited by MAX_NEIGHBOORS. It
        /// returns the first node that passes the predicate in that helper's visiting order.
        /// Returns null when the position is outside the grid or no visited node matches.
        /// </summary>
        public GridNode FindClosestNodeFromPosition(Vector3 pos, Predicate<GridNode> predicate, bool useWaypoints)
        {
            const int MAX_NEIGHBOORS = 10;

            if (useWaypoints)
            {
                GridNode closestWp = null;

                var wpCoords = ComputeWaypointsCoordinatesFromPosition(pos);
                if (wpCoords.IsValid())
                {
                    // Visited indices can lie outside the grid, so the Try lookups are used.
                    // Returning false stops the visit once a match is stored; returning true
                    // continues it.
                    Helpers.Collection.VisitItemAroundPositionIn2dGrid(wpCoords.x, wpCoords.z, (x, z) =>
                    {
                        var wayPoint = TryGetWaypoint(new TypedCoordinates<WaypointCoordinates>(x, z));
                        if (wayPoint != null && predicate(wayPoint))
                        {
                            closestWp = wayPoint;
                            return false;
                        }
                        return true;
                    }, MAX_NEIGHBOORS);
                    return closestWp;
                }

                return null;
            }
            else
            {
                GridNode closestCell = null;

                var cellPos = ComputeCellCoordinatesFromPosition(pos);
                if (cellPos.IsValid())
                {
                    Helpers.Collection.VisitItemAroundPositionIn2dGrid(cellPos.x, cellPos.z, (x, z) =>
                    {
                        var cell = TryGetCell(x, z);
                        if (cell != null && predicate(cell))
                        {
                            closestCell = cell;
                            return false;
                        }
                        return true;
                    }, MAX_NEIGHBOORS);
                    return closestCell;
                }
            }

            return null;
        }

        public delegate void CellCollector(GridNode cell);

        public void GetAdjancentCells(GridNode node, int dist, CellCollector cellCollector, DistanceAlgorithm distanceAlgorithm = DistanceAlgorithm.ManhatanDistance)
        {
            // The visited set is rented from Unity's collection pool and goes back when the using
            // scope ends. It is shared across the recursive calls so that no cell is reported
            // twice.
            using var _pooled = UnityEngine.Pool.CollectionPool<HashSet<GridNode>, GridNode>.Get(out var visited);
            GetAdjancentCells(node, dist, cellCollector, distanceAlgorithm, visited);
        }
        
        private void GetAdjancentCells(GridNode node, int dist, CellCollector cellCollector, DistanceAlgorithm distanceAlgorithm, HashSet<GridNode> visited)
        {
            // A waypoint is expanded into its underlying cells, and each cell is processed with
            // the same visited set. The result is the union of the cells' neighbourhoods, with
            // overlapping cells reported once.
            if (node.IsWaypoint())
            {
                using var _pooled = UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var buffer);
                buffer.Clear();
                node.GetUnderlyingCells(buffer);
                
                foreach (var cell in buffer)
                    GetAdjancentCells(cell, dist, cellCollector, distanceAlgorithm, visited);
            }
            else
            {
                // The node's own position gives the centre cell. The loops scan the square of side
                // 2 * dist + 1 around it, clamped to the grid, and the distance test below trims
                // that square.
                var cellPos = ComputeCellCoordinatesFromPosition(node.pos);
                int xPos = cellPos.x;
                int zPos = cellPos.z;
                for (int x = Math.Max(0, xPos - dist); x <= Math.Min(xPos + dist, gridSizeX - 1); x++)
                {
                    for (int z = Math.Max(0, zPos - dist); z <= Math.Min(zPos + dist, gridSizeZ - 1); z++)
                    {
                        var cell = GetCell(x, z);
                        if (cell != null)
                        {
                            float dist01;
                            if (distanceAlgorithm == DistanceAlgorithm.ChessBoardDistance)
                                dist01                = ComputeChessBoardDistance(cell, node, DistanceUnit.Cells);
                            else
                                dist01                = ComputeManhatanDistance(cell, node, DistanceUnit.Cells);
                            // Distances are rounded to whole cells before the test. With dist 2,
                            // Manhattan keeps offset (1, 1) at distance 2 but drops (2, 1) at
                            // distance 3, which gives a diamond; chessboard keeps the whole 5 by 5
                            // square. Add returns false for cells already reported.
                            if (dist01 <= dist && visited.Add(cell))
                                cellCollector(cell);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Collects up to dist + 1 nodes along one direction, starting at i = 0 with the node found
        /// at the start position itself. Steps that leave the grid or hit an unloaded sector are
        /// skipped, and the walk carries on. Waypoints walk over waypoints and cells over cells.
        /// </summary>
        public void GetAlignedCells(GridNode cell, int dist, CellCollector cellCollector, GridNode.Direction direction)
        {
            for (int i = 0; i <= dist; i++)
            {
                var posOffseted = cell.pos + cellSize*i*GridNode.neighboorsDirection[(int)direction]; 
                var newCell = this.FindCellFromPosition(posOffseted, cell.IsWaypoint());
                if (newCell != null)
                {
                    cellCollector(newCell);
                }
            }
        }

        /// <summary>
        /// Iterates the sector's non-null cells through Sector's enumerator, so the slot has to
        /// hold a loaded sector.
        /// </summary>
        public void GetAllCellsFromSector(ushort sectorId, CellCollector cellCollector)
        {
            foreach (var c in gridPerSector[sectorId])
                cellCollector(c);
        }

        /// <summary>
        /// Distance in meters, measured along x plus along z between node positions. A waypoint on
        /// either side is replaced by the nearest of its underlying cells, and the recursion means
        /// two waypoints end up compared cell against cell. Example with cellSize 2: dx 4 and dz 2
        /// give 6 meters, or Round(6 / 2) = 3 cells.
        /// </summary>
        public float ComputeManhatanDistance(GridNode startCell, GridNode destCell, DistanceUnit unit, bool goingDownHillIsFree = false)
        {
            if (startCell.IsWaypoint())
            {
                using var _ = UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var buffer);
                buffer.Clear();
                startCell.GetUnderlyingCells(buffer);
                
                // Starts at float.MaxValue, which is the value returned if the waypoint has no
                // underlying cells.
                float min = float.MaxValue;
                foreach (var c in buffer)
                {
                    var dist = ComputeManhatanDistance(c, destCell, unit, goingDownHillIsFree);
                    if (dist < min)
                        min = dist;
                }
                return min;
            }
            else if (destCell.IsWaypoint())
            {
                using var _ = UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var buffer);
                buffer.Clear();
                destCell.GetUnderlyingCells(buffer);
                
                float min = float.MaxValue;
                foreach (var c in buffer)
                {
                    var dist = ComputeManhatanDistance(startCell, c, unit, goingDownHillIsFree);
                    if (dist < min)
                        min = dist;
                }
                return min;
            }
            else
            {
                var dist = Math.Abs(startCell.pos.x - destCell.pos.x) + Math.Abs(startCell.pos.z - destCell.pos.z);
                // When the start is higher than the destination, the height difference times
                // cellSize is taken off the distance, and climbing is not reduced. With cellSize
                // 2, dx 2 and a drop of 3, the result is 2 - 6 = -4.
                if (goingDownHillIsFree)
                {
                    var altDiff = startCell.pos.y - destCell.pos.y;
                    if(altDiff > 0)
                        dist -= altDiff * cellSize;
                }
                // Math.Round uses round-half-to-even by default, so 2.5 cells becomes 2 and 3.5
                // becomes 4.
                return unit == DistanceUnit.Meters ? dist : (float)Math.Round(dist / cellSize);
            }
        }

        /// <summary>
        /// Uses the same waypoint expansion and downhill rule as ComputeManhatanDistance, but the
        /// planar part is the larger of the x and z gaps. With cellSize 2, dx 4 and dz 2 give 4
        /// meters, or 2 cells.
        /// </summary>
        public float ComputeChessBoardDistance(GridNode startCell, GridNode destCell, DistanceUnit unit, bool goingDownHillIsFree = false)
        {
            if (startCell.IsWaypoint())
            {
                using var _ = UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var buffer);
                buffer.Clear();
                startCell.GetUnderlyingCells(buffer);
                
                float min = float.MaxValue;
                foreach (var c in buffer)
                {
                    var dist = ComputeChessBoardDistance( c, destCell, unit, goingDownHillIsFree);
                    if (dist < min)
                        min = dist;
                }
                return min;
            }
            else if (destCell.IsWaypoint())
            {
                using var _ = UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var buffer);
                buffer.Clear();
                destCell.GetUnderlyingCells(buffer);
                
                float min = float.MaxValue;
                foreach (var c in buffer)
                {
                    var dist = ComputeChessBoardDistance(startCell, c, unit, goingDownHillIsFree);
                    if (dist < min)
                        min = dist;
                }
                return min;
            }
            else
            {
                var dist = Math.Max(Math.Abs(startCell.pos.x - destCell.pos.x), Math.Abs(startCell.pos.z - destCell.pos.z));
                if (goingDownHillIsFree)
                {
                    var altDiff = startCell.pos.y - destCell.pos.y;
                    if(altDiff > 0)
                        dist -= altDiff * cellSize;
                }
                return unit == DistanceUnit.Meters ? dist : (float)Math.Round(dist / cellSize);
            }
        }

        /// <summary>
        /// Scans sectors cyclically from a random slot, or only the given sectorId, and scans cells
        /// inside each sector cyclically from a random flat index. It returns the first non-null
        /// cell that clears the border margin and the filter. Returns null if no cell qualifies.
        /// </summary>
        public GridNode GetRandomCell(Predicate<GridNode> filter = null,
                                      ushort              sectorId = ushort.MaxValue,
                                      Random              randomGenerator = null,
                                      int                 sectorBorderOffset = 0)
        {
            // With sectorSize 16 and sectorBorderOffset 2, maxBorderOffset is 14. A local x or z
            // below 2 or above 14 is rejected, which leaves 2 through 14 on each axis.
            int    maxBorderOffset      = sectorSize - sectorBorderOffset;

            bool IsWithinBorderOffset(int value)
            {
                return value < sectorBorderOffset || value > maxBorderOffset;
            }
                
            // ushort.MaxValue means any sector. Otherwise the loop starts at sectorId itself, and
            // the check at the end of the outer loop body returns after that one sector.
            int startOffset = sectorId;
            if (sectorId == ushort.MaxValue)
                startOffset = Helpers.Random.RandomRange(randomGenerator, 0, gridPerSector.Length);
            for (int i = 0; i < gridPerSector.Length; i++)
            {
                var sector = gridPerSector[(i + startOffset) % gridPerSector.Length];
                if (sector != null)
                {
                    int startCell = Helpers.Random.RandomRange(randomGenerator, 0, sector.Length);
                    for (int j = 0; j < sector.Length; j++)
                    {
                        int nodeIndex = (j + startCell) % sector.Length;
                        // A flat index splits into local x = nodeIndex / sectorSize and z = the
                        // remainder, which matches the z + x * sectorSize layout. The margin test
                        // runs only when the offset is positive.
                        if (!(sectorBorderOffset > 0 &&
                              (IsWithinBorderOffset(Math.DivRem(nodeIndex, sectorSize, out var rest)) ||
                               IsWithinBorderOffset(rest))))
                        {
                            var newCell        = sector.GetCell(nodeIndex);
                            if (newCell != null)
                            {
                                if (filter == null || filter(newCell))
                                    return newCell;
                            }
                        }
                    }
                }
                if (sectorId != ushort.MaxValue)
                    return null;
            }
            return null;
        }

        /// <summary>
        /// A serializable square block of cells, addressed locally by z + x * sectorSize, with an
        /// optional parallel array of waypoints. It also holds the center and boundary points that
        /// the grid's sector queries read, and the debug tiles that show its cells.
        /// </summary>
        [Serializable]
        public class Sector
        {
            /// <summary>
            /// Leaves the cell array null; the enumerator handles that by yielding nothing.
            /// </summary>
            public Sector()
            {
            }
            
            /// <summary>
            /// Allocates an empty sectorSize by sectorSize cell array. Waypoints stay null until
            /// GenerateBigAnchorWaypoints runs.
            /// </summary>
            public Sector(ushort sectorSize, ushort sectorID = 0)
            {
                this.sectorID = sectorID;
                this.sectorSize = sectorSize;
                this.sectorGrid = new GridCell[sectorSize * sectorSize];
            }

            /// <summary>
            /// Creates a cell whose node ID is its flat local index z + x * sectorSize, marked as
            /// not a waypoint, and stores it at that index; sectorSize 16, x 2, z 5 gives ID 37.
            /// Out-of-range coordinates log an error, and the cell is returned but not stored.
            /// </summary>
            public GridNode AddCell(int x, int z, Vector3 cellPosition)
            {
                var cell = new GridCell(new GridNodeID((ushort)(z + x * sectorSize), sectorID, false), cellPosition);
                SetCell(x, z, cell);
                return cell;
            }
            
            public void SetBoundaries(Vector3 center, Vector3[] boundaries)
            {
                this.center = center;
                this.boundaries = boundaries;
            }

            public ushort    SectorID => sectorID;
            public Vector3   Center => center;
            public ushort    SectorSize => sectorSize;
            public Vector3[] Boundaries => boundaries;
            public int       Length => sectorSize * sectorSize;

            /// <summary>
            /// Flat arrays indexed by z + x * sectorSize. The waypoint array stays null until
            /// GenerateBigAnchorWaypoints runs.
            /// </summary>
            [SerializeReference] private GridCell[]     sectorGrid;
            [SerializeReference] private GridWaypoint[] sectorGridWaypoints;
            [SerializeField] private ushort             sectorID;
            [SerializeField] private ushort             sectorSize;
            [SerializeField] private Vector3[]          boundaries;
            [SerializeField] private Vector3            center;
            
            /// <summary>
            /// Logs an error for indices outside 0 to sectorSize - 1. The checked accessors then
            /// return null or skip the write.
            /// </summary>
            private bool AreValidCoordinates(int x, int z)
            {
                bool valid = true;
                if (x < 0 || x >= sectorSize)
                    valid = false;
                else if (z < 0 || z >= sectorSize)
                    valid = false;
                if(!valid)
                    Debug.LogError($"Invalid coordinates [{x},{z}]");
                return valid;
            }

            public void SetCell(int x, int z, GridCell cell)
            {
                if (AreValidCoordinates(x, z))
                    this.sectorGrid[z + x * sectorSize] = cell;
            }
            
            /// <summary>
            /// The ID's nodeId is used directly as the flat array index, into the waypoint array or
            /// the cell array according to isWaypoint.
            /// </summary>
            public GridNode GetNode(GridNodeID nodeID)
            {
                if(!nodeID.IsValid())
                    return null;
                if (nodeID.isWaypoint)
                {
                    return sectorGridWaypoints[nodeID.nodeId];
                }
                return sectorGrid[nodeID.nodeId];
            }

            public GridWaypoint GetWaypoint(int x, int z)
            {
                if (AreValidCoordinates(x, z))
                    return this.sectorGridWaypoints[z + x * sectorSize];
                return null;
            }

            public GridCell GetCell(int x, int z)
            {
                if (AreValidCoordinates(x, z))
                    return this.sectorGrid[z + x * sectorSize];
                return null;
            }

            /// <summary>
            /// Unchecked flat-index access, meant for indices from 0 to Length - 1.
            /// </summary>
            public GridCell GetCell(int i) { return  sectorGrid[i]; }
            
            public IEnumerator<GridCell> GetEnumerator()
            {
                if (sectorGrid != null)
                {
                    foreach (var cell in sectorGrid)
                        if(cell != null)
                            yield return cell;
                }
            }
            
            /// <summary>
            /// Plain private fields without serialization attributes, so Unity does not save them
            /// with the sector. debugTiles maps each cell ID to its tile instance.
            /// </summary>
            private GameObject                        debugTilesRootGao;
            private Dictionary<GridNodeID, DebugTile> debugTiles = new Dictionary<GridNodeID, DebugTile>();

            /// <summary>
            /// The first call creates a hidden root and one tile per cell, placed at the cell
            /// position transformed by the given transform. Each tile gets a wall on every side
            /// whose neighbour link is invalid. Later calls reactivate the root and refresh walls
            /// only on the edge rows and columns, because those are the only cells whose links
            /// LoadSector changes.
            /// </summary>
            public void ShowDebugTileGao(Transform transform)
            {
                void UpdateCellWall(GridCell cell)
                {
                    if (cell != null)
                    {
                        for (int i = 0; i < cell.neighboors.Length; i++)
                            debugTiles[cell.nodeID].SetWall(i, !cell.neighboors[i].IsValid());
                    }
                }
                if (debugTilesRootGao)
                {
                    debugTilesRootGao.SetActive(true);
                    for (int i = 0; i < sectorSize; i++)
                    {
                        UpdateCellWall(GetCell(0, i));
                        UpdateCellWall(GetCell(sectorSize - 1, i));
                        UpdateCellWall(GetCell(i, 0));
                        UpdateCellWall(GetCell(i, sectorSize - 1));
                    }
                    return;
                }

                debugTilesRootGao = new GameObject("debugTiles"){hideFlags = HideFlags.HideAndDontSave | HideFlags.NotEditable};
                foreach (var cell in this)
                {
                    Vector3 pos = transform.TransformPoint(cell.pos);
                    var tile = GameObject.Instantiate(GlobalSettings.Settings.debugTilePrefab, pos, transform.rotation, debugTilesRootGao.transform);
                    debugTiles.Add(cell.nodeID, tile);
                    for (int i = 0; i < cell.neighboors.Length; i++)
                        tile.SetWall(i, !cell.neighboors[i].IsValid());
                }
            }

            /// <summary>
            /// Updates only while the tile root is active in the hierarchy. Each tile shows the
            /// cell's flag string from the runtime grid, or is cleared when the cell has no flags.
            /// </summary>
            public void UpdateFlagsDebugDisplay(RuntimeGrid rtGrid)
            {
                if(debugTilesRootGao != null && debugTilesRootGao.activeInHierarchy)
                {
                    foreach (var cell in this)
                    {
                        if (cell.HasAnyFlag(rtGrid))
                        {
                            debugTiles[cell.nodeID].SetText(cell.GetFlagsAsString(rtGrid));
                        }
                        else
                        {
                            debugTiles[cell.nodeID].SetText("");
                        }
                    }
                }
            }

            /// <summary>
            /// Hides the tiles without destroying them, so ShowDebugTileGao can reuse them later.
            /// </summary>
            public void HideDebugTileGao()
            {
                if (debugTilesRootGao)
                {
                    debugTilesRootGao.SetActive(false);
                }
            }

            public void DestroyDebugTileGao()
            {
                if (debugTilesRootGao != null)
                {
                    GaoHelpers.DestroyGao(debugTilesRootGao, true);
                }
            }
            
            /// <summary>
            /// Draws each existing waypoint in white. Null slots are skipped: blocks that failed
            /// the check, and the unused last row and column.
            /// </summary>
            public void DebugDrawWaypoints(RuntimeGrid rtGrid)
            {
                if (sectorGridWaypoints != null)
                {
                    foreach (var waypoint in sectorGridWaypoints)
                    {
                        waypoint?.DebugDraw(rtGrid, Color.white, GridNode.DebugDrawStyle.Grid);
                    }
                }
            }

            /// <summary>
            /// Rebuilds the waypoint array in two passes. The first pass creates a waypoint for
            /// each 2x2 block of cells whose four internal links are all present. The second pass
            /// links each waypoint to the waypoints one step away along x and z. The passes have to
            /// stay separate, because linking reads neighbouring slots that must already be filled.
            /// Waypoints are linked only inside this sector.
            /// </summary>
            public void GenerateBigAnchorWaypoints()
            {
                // Returns the ID of the waypoint at (x, z), or invalid when the slot is outside
                // the waypoint range 0 to sectorSize - 2 or is empty.
                GridNodeID AddNeighboor(int x, int z)
                {
                    if (x < 0 || z < 0)
                        return GridNodeID.invalid;
                    if (x >= sectorSize - 1 || z >= sectorSize - 1)
                        return GridNodeID.invalid;
                    var idx = (ushort)(z + x * sectorSize);
                    if (sectorGridWaypoints[idx] == null)
                        return GridNodeID.invalid;
                    return sectorGridWaypoints[idx].nodeID;
                }

                // In a 2x2 block each cell is adjacent to exactly two others. Requiring every cell
                // to have exactly two valid links into the block therefore means all four internal
                // edges are connected. A missing cell or a missing link rejects the block.
                bool CanCreateWaypoint(GridNode[] cells)
                {
                    if (cells.Length != 4)
                        return false;
                    foreach (var cell in cells)
                        if (cell == null)
                            return false;
                    foreach (var cell in cells)
                    {
                        byte count = 0;
                        foreach (var n in cell.neighboors)
                        {
                            if(n.IsValid())
                                foreach (var cell2 in cells)
                                    if (cell2.nodeID == n)
                                    {
                                        count++;
                                        break;
                                    }
                        }

                        if (count != 2)
                            return false;
                    }
                    return true;
                }

                // The waypoint ID uses the same flat index as the block's lower cell (x, z), with
                // the waypoint flag set. A rejected block clears its slot.
                void TryAddWaypoint(int x, int z, GridCell[] cells)
                {
                    var idx = (ushort)(z + x * sectorSize);
                    GridNode[] nodes = cells;
                    if (CanCreateWaypoint(nodes))
                    {
                        var waypoint = new GridWaypoint(new GridNodeID(idx, this.sectorID, true), cells);
                        sectorGridWaypoints[idx] = waypoint;
                    }
                    else
                        sectorGridWaypoints[idx] = null;
                }

                sectorGridWaypoints = new GridWaypoint[sectorSize * sectorSize];
                for (int i = 0; i < sectorSize - 1; i++)
                {
                    for (int j = 0; j < sectorSize -1; j++)
                    {
                        // The block cells are (i, j), (i+1, j), (i, j+1) and (i+1, j+1), so
                        // waypoint indices run from 0 to sectorSize - 2 on each axis.
                        TryAddWaypoint(i,j,new [] { GetCell(i, j ), GetCell(i+1, j ), GetCell(i, j + 1), GetCell(i+1, j + 1) });
                    }
                }
                for (int i = 0; i < sectorSize - 1; i++)
                {
                    for (int j = 0; j < sectorSize -1; j++)
                    {
                        var waypoint = GetWaypoint(i,j);
                        if (waypoint != null)
                        {
                            // Slots 0 to 3 are +x, +z, -x and -z, so opposite slots are two apart,
                            // as with cell links.
                            waypoint.neighboors[0] = AddNeighboor(i + 1, j);
                            waypoint.neighboors[1] = AddNeighboor(i, j + 1);
                            waypoint.neighboors[2] = AddNeighboor(i - 1, j);
                            waypoint.neighboors[3] = AddNeighboor(i, j - 1);
                        }
                    }
                }
            }
        }
    }
}
