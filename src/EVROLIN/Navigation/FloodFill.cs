using System.Collections.Generic;
using System.Linq;

namespace EVROLIN.Navigation
{
    /// <summary>
    /// Finds every node reachable from a start node. With a sector, only nodes of that sector can
    /// be reached. A step into a neighbour needs it to be unblocked by anchors (when rtGrid is set)
    /// and to pass the optional predicate.
    /// </summary>
    public class FloodFill
    {
        public delegate void CellCollector(GridNodeID cellID);

        public delegate bool CellConnectedPredicate(GridNode currentCell, GridNode destinationCell);

        private readonly RuntimeGrid rtGrid;
        private readonly Grid.Sector sector;
        private bool ignoreBlockingAnchors;
        private List<NavigationAnchorComponentBase> anchorsToIgnore;
        private CellConnectedPredicate cellConnectedPredicate;

        private readonly HashSet<GridNode> openList = new HashSet<GridNode>();
        private readonly HashSet<GridNode> closedList = new HashSet<GridNode>();

        /// <summary>
        /// When no sector is given, rtGrid must be set, because GetCell then reads rtGrid.grid.
        /// </summary>
        public FloodFill(RuntimeGrid rtGrid = null, Grid.Sector sector = null)
        {
            this.rtGrid = rtGrid;
            this.sector = sector;
        }

        /// <param name="anchorsToIgnore">If not null, will ignore the flags of those specific blocking anchors.</param>
        /// <param name="ignoreBlockingAnchors">if true, will ignore all the blocking anchors in the grid</param>
        public void Initialize(CellConnectedPredicate cellConnectedPredicate = null, bool ignoreBlockingAnchors = false,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null)
        {
            this.anchorsToIgnore = anchorsToIgnore;
            this.cellConnectedPredicate = cellConnectedPredicate;
            this.ignoreBlockingAnchors = ignoreBlockingAnchors;
        }

        private GridNode GetCell(GridNodeID cellID)
        {
            // With a sector, ids from another sector give null, so the fill stops at the sector
            // border instead of crossing it.
            if (sector != null)
            {
                if (cellID.sectorId == sector.SectorID)
                    return sector.GetNode(cellID);
                return null;
            }

            return rtGrid.grid.GetCell(cellID);
        }

        /// <summary>
        /// Returns the number of distinct nodes visited, including start. Start must be non-null,
        /// and it is never checked against anchors or the predicate.
        /// </summary>
        public int Compute(GridNode start, CellCollector collector = null)
        {
            // The open and closed sets belong to the instance, so a collector must not call
            // Compute on the same instance while a fill is running.
            openList.Clear();
            closedList.Clear();
            openList.Add(start);

            while (openList.Count > 0)
            {
                // HashSet order is unspecified, so the visit order is neither breadth- nor
                // depth-first. Only the set of reached nodes is stable.
                GridNode current = openList.First();
                openList.Remove(current);

                // Add returns false for an already closed node, so the collector fires at most
                // once per node.
                if (closedList.Add(current))
                {
                    if (collector != null)
                        collector.Invoke(current.nodeID);
                }

                for (int i = 0; i < current.neighboors.Length; i++)
                {
                    GridNodeID neighboorID = current.neighboors[i];

                    // Check if the neighboorId is valid and points to a valid cell
                    if (neighboorID.IsValid())
                    {
                        GridNode neighboorCell = GetCell(neighboorID);

                        // Check the cell isn't visited yet
                        if (neighboorCell != null && !closedList.Contains(neighboorCell))
                        {
                            // If we have a runtime grid, we will check if the nextCell is blocking for this RTGrid
                            if (rtGrid == null ||
                                ignoreBlockingAnchors ||
                                !rtGrid.gridAnchors.IsBlockedByAnAnchor(neighboorCell.nodeID, anchorsToIgnore))
                            {
                                // The predicate gets the current node and the neighbour in that
                                // order, so a connection can be allowed in one direction only.
                                if (cellConnectedPredicate == null ||
                                    cellConnectedPredicate.Invoke(current, neighboorCell))
                                {
                                    // The nextCell is legit and we can visit it next.
                                    openList.Add(neighboorCell);
                                }
                            }
                        }
                    }
                }
            }

            return closedList.Count;
        }
    }
}
