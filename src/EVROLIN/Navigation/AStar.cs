/*
 * Runs a grid A* search over RuntimeGrid nodes. Per-node search state lives in arrays allocated
 * per grid sector on first touch and recycled through a pool. A caller first calls Initialize,
 * which returns the previous run's sector arrays to the pool, clears both predicates, resets
 * ignored anchors and optionally restricts the search space; predicates and extra ignored anchors
 * must be set after it. Compute then expands nodes from the start until one passes the destination
 * check, and BuildPath or GetGridDistance read the same per-node state afterwards. That state
 * survives until the next Initialize, so a second Compute without it still sees the earlier open
 * and closed marks.
 */
using System;
using System.Collections.Generic;
using Helpers;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Pool;

namespace EVROLIN.Navigation
{
    public class AStar
    {
        /// <summary>
        /// Adapts a single-node Predicate to ICanCrossPredicate; Invoke ignores origin and tests
        /// only the destination node.
        /// </summary>
        public class CanCrossLamdbaPredicate : ICanCrossPredicate
        {
            public Predicate<GridNodeID> predicate;

            public CanCrossLamdbaPredicate() => predicate = null;

            public CanCrossLamdbaPredicate(Predicate<GridNodeID> predicate)
            {
                this.predicate = predicate;
            }

            public bool Invoke(GridNodeID origin, GridNodeID destination)
            {
                return predicate.Invoke(destination);
            }
        }

        public interface ICanCrossPredicate
        {
            public bool Invoke(GridNodeID origin, GridNodeID destination);
        }

        /// <summary>
        /// Search state for one grid node; a sector's array holds one entry per cell, indexed by
        /// GridNodeID.nodeId. gScore is the weighted cost from the start, gridDistance the step
        /// count, fScore is gScore plus hScore, and previous links back toward the start for
        /// BuildPath.
        /// </summary>
        private struct AStarData
        {
            public float gScore;
            public int gridDistance;
            public float hScore;
            public float fScore;
            public GridNode previous;
            public bool isClosed;
            public bool isOpen;
            public bool isPartOfTheSearchSpace;

            /// <summary>
            /// Resets every field to the state of a freshly allocated entry; GetData calls it on
            /// each entry of an array taken from the pool.
            /// </summary>
            public void Initialize()
            {
                hScore = 0;
                fScore = 0;
                gScore = 0;
                gridDistance = 0;
                previous = null;
                isClosed = false;
                isOpen = false;
                isPartOfTheSearchSpace = false;
            }
        }

        // Memory allocations
        private readonly List<GridNode> openList = new List<GridNode>();

        /// <summary>
        /// Anchors whose blocking is ignored during neighbor checks; filled by Initialize,
        /// IgnoreAnchors and IgnoreStartNodeBlockingAnchors, and reset at the start of Initialize.
        /// </summary>
        private readonly Helpers.Collection.CompositeList<NavigationAnchorComponentBase> anchorsToIgnore =
            new Helpers.Collection.CompositeList<NavigationAnchorComponentBase>();

        private readonly List<NavigationAnchorComponentBase> blockingAnchorsOnStartingNode =
            new List<NavigationAnchorComponentBase>();

        /// <summary>
        /// Sector ids whose arrays were allocated or taken from the pool since the last Initialize;
        /// Initialize returns exactly these to sectorDataPool.
        /// </summary>
        private readonly List<int> sectorDataToRelease = new List<int>();

        private readonly List<AStarData[]> sectorDataPool = new List<AStarData[]>();

        /// <summary>
        /// These wrappers are static, so every AStar instance using the Predicate overload of
        /// SetPredicate shares them and sees the lambdas from the latest call.
        /// </summary>
        static readonly LamdbaPredicate<NavigationNode> staticDestinationReachPredicate =
            new LamdbaPredicate<NavigationNode>();

        static readonly CanCrossLamdbaPredicate staticCanCrossCellPredicate = new CanCrossLamdbaPredicate();

        private readonly RuntimeGrid rtGrid;
        /// <summary>
        /// One AStarData array per sector, null until GetData first touches that sector after an
        /// Initialize.
        /// </summary>
        private readonly AStarData[][] sectorData;

        private bool useLimitedSearchSpace;
        private bool ignoreBlockingAnchors;
        private CellFlags allowedCellFlags;


        public IPredicate<NavigationNode> destinationReachPredicate = null;
        public ICanCrossPredicate canCrossCellPredicate = null;

        /// <summary>
        /// Caches the method-group delegate once, so each Sort call reuses it instead of creating a
        /// new delegate.
        /// </summary>
        private Comparison<GridNode> comparisonDelegateForOpenList;

