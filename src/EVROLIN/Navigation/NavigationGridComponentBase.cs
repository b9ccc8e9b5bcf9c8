/*
 * Wraps a navigation grid as a Unity component. It maps world positions to grid-local cells
 * through the transform, runs path, flood-fill and distance-field searches on the shared aStar
 * object, and casts lines across cells to find where they stop. Each search runs in the same
 * order: aStar.Initialize with flags, search space and ignored anchors, then the extra ignore or
 * predicate calls, a search-space check on the start cell, and Compute. Its GridNode results are
 * wrapped as NavigationNode values bound to rtGrid. Clicks on the grid come from a
 * SelectableObject on the same GameObject and go either to selectables anchored on the clicked
 * cell or to onCellSelected. Update draws optional debug views of anchors, sector tiles and
 * waypoints, driven by flags that the toggle methods flip.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Pool;

namespace EVROLIN.Navigation
{
    /// <summary>
    /// navigationGrid, gridAnchors, rtGrid and aStar are protected and are read without null checks
    /// by the search, raycast, debug and OnDestroy code, so they must be assigned before any of
    /// these run. Only ToggleGridDisplay tests navigationGrid for null.
    /// </summary>
    public abstract class NavigationGridComponentBase : MonoBehaviour
    {

        /// <summary>
        /// By Default, this event is triggered only if there are no selectable object on the cell 
        /// </summary>
        [NonSerialized]
        public UnityEvent<NavigationNode> onCellSelected = new UnityEvent<NavigationNode>();

        protected Grid navigationGrid;
        public bool debugDrawAnchors = false;
        public bool debugDrawBlockingAnchors = false;

        /// <summary>
        /// Update, DrawBlockingAnchors, GetAllAnchorsFromSector and GetRandomCell query this
        /// container. IsBlockedByAnAnchor, FindClosestNodeFromPosition and
        /// HasAnchorIntersectingRaycast go through rtGrid.gridAnchors instead.
        /// </summary>
        protected AnchorContainerBase gridAnchors;

        protected RuntimeGrid rtGrid;
        /// <summary>
        /// One instance serves every search on this component, and each search calls Initialize
        /// first. The ignore lists and predicates set by one query therefore have to be set again
        /// by the next.
        /// </summary>
        protected AStar aStar;

        /// <summary>
        /// drawGrid and drawWaypoints are flipped by ToggleGridDisplay and ToggleWaypointsDisplay.
        /// drawGridDirty asks Update to show the sector tile objects once.
        /// </summary>
        private bool drawGrid;
        private bool drawWaypoints;
        private bool drawGridDirty = false;

        public Grid NavigationGrid => navigationGrid;
        public RuntimeGrid RtGrid => rtGrid;

        public float CellSize => navigationGrid.CellSize;

        private void Start()
        {
            // Clicks reach OnGridSelected only when a SelectableObject sits on the same
            // GameObject; otherwise this component never reacts to selection.
            if (TryGetComponent<SelectableObject>(out var selectableObject))
            {
                selectableObject.onSelect.AddListener(OnGridSelected);
            }
        }

        /// <summary>
        /// Static, so all grid components share one buffer. It is cleared before each use and
        /// filled again for every click.
        /// </summary>
        static readonly List<SelectableObject> selectableObjectsOnCell = new List<SelectableObject>();
        private void OnGridSelected(Vector2 cursorPos, Vector3 hitPos, GameObject gao)
        {
            // The cell is looked up from the 3D hit point with no navigation context, so the
            // waypoint choice comes from whatever UseWaypoints yields for null.
            var cell = FindNodeFromPosition(hitPos, null);
            if (cell.IsValid())
            {
                selectableObjectsOnCell.Clear();
                cell.FindAnchorsWithComponent<SelectableObject>(selectableObjectsOnCell);
                // remove all disabled
                selectableObjectsOnCell.RemoveAll((selectableObject) => !selectableObject.enabled);
                
                // The cell event fires only when no enabled selectable is anchored on the cell.
                // For example, one disabled door anchored there is removed above, so the cell
                // itself is reported as selected.
                if(selectableObjectsOnCell.Count == 0)
                {
                    onCellSelected.Invoke(cell);
                    return;
                }
                
                // Each remaining selectable receives the cursor and hit positions, and
                // onCellSelected is not raised for this click.
                foreach (var selectableObject in selectableObjectsOnCell)
                {
                    selectableObject.OnSelect(cursorPos, hitPos);
                }
            }
        }

        /// <summary>
        /// Membership is decided by the node's own IsOnRtGrid test against this component's runtime
        /// grid.
        /// </summary>
        public bool IsPartOfMyGrid(NavigationNode cell)
        {
            return cell.IsOnRtGrid(rtGrid);
        }

        public void AssignToMyGrid(ref NavigationNode cell)
        {
            cell.ChangeParentGrid(rtGrid);
        }

        public void AssignToMyGrid(List<NavigationNode> path)
        {
            // A null path is ignored; an empty one leaves the loop without work.
            if (path == null)
                return;
            for (int i = 0; i < path.Count; i++)
            {
                var cell = path[i];
                cell.ChangeParentGrid(rtGrid);
                // The re-parented local is stored back at the same index, so the list ends up
                // holding the updated entries. The ref overload above does the same for a single
                // node held by the caller.
                path[i] = cell;
            }
        }

        protected virtual void Update()
        {
            if (debugDrawAnchors || debugDrawBlockingAnchors)
            {
                // Every node of the grid is visited each frame while either anchor flag is set.
                // Nodes that have an anchor, or that are blocked, are drawn red if blocked and
                // green otherwise.
                foreach (var node in navigationGrid)
                {
                    bool blocking = gridAnchors.IsBlockedByAnAnchor(node.nodeID);
                    if ((debugDrawAnchors && gridAnchors.HasAnchor(node.nodeID)) ||
                       (debugDrawBlockingAnchors && blocking))
                    {
                        node.DebugDraw(rtGrid, blocking ? Color.red : Color.green, GridNode.DebugDrawStyle.Grid);
                    }
                }
            }

            if (drawGrid)
            {
                // Tile objects are shown once per request, and the dirty flag is cleared so later
                // frames skip this.
                if(drawGridDirty)
                {
                    foreach (var sector in navigationGrid.Sectors())
                        sector.ShowDebugTileGao(transform);
                    drawGridDirty = false;
                }

                // Flag displays are refreshed every frame while the grid view is on, so changes in
                // rtGrid show at once.
                foreach (var sector in navigationGrid.Sectors())
                    sector.UpdateFlagsDebugDisplay(RtGrid);
            }

            if (drawWaypoints)
            {
                foreach (var sector in navigationGrid.Sectors())
                    sector.DebugDrawWaypoints(rtGrid);
            }
        }

        public void DrawBlockingAnchors(Color color)
        {
            gridAnchors.DrawBlockingAnchors(color);
        }

        /// <summary>
        /// Returns every cell reached from startCell within maxDist. A negative maxDist is passed
        /// through unchanged to Compute. Returns null when the start lies outside the search space.
        /// </summary>
        public List<NavigationNode> FloodFill(NavigationNode startCell, 
            CellFlags allowedCellFlags,
            int maxDist = -1,
            bool ignoreBlockingAnchors = false,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null,
            List<NavigationNode> searchSpace = null,
            List<NavigationAnchorComponentBase> agents = null)
        {
            aStar.Initialize(allowedCellFlags, searchSpace, anchorsToIgnore, ignoreBlockingAnchors);
            // Unlike anchorsToIgnore, the agents list is passed through a separate IgnoreAnchors
            // call after Initialize; both lists end up ignored.
            aStar.IgnoreAnchors(agents);

            // Each search in this class makes this call with the start cell ID before computing.
            aStar.IgnoreStartNodeBlockingAnchors(startCell.GridNodeID);
            if (aStar.IsPartOfTheSearchSpace(startCell))
            {
                List<GridNode> result = new List<GridNode>();
                // With a null destination, Compute collects the cells it touches into result, and
                // that list becomes the fill.
                aStar.Compute(startCell, null, maxDist, result);

                List<NavigationNode> navResult = new List<NavigationNode>(result.Count);
                foreach (var resCell in result)
                {
                    // Each GridNode is wrapped with rtGrid so callers can read runtime flags and
                    // anchors through it.
                    navResult.Add(new NavigationNode(rtGrid, resCell));
                }
                return navResult;
            }

            return null;
        }

        /// <summary>
        /// No search space is given and the start cell is not checked, so this overload returns a
        /// list in every case and never null.
        /// </summary>
        public List<NavigationNode> FloodFill(NavigationNode startCell, 
            Predicate<GridNodeID> canCrossCellPredicate, // lambda version
            CellFlags allowedCellFlags,
            int maxDist = -1,
            bool ignoreBlockingAnchors = false,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null)
        {
            aStar.Initialize(allowedCellFlags, null, anchorsToIgnore, ignoreBlockingAnchors);

            aStar.IgnoreStartNodeBlockingAnchors(startCell.GridNodeID);
            // The typed null picks the SetPredicate overload for lambdas and clears any
            // destination predicate left from an earlier query, so only the crossing rule applies.
            aStar.SetPredicate((Predicate<NavigationNode>)null, canCrossCellPredicate);

            List<GridNode> result = new List<GridNode>();
            aStar.Compute(startCell, null, maxDist, result);

            List<NavigationNode> navResult = new List<NavigationNode>(result.Count);
            foreach (var resCell in result)
            {
                navResult.Add(new NavigationNode(rtGrid, resCell));
            }
            return navResult;
        }

        public List<NavigationNode> FloodFill(NavigationNode startCell,
            AStar.ICanCrossPredicate canCrossCellPredicate, // interface version
            CellFlags allowedCellFlags,
            int maxDist = -1,
            bool ignoreBlockingAnchors = false,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null)
        {
            aStar.Initialize(allowedCellFlags, null, anchorsToIgnore, ignoreBlockingAnchors);

            aStar.IgnoreStartNodeBlockingAnchors(startCell.GridNodeID);
            // Same as the lambda overload, but the typed nulls select the interface form of
            // SetPredicate.
            aStar.SetPredicate((Helpers.IPredicate<NavigationNode>)null, canCrossCellPredicate);

            List<GridNode> result = new List<GridNode>();
            aStar.Compute(startCell, null, maxDist, result);

            List<NavigationNode> navResult = new List<NavigationNode>(result.Count);
            foreach (var resCell in result)
            {
                navResult.Add(new NavigationNode(rtGrid, resCell));
            }
            return navResult;
        }

        public List<NavigationNode> FindPath(NavigationNode startCell, NavigationNode endCell, 
            CellFlags allowedCellFlags,
            List<NavigationNode> searchSpace = null,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null,
            bool ignoreBlockingAnchors = false,
            int maxDist = -1,
            List<NavigationAnchorComponentBase> agents = null,
            bool partialPathUntilDestination = false)
        {
            // Equal start and end return a one-cell path without running a search, so flags,
            // anchors and search space are not checked for that cell.
            if (startCell == endCell)
            {
                var path = new List<NavigationNode>();
                path.Add(startCell);
                return path;
            }
            aStar.Initialize(allowedCellFlags, searchSpace, anchorsToIgnore, ignoreBlockingAnchors);
            aStar.IgnoreAnchors(agents);

            aStar.IgnoreStartNodeBlockingAnchors(startCell.GridNodeID);
            // Anchors blocking the end cell are collected and added to the ignored set, so an
            // occupied destination can still be reached.
            if (partialPathUntilDestination)
            {
                // the destination may be occupied: the path reaches it, the caller trims the occupied end
                var destinationAnchors = new List<NavigationAnchorComponentBase>();
                endCell.CollectBlockingAnchors(destinationAnchors);
                aStar.IgnoreAnchors(destinationAnchors);
            }

            // Both ends must lie in the search space; otherwise, or when Compute finds nothing,
            // the result is null.
            if (aStar.IsPartOfTheSearchSpace(startCell) && aStar.IsPartOfTheSearchSpace(endCell))
            {
                var res = aStar.Compute(startCell, endCell, maxDist);
                if (res != null)
                {
                    // BuildPath turns the result of Compute into the ordered list of nodes that is
                    // returned.
                    return aStar.BuildPath(res);
                }
            }
            return null;
        }

        /// <summary>
        /// Find the shortest path starting from a given cell and with an end defined by a predicate.
        /// </summary>
        public List<NavigationNode> FindPathWithPredicate(NavigationNode startCell, 
            Predicate<NavigationNode> destinationReachPredicate, // lambda version
            CellFlags allowedCellFlags,
            GridNode heuristicDestination = null,
            int maxDist = -1,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null,
            List<NavigationNode> searchSpace = null,
            bool ignoreBlockingAnchors = false)
        {
            aStar.Initialize(allowedCellFlags, searchSpace, anchorsToIgnore, ignoreBlockingAnchors);

            aStar.IgnoreStartNodeBlockingAnchors(startCell.GridNodeID);
            // Only the destination predicate is set; the crossing predicate is reset to null, so
            // crossing falls back to flags and anchors.
            aStar.SetPredicate(destinationReachPredicate, (Predicate<GridNodeID>)null);
            
            if (aStar.IsPartOfTheSearchSpace(startCell))
            {
                // heuristicDestination may be null; it is passed to Compute where FindPath passes
                // its end cell.
                var res = aStar.Compute(startCell, heuristicDestination, maxDist);
                if (res != null)
                {
                    return aStar.BuildPath(res);
                }
            }
            
            return null;
        }

        /// <summary>
        /// Find the shortest path starting from a given cell and with an end defined by a predicate.
        /// </summary>
        public List<NavigationNode> FindPathWithPredicate(NavigationNode startCell,
            Helpers.IPredicate<NavigationNode> destinationReachPredicate, // interface version
            CellFlags allowedCellFlags,
            GridNode heuristicDestination = null,
            int maxDist = -1,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null,
            List<NavigationNode> searchSpace = null,
            bool ignoreBlockingAnchors = false)
        {
            aStar.Initialize(allowedCellFlags, searchSpace, anchorsToIgnore, ignoreBlockingAnchors);

            aStar.IgnoreStartNodeBlockingAnchors(startCell.GridNodeID);
            // Interface form of the predicate call above; the typed null selects the matching
            // overload.
            aStar.SetPredicate(destinationReachPredicate, (AStar.ICanCrossPredicate)null);

            if (aStar.IsPartOfTheSearchSpace(startCell))
            {
                var res = aStar.Compute(startCell, heuristicDestination, maxDist);
                if (res != null)
                {
                    return aStar.BuildPath(res);
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the grid distance of each cell reached from startCell into the caller's
        /// dictionary. The dictionary is not cleared, so keys from earlier calls that this search
        /// does not reach keep their old values.
        /// </summary>
        public void ComputeDistanceField(Dictionary<GridNodeID, int> distanceField,
            NavigationNode startCell,
            CellFlags allowedCellFlags,
            int maxDist = -1,
            bool ignoreBlockingAnchors = false,
            List<NavigationAnchorComponentBase> anchorsToIgnore = null,
            List<NavigationNode> searchSpace = null)
        {
            aStar.Initialize(allowedCellFlags, searchSpace, anchorsToIgnore, ignoreBlockingAnchors);

            aStar.IgnoreStartNodeBlockingAnchors(startCell.GridNodeID);

            if(aStar.IsPartOfTheSearchSpace(startCell))
            {
                // The list comes from Unity's CollectionPool and goes back to the pool when the
                // using block ends, so it must not escape this scope.
                using (CollectionPool<List<GridNode>, GridNode>.Get(out var touchedCellsCache))
                {
                    aStar.Compute(startCell, null, maxDist, touchedCellsCache);

                    foreach (var cell in touchedCellsCache)
                    {
                        // Distances are read from aStar right after Compute, before any other
                        // query can reinitialize it.
                        distanceField[cell.nodeID] = aStar.GetGridDistance(cell);
                    }
                }
            }
        }

        public GridNodeID Raycast(Vector3 startPos, Vector3 targetPos, Predicate<GridNodeID> canCrossCell = null, bool drawDebug = false, NavigationContext navigationContext = null)
        {
            // Both positions are snapped to nodes with the same context; if the target falls
            // outside the grid its node is invalid, which turns on the open-ended return in the
            // main Raycast.
            var startNode = FindNodeFromPosition(startPos, navigationContext);
            var targetNode = FindNodeFromPosition(targetPos, navigationContext);
            return Raycast(startPos, startNode, targetPos, targetNode, canCrossCell, drawDebug);
        }

        public GridNodeID Raycast(NavigationNode startCell, NavigationNode targetCell, Predicate<GridNodeID> canCrossCell = null, bool drawDebug = false)
        {
            // Node centres are used as the segment ends, so the line runs centre to centre.
            return Raycast(startCell.GetPosition(), startCell, targetCell.GetPosition(), targetCell, canCrossCell, drawDebug);
        }

        /// <summary>
        /// A single static wrapper shared by every instance. Its predicate field is overwritten
        /// before each use, and it keeps the last lambda assigned.
        /// </summary>
        static AStar.CanCrossLamdbaPredicate staticCanCrossCellPredicate = new AStar.CanCrossLamdbaPredicate(); // avoid garbaging
        public GridNodeID Raycast(Vector3 startPos, NavigationNode startCell, Vector3 targetPos, NavigationNode targetCell, Predicate<GridNodeID> canCrossCell = null, bool drawDebug = false)
        {
            AStar.CanCrossLamdbaPredicate canCrossCellPredicate = null;
            if (canCrossCell != null)
            {
                staticCanCrossCellPredicate.predicate = canCrossCell;
                canCrossCellPredicate = staticCanCrossCellPredicate;
            }

            // The cast routes the call to the interface overload that does the actual walk; a null
            // lambda stays null there.
            return Raycast(startPos, startCell, targetPos, targetCell, (AStar.ICanCrossPredicate)canCrossCellPredicate, drawDebug);
        }

        /// <summary>
        /// Holds the cells crossed by the last Raycast in visit order. It is cleared at the start
        /// of each call and is also used to skip cells already visited during the walk.
        /// </summary>
        private readonly List<GridNodeID> allIntersectingNodes = new List<GridNodeID>();
        /// <summary>
        /// Returns the last crossable cell when the line is stopped. When nothing stops it, the
        /// result is GridNodeID.invalid if the target node is valid, or the last cell walked if the
        /// target is invalid.
        /// </summary>
        public GridNodeID Raycast(Vector3 startPos, NavigationNode startNode, Vector3 targetPos, NavigationNode targetNode, AStar.ICanCrossPredicate canCrossCell = null, bool drawDebug = false)
        {
            var world = Drawing.Draw.ingame;
            allIntersectingNodes.Clear();

            // Start and target in the same cell return invalid at once, with nothing drawn or
            // collected.
            if (startNode == targetNode)
            {
                return GridNodeID.invalid;
            }

            if (drawDebug)
            {
                using (world.WithLineWidth(10))
                using (world.WithColor(Color.red))
                {
                    world.Arrow(startPos, targetPos);
                    world.SphereOutline(targetPos, 0.3f);
                }
            }

            // The walk runs in the component's local XZ plane, where node positions are compared
            // against the segment, so the world endpoints are brought into local space and their y
            // is dropped.
            Vector3 localPos = transform.InverseTransformPoint(startPos);
            Vector2 localStartPos = new Vector2(localPos.x, localPos.z);
            localPos = transform.InverseTransformPoint(targetPos);
            Vector2 localTargetPos = new Vector2(localPos.x, localPos.z);

            // The start is recorded first so its own edges are never checked by the crossing
            // predicate and it is never revisited.
            allIntersectingNodes.Add(startNode.GridNodeID);
            var targetNodeId = CollectIntersectingNode(startNode, canCrossCell, allIntersectingNodes, localStartPos, localTargetPos);

            if(drawDebug)
            {
                int i = 0;
                foreach (var cellID in allIntersectingNodes)
                {
                    var node = new NavigationNode(rtGrid, navigationGrid.GetNode(cellID));
                    // The stopping cell is drawn red and the others cyan. Labels show the visit
                    // order, which is depth-first and may differ from distance along the line.
                    node.DebugDraw(((targetNodeId != null) && (targetNodeId.nodeID == cellID)) ? Color.red : Color.cyan, GridNode.DebugDrawStyle.Grid);
                    world.Label3D(node.GetPosition(), UnityEngine.Quaternion.AngleAxis(90, Vector3.right), $"{i}", 1.0f);

                    i++;
                }
            }

            // A non-null result from the walk means a cell was found where the line cannot go on.
            if (targetNodeId != null)
            {
                return targetNodeId.nodeID;
            }
            else if(targetNode == NavigationNode.invalid)
            {
                // we reach the max dis without obstacle
                return allIntersectingNodes[allIntersectingNodes.Count-1];
            }

            return GridNodeID.invalid;
        }

        /// <summary>
        /// Walks depth-first across neighbours whose shared edge the segment crosses. It returns
        /// the current node when the line cannot go past it, or null when every branch runs out of
        /// new cells.
        /// </summary>
        private GridNode CollectIntersectingNode(GridNode node, AStar.ICanCrossPredicate canCrossNode, List<GridNodeID> intersectingCells, Vector2 localStartPos, Vector2 localTargetPos)
        {
            bool CanCrossAllNodes(List<GridNodeID> intersecting)
            {
                // With no predicate every crossing is allowed, so only the grid border can stop
                // the walk.
                if (canCrossNode == null)
                    return true;
                for (int i = 0; i < intersecting.Count; i++)
                {
                    var intersectingNode = intersecting[i];
                    // Cells already visited are skipped, so the step back toward a visited
                    // neighbour is not tested.
                    if (allIntersectingNodes.Contains(intersectingNode))
                        continue;
                    // The predicate is asked about the move from this node to each crossed
                    // neighbour; one refusal stops the line at this node.
                    if (!canCrossNode.Invoke(node.nodeID, intersectingNode))
                        return false;
                }
                return true;
            }

            using (CollectionPool<List<GridNodeID>, GridNodeID>.Get(out var newIntersectingCandidate))
            using (CollectionPool<List<GridNodeID>, GridNodeID>.Get(out var neighboorsIntersecting))
            {
                GetNeighboorsIntersectingSegment(node, localStartPos, localTargetPos, neighboorsIntersecting);

                // An invalid neighbour ID means the segment leaves through the grid's border, so
                // this node is returned as the stopping cell.
                if (!neighboorsIntersecting.Contains(GridNodeID.invalid) && CanCrossAllNodes(neighboorsIntersecting))
                {
                    foreach (var neighboorsIntersectingID in neighboorsIntersecting)
                    {
                        // Only unvisited neighbours are recorded and queued. This keeps the
                        // recursion finite, because each cell is expanded at most once.
                        if (!allIntersectingNodes.Contains(neighboorsIntersectingID))
                        {
                            allIntersectingNodes.Add(neighboorsIntersectingID);
                            newIntersectingCandidate.Add(neighboorsIntersectingID);
                        }
                    }

                    foreach (var neighboorsIntersectingID in newIntersectingCandidate)
                    {
                        var neighboor = navigationGrid.GetNode(neighboorsIntersectingID);
                        // A crossed neighbour ID with no node behind it also ends the walk at the
                        // current node.
                        if (neighboor == null)
                            return node;

                        var intersectingNodeID = CollectIntersectingNode(neighboor, canCrossNode, intersectingCells, localStartPos, localTargetPos);
                        if (intersectingNodeID != null)
                            return intersectingNodeID;
                    }
                    // Every branch ran out without a stop, so null is returned and the caller
                    // treats the line as unobstructed.
                    return null;
                }
                // Reached when the line leaves the grid or a crossing is refused.
                return node;
            }
        }

        /// <summary>
        /// Steps up to distanceInCells neighbours in one direction from startCell. It returns the
        /// last node reached when a neighbour is invalid or the crossing is refused, and
        /// GridNodeID.invalid when all steps succeed. With distance 0 the loop is skipped and
        /// invalid is returned.
        /// </summary>
        public GridNodeID ForwardRaycast(NavigationNode startCell, GridNode.Direction direction, int distanceInCells, AStar.ICanCrossPredicate canCrossCell = null)
        {
            GridNode node = startCell;
            for (int i = 0; i < distanceInCells; i++)
            {
                // The direction's integer value is used as the index into the neighbour array.
                var nextNodeId = node.neighboors[(int)direction];
                if(!nextNodeId.IsValid())
                {
                    return node.nodeID;
                }
                if (canCrossCell != null && !canCrossCell.Invoke(node.nodeID, nextNodeId))
                {
                    return node.nodeID;
                }
                node = navigationGrid.GetNode(nextNodeId);
            }
            return GridNodeID.invalid;
        }

        public void GetAllAnchorsFromSector(List<NavigationAnchorComponentBase> anchors, int sectorId)
        {
            gridAnchors.GetAllAnchorsFromSector(anchors, sectorId);
        }

        /// <summary>
        /// Walks the grid cells under a world-space segment and reports true as soon as a visited
        /// cell holds an anchor that the segment hits. The cells containing the two endpoints are
        /// never tested: the first step leaves the start cell, and the loop exits on reaching the
        /// end cell.
        /// </summary>
        public bool HasAnchorIntersectingRaycast(Vector3 startPos, Vector3 targetPos, List<NavigationNode> nodesToIgnore = null)
        {
            Vector3 localPos = transform.InverseTransformPoint(startPos);
            Vector3 localPos2 = transform.InverseTransformPoint(targetPos);

            // Cell coordinates are the floors of the local x and z divided by the cell size. For
            // example, with size 1, x = -0.2 gives column -1.
            Vector2Int startCell = new Vector2Int(Mathf.FloorToInt(localPos.x / navigationGrid.CellSize),
                Mathf.FloorToInt(localPos.z / navigationGrid.CellSize));
            Vector2Int endCell = new Vector2Int(Mathf.FloorToInt(localPos2.x / navigationGrid.CellSize),
                Mathf.FloorToInt(localPos2.z / navigationGrid.CellSize));

            // Steps are +1 or -1 per axis. When the end lies in the same column or row, that axis
            // gets -1.
            var step = new Vector2Int( (endCell.x > startCell.x) ? 1 : -1, (endCell.y > startCell.y) ? 1 : -1 );
            // Absolute per-axis lengths of the segment, used to turn distances into fractions of
            // the segment.
            var raycastSignedDistance = new Vector2(Mathf.Abs(localPos2.x - localPos.x), Mathf.Abs(localPos2.z - localPos.z));
            
            // The fraction of the segment needed to reach the first column boundary. For example,
            // with size 1, start x = 0.5, end x = 2.5 and step +1, this is (1 - 0.5) / 2 = 0.25.
            float tMaxX = (step.x > 0 ? (startCell.x + 1) * navigationGrid.CellSize - localPos.x : localPos.x - startCell.x * navigationGrid.CellSize) / raycastSignedDistance.x;
            float tMaxY = (step.y > 0 ? (startCell.y + 1) * navigationGrid.CellSize - localPos.z : localPos.z - startCell.y * navigationGrid.CellSize) / raycastSignedDistance.y;
            
            // The fraction of the segment spent crossing one full cell along each axis. For the
            // example above, 1 / 2 = 0.5.
            float tDeltaX = navigationGrid.CellSize / raycastSignedDistance.x;
            float tDeltaY = navigationGrid.CellSize / raycastSignedDistance.y;

            Vector2Int GetNextCell(Vector2Int currentCell)
            {
                // The axis whose next boundary comes sooner along the segment is stepped. Trace
                // from (0.5,0.5) to (2.5,1.5) with size 1: tMax is 0.25 for x and 0.5 for y, and
                // the walk visits (1,0), then (1,1), then reaches (2,1).
                if (tMaxX < tMaxY)
                {
                    tMaxX += tDeltaX;
                    currentCell.x += step.x;
                }
                else
                {
                    tMaxY += tDeltaY;
                    currentCell.y += step.y;
                }
                return currentCell;
            }

            Vector2Int currentCell = GetNextCell(startCell);
            while(currentCell != endCell)
            {
                // Leaving the range between the two cells on either axis ends the walk without a
                // hit.
                if ((step.x > 0 && currentCell.x > endCell.x)
                    || (step.x < 0 && currentCell.x < endCell.x)
                    || (step.y > 0 && currentCell.y > endCell.y)
                    || (step.y < 0 && currentCell.y < endCell.y))
                {
                    break;
                }

                // Coordinates that TryGetCell cannot resolve return null and are passed over, and
                // the walk goes on.
                var cellID = navigationGrid.TryGetCell(currentCell.x, currentCell.y);
                if(cellID != null)
                {
                    bool checkCell = true;
                    if(nodesToIgnore != null)
                    {
                        foreach (var nodeToIgnore in nodesToIgnore)
                        {
                            // A cell is skipped when any of the nodes to ignore contains it.
                            if(nodeToIgnore.ContainNode(cellID.nodeID))
                            {
                                checkCell = false;
                                break;
                            }
                        }
                    }

                    // The intersection test is given the original world points, not the local
                    // ones.
                    if (checkCell && rtGrid.gridAnchors.HasAnchorIntersectingRay(cellID.nodeID, startPos, targetPos))
                    {
                        return true;
                    }
                }

                currentCell = GetNextCell(currentCell);
            }
            
            return false;
        } 

        public Vector3 GetCenter(ushort sectorID)
        {
            // Grid-local sector points are converted to world space through this transform.
            return transform.TransformPoint(navigationGrid.GetCenter(sectorID));
        }

        public Vector3 GetLowerBound(ushort sectorID)
        {
            return transform.TransformPoint(navigationGrid.GetLowerBound(sectorID));
        }

        public float GetBiggestExtent(ushort sectorID)
        {
            // Returned in grid units as given by the grid; the transform's scale is not applied.
            return navigationGrid.GetBiggestExtent(sectorID);
        }

        public NavigationNode GetNavigationNode(GridNodeID cellID)
        {
            // The node is looked up by ID and wrapped with rtGrid, whatever the lookup returns.
            return new NavigationNode(rtGrid, navigationGrid.GetNode(cellID));
        }

        public bool IsBlockedByAnAnchor(GridNodeID cellID)
        {
            return rtGrid.gridAnchors.IsBlockedByAnAnchor(cellID);
        }

        /// <summary>
        /// Adds the neighbour behind each cell edge that the segment crosses. Edge i runs from
        /// corner i to corner i+1 and is paired with neighboors[i], so the corner order fixes which
        /// neighbour each edge means.
        /// </summary>
        private void GetNeighboorsIntersectingSegment(GridNode node, Vector2 start, Vector2 end, List<GridNodeID> intersectingNeighboors)
        {
            (Vector2, Vector2) Expand(Vector2 v1, Vector2 v2, float amount)
            {
                // Each edge is lengthened by a tiny amount at both ends. A segment passing exactly
                // through a corner then still counts as crossing the edges that meet there.
                var dir = (v2 - v1).normalized * amount;
                return (v1 - dir, v2 + dir);
            }

            float cellSize = navigationGrid.CellSize;
            // Waypoint nodes are treated as twice the cell size wide.
            if (node.nodeID.isWaypoint)
                cellSize *= 2;

            using (CollectionPool<List<Vector2>, Vector2>.Get(out var cellBoundaries))
            {
                // The corners are listed as +x-z, +x+z, -x+z, -x-z. For example, a size-1 cell at
                // (2,3) has corners (2.5,2.5), (2.5,3.5), (1.5,3.5), (1.5,2.5).
                cellBoundaries.Add(new Vector2(node.pos.x + cellSize / 2, node.pos.z - cellSize / 2));
                cellBoundaries.Add(new Vector2(node.pos.x + cellSize / 2, node.pos.z + cellSize / 2));
                cellBoundaries.Add(new Vector2(node.pos.x - cellSize / 2, node.pos.z + cellSize / 2));
                cellBoundaries.Add(new Vector2(node.pos.x - cellSize / 2, node.pos.z - cellSize / 2));

                for (int i = 0; i < node.neighboors.Length; i++)
                {
                    var boundA = cellBoundaries[i];
                    var boundB = cellBoundaries[(i + 1) % cellBoundaries.Count];

                    (var boundA2, var boundB2) = Expand(boundA, boundB, 0.00001f);

                    if (LineUtil.IntersectLineSegments2D(start, end, boundA2, boundB2, out Vector2 intersection))
                    {
                        // The neighbour ID is added even when invalid; CollectIntersectingNode
                        // reads that as leaving the grid.
                        intersectingNeighboors.Add(node.neighboors[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the grid for a random cell that passes the filter below. Returns
        /// NavigationNode.invalid when the grid yields none.
        /// </summary>
        public NavigationNode GetRandomCell(CellFlags allowedFlags, List<GridNode> excludedCells = null, ushort sectorId = ushort.MaxValue, System.Random randomGenerator = null, int sectorBorderOffset = 0)
        {
            var result = navigationGrid.GetRandomCell((cell) =>
            {
                // A cell is rejected when its runtime flags fail the allowed set, when an anchor
                // blocks it, or when it matches an entry in excludedCells.
                if (!cell.CheckFlags(rtGrid, allowedFlags))
                    return false;
                if (gridAnchors.IsBlockedByAnAnchor(cell.nodeID))
                    return false;
                if (excludedCells != null)
                {
                    // The excluded list is scanned in full for each candidate cell, using == for
                    // comparison.
                    var found = excludedCells.Find((c) => c == cell);
                    if (found != null)
                        return false;
                }
                return true;
            }, sectorId, randomGenerator, sectorBorderOffset);
            if (result != null)
                return new NavigationNode(rtGrid, result);
            return NavigationNode.invalid;
        }

        public NavigationNode FindNodeFromPosition(Vector3 pos, NavigationContext navigationContext = null)
        {
            // The position is brought into grid-local space first. A null result from the grid
            // becomes NavigationNode.invalid.
            var node = navigationGrid.FindCellFromPosition(transform.InverseTransformPoint(pos), navigationContext.UseWaypoints());
            if (node == null)
                return NavigationNode.invalid;
            return new NavigationNode(rtGrid, node);
        }

        public NavigationNode FindWaypointFromPosition(Vector3 pos)
        {
            // Same lookup as FindNodeFromPosition, but waypoints are always requested.
            var node = navigationGrid.FindCellFromPosition(transform.InverseTransformPoint(pos), true);
            if (node == null)
                return NavigationNode.invalid;
            return new NavigationNode(rtGrid, node);
        }

        public NavigationNode FindClosestNodeFromPosition(Vector3 pos, NavigationContext navigationContext, bool excludeBlockingAnchors = true)
        {
            // When excludeBlockingAnchors is false the predicate accepts every cell, so the
            // nearest cell wins even if it is blocked.
            var node = navigationGrid.FindClosestNodeFromPosition(
                transform.InverseTransformPoint(pos), 
                (cell) => ((!excludeBlockingAnchors) || (!rtGrid.gridAnchors.IsBlockedByAnAnchor(cell.nodeID))), 
                navigationContext.UseWaypoints());
            if (node == null)
                return NavigationNode.invalid;
            return new NavigationNode(rtGrid, node);
        }

        public NavigationNode FindClosestNodeFromPosition(Vector3 pos, NavigationContext navigationContext, Predicate<GridNode> predicate)
        {
            var node = navigationGrid.FindClosestNodeFromPosition(
                transform.InverseTransformPoint(pos),
                predicate, navigationContext.UseWaypoints());
            if (node == null)
                return NavigationNode.invalid;
            return new NavigationNode(rtGrid, node);
        }

        public List<NavigationNode> GetAdjancentCells(GridNode cell, int dist, 
            DistanceAlgorithm distanceAlgorithm = DistanceAlgorithm.ManhatanDistance)
        {
            System.Collections.Generic.List<NavigationNode> adjancentCells = new System.Collections.Generic.List<NavigationNode>();
            // The grid reports each cell through the callback, which wraps it with rtGrid; the
            // order is whatever the grid reports.
            navigationGrid.GetAdjancentCells(cell, dist, (a) => adjancentCells.Add(new NavigationNode(rtGrid, a)), distanceAlgorithm);
            return adjancentCells;
        }

        public List<NavigationNode> GetAlignedCells(GridNode cell, int dist, GridNode.Direction direction)
        {
            System.Collections.Generic.List<NavigationNode> result = new System.Collections.Generic.List<NavigationNode>();
            navigationGrid.GetAlignedCells(cell, dist, (a) => result.Add(new NavigationNode(rtGrid, a)), direction);
            return result;
        }

        public float ComputeManhatanDistance(GridNode cell1, GridNode cell2, DistanceUnit unit)
        {
            return navigationGrid.ComputeManhatanDistance(cell1, cell2, unit);
        }

        public float ComputeChessBoardDistance(GridNode cell1, GridNode cell2, DistanceUnit unit)
        {
            return navigationGrid.ComputeChessBoardDistance(cell1, cell2, unit);
        }

        public void CollectAlignedCells(GridNode cell, int dist, GridNode.Direction direction, ICollection<NavigationNode> alignedCells)
        {
            // Appends to the caller's collection without clearing it.
            navigationGrid.GetAlignedCells(cell, dist, (a) => alignedCells.Add(new NavigationNode(rtGrid, a)), direction);
        }

        public List<NavigationNode> GetAllCellsFromSector(GridNode cell)
        {
            System.Collections.Generic.List<NavigationNode> sectorCells = new System.Collections.Generic.List<NavigationNode>();
            // The sector is taken from the given cell's ID, and each cell of that sector is
            // wrapped with rtGrid.
            navigationGrid.GetAllCellsFromSector(cell.nodeID.sectorId, (a) => sectorCells.Add(new NavigationNode(rtGrid, a)));
            return sectorCells;
        }

        protected void RequestGridDisplay()
        {
            // Only marks the tiles to be shown; they appear on the next Update while drawGrid is
            // on.
            drawGridDirty = true;
        }

        public void ToggleGridDisplay()
        {
            drawGrid = !drawGrid;
            if (drawGrid)
            {
                RequestGridDisplay();
            }
            else
            {
                // Turning the grid view off hides the tiles at once. The null check lets this run
                // before a grid is assigned.
                if (navigationGrid != null)
                {
                    foreach (var sector in navigationGrid.Sectors())
                        sector.HideDebugTileGao();
                }
            }
        }

        protected void ToggleWaypointsDisplay()
        {
            drawWaypoints = !drawWaypoints;
        }

        private void OnDestroy()
        {
            // Tile objects are hidden when the component is destroyed, so they do not stay visible
            // after it.
            foreach (var sector in navigationGrid.Sectors())
                sector.HideDebugTileGao();
        }
    }
}
