/*
 * Groups several grid cells into one larger node placed at the average horizontal position of its
 * cells and at the height of the highest of them. Flag queries fan out to the underlying cells:
 * HasAnyFlags needs any cell to match and CheckFlags needs every cell to pass. Alignment with a
 * plain cell is also checked cell by cell, and flatness counts how many cells sit at the top
 * height.
 */
using System.Collections.Generic;
using System;
using Drawing;
using UnityEngine;
using UnityEngine.Pool;

namespace EVROLIN.Navigation
{
    [Serializable]
    public class GridWaypoint : GridNode
    {
        private readonly GridCell[] underlyingCells;
        /// <summary>
        /// How many of the underlying cell are on the goal height
        /// </summary>
        public int flatness = 0;

        public GridWaypoint(GridNodeID nodeID, params GridCell[] cells)
        {
            pos = Vector3.zero;
            // Starting at float.MinValue makes the first cell set the goal height, with flatness
            // 1.
            float goalHeight = float.MinValue;

            foreach (GridCell cell in cells)
            {
                pos += cell.pos;
                // A cell at the current top height raises flatness, and a higher cell resets it.
                // For example, heights 0, 1, 1, 0.5 give a goal height of 1 and flatness 2.
                if (IsSameHeight(goalHeight, cell))
                    flatness++;
                else if (cell.pos.y > goalHeight)
                { 
                    goalHeight = cell.pos.y;
                    flatness = 1;
                }
            }
            pos /= cells.Length;
            // The horizontal position is the mean of the cells, but the height is the highest
            // cell's, which IsAtReferenceHeight later compares against.
            pos.y = goalHeight;

            this.nodeID = nodeID;
            underlyingCells = cells;
            neighboors = new[] { GridNodeID.invalid, GridNodeID.invalid, GridNodeID.invalid, GridNodeID.invalid };
        }

        /// <summary>
        /// The height is a pivot since there is no flatness check in the construction of the grid. The pivot allow us to
        /// specify that a waypoint is at the same height as another cell, and thus offer the possibility to move on the
        /// waypoint from the said cell.
        /// </summary>
        /// <param name="cell"></param>
        /// <returns></returns>
        private bool IsAtReferenceHeight(GridNode cell)
        {
            return Mathf.Approximately(cell.pos.y, pos.y);
        }

        private bool IsSameHeight(float referenceHeight, GridNode cell)
        {
            return Mathf.Approximately(cell.pos.y, referenceHeight);
        }

        /// <summary>
        /// Returns the stored array itself, so changes made to it change this waypoint.
        /// </summary>
        public GridCell[] OccupiedCells => underlyingCells;


        public override void DebugDraw(RuntimeGrid rtGrid, Color color,
            DebugDrawStyle debugDrawStyle = DebugDrawStyle.Grid)
        {
            using (Draw.ingame.InLocalSpace(rtGrid.transform))
            using (Draw.ingame.WithColor(color))
            {
                Vector3 waypointUpPos = pos + Vector3.up * 0.25f;
                if (debugDrawStyle == DebugDrawStyle.Grid || debugDrawStyle == DebugDrawStyle.Node)
                {
                    foreach (GridCell cell in underlyingCells)
                    {
                        // Draws a 90-degree wedge of radius 0.75 from the raised centre toward
                        // each underlying cell that is at the waypoint's height.
                        if (IsAtReferenceHeight(cell))
                        {
                            Vector3 dir = cell.pos - waypointUpPos;
                            dir.y = 0;
                            dir = dir.normalized * 0.75f;
                            Vector3 posA = Quaternion.AngleAxis(-45, Vector3.up) * dir;
                            Vector3 posB = Quaternion.AngleAxis(45, Vector3.up) * dir;
                            Draw.ingame.SolidArc(waypointUpPos, waypointUpPos + posA, waypointUpPos + posB);
                        }
                    }

                    if (debugDrawStyle == DebugDrawStyle.Grid)
                        using (Draw.ingame.WithLineWidth(5f))
                        {
                            foreach (GridNodeID neighboor in neighboors)
                            {
                                if (neighboor.IsValid())
                                {
                                    // Neighbour ids are resolved as waypoints through the runtime
                                    // grid before an arrow is drawn to each one.
                                    GridWaypoint neighboorCell = rtGrid.grid.GetWaypoint(neighboor);
                                    Draw.ingame.Arrow(waypointUpPos, neighboorCell.pos + Vector3.up * 0.25f);
                                }
                            }
                        }
                }
                else if (debugDrawStyle == DebugDrawStyle.Anchor)
                {
                    // Anchor style draws a single flat 3.8 by 3.8 box instead of the per-cell
                    // wedges and arrows.
                    Draw.ingame.SolidBox(waypointUpPos, new Vector3(3.8f, 0.2f, 3.8f), color);
                }
            }
        }