        // Debug
        static readonly ProfilerMarker markerCanPlayCardOnTarget = new ProfilerMarker($"{nameof(AStar)}.Compute");

        public AStar(RuntimeGrid rtGrid)
        {
            this.rtGrid = rtGrid;
            sectorData = new AStarData[rtGrid.grid.SectorCount][];
        }

        /// <summary>
        /// A null argument leaves the matching current predicate unchanged, unlike the interface
        /// overload below, which overwrites both.
        /// </summary>
        public void SetPredicate(Predicate<NavigationNode> destinationReachPredicate = null,
            Predicate<GridNodeID> canCrossCellPredicate = null)
        {
            if (destinationReachPredicate != null)
            {
                staticDestinationReachPredicate.predicate = destinationReachPredicate;
                this.destinationReachPredicate = staticDestinationReachPredicate;
            }

            if (canCrossCellPredicate != null)
            {
                staticCanCrossCellPredicate.predicate = canCrossCellPredicate;
                this.canCrossCellPredicate = staticCanCrossCellPredicate;
            }
        }

        /// <summary>
        /// Assigns both predicates directly, so passing null clears one.
        /// </summary>
        public void SetPredicate(IPredicate<NavigationNode> destinationReachPredicate = null,
            ICanCrossPredicate canCrossCellPredicate = null)
        {
            this.destinationReachPredicate = destinationReachPredicate;
            this.canCrossCellPredicate = canCrossCellPredicate;
        }

        public void Initialize(CellFlags allowedCellFlags, List<NavigationNode> searchSpace = null,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null,
            bool ignoreBlockingAnchors = false)
        {
            // Release previous sector data
            foreach (var sectorId in sectorDataToRelease)
            {
                // Arrays go back to the pool without being cleared; GetData reinitializes them
                // when it hands them out again.
                sectorDataPool.Add(sectorData[sectorId]);
                sectorData[sectorId] = null;
            }

            sectorDataToRelease.Clear();

            this.anchorsToIgnore.Reset();

            if (anchorsToIgnore != null && anchorsToIgnore.Count > 0)
            {
                this.anchorsToIgnore.AddToCompositeList(anchorsToIgnore);
            }

            // Predicates are cleared on every Initialize, so SetPredicate must be called after it.
            destinationReachPredicate = null;
            canCrossCellPredicate = null;

            this.allowedCellFlags = allowedCellFlags;

            useLimitedSearchSpace = false;
            this.ignoreBlockingAnchors = ignoreBlockingAnchors;

            if (searchSpace != null)
            {
                // Runs after the release above, so isPartOfTheSearchSpace is written into arrays
                // belonging to this run.
                LimitSearchSpace(searchSpace);
            }
        }

        public void IgnoreAnchors(IList<NavigationAnchorComponentBase> anchors)
        {
            anchorsToIgnore.AddToCompositeList(anchors);
        }

        /// <summary>
        /// Collects the anchors currently blocking the start node and adds them to the ignore set,
        /// so neighbor checks no longer treat those anchors as blocking.
        /// </summary>
        public void IgnoreStartNodeBlockingAnchors(GridNodeID startingNodeId)
        {
            blockingAnchorsOnStartingNode.Clear();
            rtGrid.gridAnchors.CollectBlockingAnchors(startingNodeId, blockingAnchorsOnStartingNode);

            if (blockingAnchorsOnStartingNode.Count > 0)
            {
                anchorsToIgnore.AddToCompositeList(blockingAnchorsOnStartingNode);
            }
        }

        /// <summary>
        /// Returns a reference, so callers write straight into the sector array. The first touch of
        /// a sector after Initialize takes the last pooled array and resets each entry, or
        /// allocates one sized to the sector's cell count, and records the sector for release.
        /// </summary>
        private ref AStarData GetData(GridNodeID cellID)
        {
            if (sectorData[cellID.sectorId] == null)
            {
                if (rtGrid.grid.GetSectorCellsCount(cellID.sectorId) > 0)
                {
                    if (sectorDataPool.Count == 0)
                    {
                        sectorData[cellID.sectorId] = new AStarData[rtGrid.grid.GetSectorCellsCount(cellID.sectorId)];
                    }
                    else
                    {
                        sectorData[cellID.sectorId] = sectorDataPool[^1];
                        sectorDataPool.RemoveAt(sectorDataPool.Count - 1);

                        for (int i = 0; i < sectorData[cellID.sectorId].Length; ++i)
                        {
                            sectorData[cellID.sectorId][i].Initialize();
                        }
                    }

                    sectorDataToRelease.Add(cellID.sectorId);
                }
                else
                {
                    Debug.LogError(
                        $"Sector {cellID.sectorId} cell count is 0. You are probably trying to access an unloaded sector");
                }
            }

            return ref sectorData[cellID.sectorId][cellID.nodeId];
        }