        public override bool HasAnyFlags(RuntimeGrid rtGrid, CellFlags flags)
        {
            // One underlying cell carrying any of the flags is enough.
            foreach (GridCell c in underlyingCells)
            {
                if (c.HasAnyFlags(rtGrid, flags))
                    return true;
            }

            return false;
        }

        public override bool IsInside(Vector3 pos, float cellSize, float verticalTolerance)
        {
            // The same square-and-band test as a single cell, but centred on the averaged position
            // and the goal height.
            return Mathf.Abs(pos.x - this.pos.x) <= (cellSize / 2) &&
                   Mathf.Abs(pos.y - this.pos.y) <= verticalTolerance &&
                   Mathf.Abs(pos.z - this.pos.z) <= (cellSize / 2);
        }

        public override bool CheckFlags(RuntimeGrid rtGrid, CellFlags allowedCellFlags)
        {
            // Every underlying cell must pass, so one failing cell rejects the whole waypoint.
            foreach (GridCell c in underlyingCells)
            {
                if (!c.CheckFlags(rtGrid, allowedCellFlags))
                    return false;
            }

            return true;
        }

        public override void GetUnderlyingCells(List<GridCell> cells)
        {
            cells.Clear();
            foreach (GridCell c in underlyingCells)
                cells.Add(c);
        }
        
        public override bool ContainNode(GridNodeID nodeID)
        {
            // Matches its own id or the id of any cell it covers.
            if (nodeID == this.nodeID)
                return true;

            foreach (GridCell gridCell in underlyingCells)
            {
                if (gridCell.nodeID == nodeID)
                    return true;
            }

            return false;
        }

        public override bool IsAlignWith(GridNode otherCell)
        {
            // Two waypoints compare their centres directly; against a plain cell, the waypoint is
            // aligned if any of its cells is.
            if (otherCell.IsWaypoint())
                return base.IsAlignWith(otherCell);
            using (CollectionPool<List<GridCell>, GridCell>.Get(out List<GridCell> allUnderlyingCells))
            {
                GetUnderlyingCells(allUnderlyingCells);
                foreach (GridCell waypointUnderlyingCells in allUnderlyingCells)
                {
                    if (waypointUnderlyingCells.IsAlignWith(otherCell))
                        return true;
                }

                return false;
            }
        }

        public override GridCell GetClosestUnderlyingCell(Vector3 position)
        {
            GridCell closestCell = null;
            float closestCellDistanceSqr = float.MaxValue;

            foreach (GridCell cell in underlyingCells)
            {
                // Squared distance avoids a square root. On a tie the earlier cell is kept, and
                // null is returned when there are no cells.
                float distSqr = Vector3.SqrMagnitude(cell.pos - position);
                if (distSqr < closestCellDistanceSqr)
                {
                    closestCellDistanceSqr = distSqr;
                    closestCell = cell;
                }
            }

            return closestCell;
        }
    }
}