        /// <summary>
        /// Marks each listed node. With the flag set, Compute skips any neighbor that is not
        /// marked; the start node itself is never checked.
        /// </summary>
        private void LimitSearchSpace(List<NavigationNode> searchSpace)
        {
            useLimitedSearchSpace = true;

            foreach (var node in searchSpace)
            {
                GetData(node.GridNodeID).isPartOfTheSearchSpace = true;
            }
        }

        public bool IsPartOfTheSearchSpace(GridNode cell)
        {
            return !useLimitedSearchSpace || GetData(cell.nodeID).isPartOfTheSearchSpace;
        }

        private void AddToOpenList(GridNode cell)
        {
            GetData(cell.nodeID).isOpen = true;
            openList.Add(cell);
        }

        /// <summary>
        /// Orders by descending fScore, so after sorting the lowest fScore sits at the end.
        /// Example: fScores 5, 2, 8 sort to 8, 5, 2 and 2 is popped. Equal scores compare as 0, and
        /// List.Sort is unstable, so ties come out in no fixed order.
        /// </summary>
        private int ComparisonDelegateForOpenList(GridNode cell1, GridNode cell2)
        {
            if (GetData(cell1.nodeID).fScore == GetData(cell2.nodeID).fScore)
            {
                return 0;
            }
            else if (GetData(cell1.nodeID).fScore < GetData(cell2.nodeID).fScore)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Re-sorts the whole open list on each pop and takes the last, cheapest element; removing
        /// from the end avoids shifting the list. A node found already closed yields null, which
        /// Compute treats as corruption.
        /// </summary>
        private GridNode PopBestCandidateFromOpenList()
        {
            if (comparisonDelegateForOpenList == null)
            {
                comparisonDelegateForOpenList = ComparisonDelegateForOpenList;
            }

            openList.Sort(comparisonDelegateForOpenList);

            var bestCell = openList[^1];
            ref var cellData = ref GetData(bestCell.nodeID);

            cellData.isOpen = false;

            openList.RemoveAt(openList.Count - 1);

            if (cellData.isClosed)
            {
                Debug.LogError("Found a closed node in the open list");
                return null;
            }

            return bestCell;
        }

        /// <summary>
        /// Walks the previous links twice: first to count nodes, then to fill the list backward so
        /// index 0 is the start and the last index is end. Example: the chain end, B, start gives
        /// cellCount 3 and path [start, B, end].
        /// </summary>
        public List<NavigationNode> BuildPath(GridNode end)
        {
            // Compute how many cells are needed
            int cellCount = 0;

            GridNode current = end;

            while (current != null)
            {
                cellCount++;

                current = GetData(current.nodeID).previous;
            }

            // Build the path

            List<NavigationNode> path = ListPools.navigationCellPool.Get(cellCount);

            // Placeholders give the list cellCount slots so the backward pass can assign by index.
            for (int i = 0; i < cellCount; ++i)
            {
                path.Add(NavigationNode.invalid);
            }

            current = end;
            int b = cellCount - 1;

            while (current != null)
            {
                path[b] = new NavigationNode(rtGrid, current);
                b--;

                current = GetData(current.nodeID).previous;
            }

            return path;
        }

        /// <summary>
        /// A set destinationReachPredicate fully replaces the node comparison, and end is then not
        /// consulted. With neither a predicate nor an end node this never returns true, so Compute
        /// expands every reachable node and returns null.
        /// </summary>
        private bool CheckDestinationReach(GridNode currentNode, GridNode destinationNode)
        {
            if (destinationReachPredicate != null)
            {
                if (destinationReachPredicate.Invoke(new NavigationNode(rtGrid, currentNode)))
                {
                    return true;
                }
            }
            else if (destinationNode != null)
            {
                // Can stop if we reach the destination node
                if (currentNode.nodeID == destinationNode.nodeID)
                {
                    return true;
                }

                // Can stop if the current node is a waypoint and the destination node is one of its underlying cell
                if (currentNode.IsWaypoint() != destinationNode.IsWaypoint())
                {
                    if (currentNode is GridWaypoint currentWpt)
                    {
                        foreach (var underlyingCell in currentWpt.OccupiedCells)
                        {
                            if (underlyingCell.nodeID == destinationNode.nodeID)
                            {
                                return true;
                            }
                        }
                    }
                    else if (destinationNode is GridWaypoint destinationWpt)
                    {
                        foreach (var underlyingCell in destinationWpt.OccupiedCells)
                        {
                            if (underlyingCell.nodeID == currentNode.nodeID)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first expanded node that passes CheckDestinationReach, or null when the open
        /// list empties or is corrupted. A negative maxDist disables the step limit; closedList, if
        /// given, receives every expanded node in expansion order.
        /// </summary>
        public GridNode Compute(GridNode start, GridNode end = null, int maxDist = -1, List<GridNode> closedList = null)
        {
            using var profilerMarkerAScope = markerCanPlayCardOnTarget.Auto();

            openList.Clear();

            AddToOpenList(start);

            GetData(start.nodeID).isOpen = true;

            while (openList.Count > 0)
            {
                GridNode current = PopBestCandidateFromOpenList();

                if (current == null)
                {
                    Debug.LogError("The open list seems empty or corrupted");
                    return null;
                }

                // The node is closed before the goal test, so the returned node is also in
                // closedList.
                GetData(current.nodeID).isClosed = true;
                closedList?.Add(current);

                if (CheckDestinationReach(current, end))
                {
                    return current;
                }

                var neighbors = current.neighboors;
                int neighborsCount = current.neighboors.Length;

                for (int i = 0; i < neighborsCount; ++i)
                {
                    GridNodeID neighborID = neighbors[i];

                    if (!neighborID.IsValid())
                    {
                        continue;
                    }

                    var neighborCell = rtGrid.grid.GetNode(neighborID);

                    if (neighborCell == null)
                    {
                        continue;
                    }

                    ref AStarData neighborCellData = ref GetData(neighborID);

                    // A neighbor passes if it has the allowed flags, or if it is the end node
                    // itself and lacks ReservedDestination; a path can thus end on a cell that
                    // allowedCellFlags would otherwise exclude.
                    if (!(neighborCell.CheckFlags(rtGrid, allowedCellFlags) ||
                          (neighborCell == end && !neighborCell.HasFlag(rtGrid, CellFlags.ReservedDestination))))
                    {
                        continue;
                    }

                    // Closed nodes are never reopened, even if a cheaper route reaches them later.
                    if (neighborCellData.isClosed)
                        continue;

                    if (useLimitedSearchSpace && !neighborCellData.isPartOfTheSearchSpace)
                        continue;

                    // Blocking anchors in anchorsToIgnore do not block; ignoreBlockingAnchors
                    // turns the whole check off.
                    if (!ignoreBlockingAnchors && rtGrid.gridAnchors.IsBlockedByAnAnchor(neighborCell.nodeID,
                            anchorsToIgnore))
                        continue;

                    // Can the current cell reach the neighbor
                    if (canCrossCellPredicate != null)
                    {
                        if (!canCrossCellPredicate.Invoke(current.nodeID, neighborID))
                        {
                            continue;
                        }
                    }

                    // gridDistance counts steps from the start. Example: with maxDist 3 and
                    // current at 3 steps the neighbor would be at 4, so it is skipped.
                    int gridDistance = GetData(current.nodeID).gridDistance + 1;

                    if (maxDist >= 0 && gridDistance > maxDist)
                    {
                        continue;
                    }

                    float distance = (current.pos - neighborCell.pos).magnitude;

                    // A move that changes height costs double its straight-line length; a step of
                    // length 1.5 with a y change costs 3.
                    if (current.pos.y != neighborCell.pos.y)
                    {
                        distance *= 2;
                    }

                    float gScore = GetData(current.nodeID).gScore + distance;

                    // A node not yet open takes these values; an open one is updated only when
                    // this route is strictly cheaper.
                    if (!neighborCellData.isOpen || gScore < neighborCellData.gScore)
                    {
                        neighborCellData.gScore = gScore;
                        neighborCellData.gridDistance = gridDistance;
                        // The heuristic is straight-line distance to end. Without end it is 0, and
                        // the search orders by gScore alone.
                        neighborCellData.hScore = end != null ? (neighborCell.pos - end.pos).magnitude : 0;
                        neighborCellData.fScore = neighborCellData.gScore + neighborCellData.hScore;
                        neighborCellData.previous = current;

                        if (!neighborCellData.isOpen)
                        {
                            AddToOpenList(neighborCell);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Steps from the start recorded by the last Compute; 0 for a node the search never
        /// reached.
        /// </summary>
        public int GetGridDistance(GridNode node)
        {
            return GetData(node.nodeID).gridDistance;
        }

        public int GetGridDistance(GridNodeID nodeId)
        {
            return GetData(nodeId).gridDistance;
        }
    }
}
