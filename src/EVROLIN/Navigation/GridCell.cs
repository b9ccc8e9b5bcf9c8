/*
 * Represents one square of the navigation grid: a position, four neighbour ids and base flags that
 * are combined with the flags reported by the runtime grid's anchors each time flags are read.
 * Most methods either return the cell itself or, when compared with a waypoint, look at that
 * waypoint's underlying cells.
 */
using System.Collections.Generic;
using System;
using Drawing;
using UnityEngine;
using UnityEngine.Pool;

namespace EVROLIN.Navigation
{
    [Serializable]
    public class GridCell : GridNode
    {
        /// <summary>
        /// Flags stored on the cell itself; anchor-driven flags are never stored here but are added
        /// on each query by GetFlags.
        /// </summary>
        private CellFlags baseFlags;

        public override string ToString()
        {
            return $"CellID: [{nodeID}], Pos: -{pos}";
        }

        public GridCell(GridNodeID nodeID, Vector3 pos)
        {
            this.pos = pos;
            this.nodeID = nodeID;
            // All four neighbour slots start invalid, so flood fill and drawing skip them until
            // they are linked.
            neighboors = new[] { GridNodeID.invalid, GridNodeID.invalid, GridNodeID.invalid, GridNodeID.invalid };
        }

        public void AddBaseFlag(CellFlags flags) => baseFlags |= flags;

        public bool HasBaseFlag(CellFlags flags) => baseFlags.HasFlag(flags);

        public void RemoveBaseFlag(CellFlags flags) => baseFlags &= ~flags;

        public override bool CheckFlags(RuntimeGrid rtGrid, CellFlags allowedCellFlags)
        {
            // True only when every flag the cell currently has is in the allowed set: a cell with
            // A|B fails against allowed A, and a cell with no flags always passes.
            return (GetFlags(rtGrid) & allowedCellFlags) == GetFlags(rtGrid);
        }

        public bool HasAnyFlag(RuntimeGrid rtGrid)
        {
            return GetFlags(rtGrid) != 0;
        }

        public override bool HasAnyFlags(RuntimeGrid rtGrid, CellFlags flags)
        {
            return (GetFlags(rtGrid) & flags) != 0;
        }

        public string GetFlagsAsString(RuntimeGrid rtGrid)
        {
            return GetFlags(rtGrid).ToString();
        }

        private CellFlags GetFlags(RuntimeGrid rtGrid)
        {
            // Needs a non-null rtGrid, because the anchor flags are looked up on its gridAnchors
            // on every call.
            return baseFlags | rtGrid.gridAnchors.GetAdditionalCellFlags(nodeID);
        }

        public override bool IsInside(Vector3 pos, float cellSize, float verticalTolerance)
        {
            // The horizontal test is a square of side cellSize centred on the cell, and the height
            // test uses its own tolerance band.
            return Mathf.Abs(pos.x - this.pos.x) <= (cellSize / 2) &&
                   Mathf.Abs(pos.y - this.pos.y) <= verticalTolerance &&
                   Mathf.Abs(pos.z - this.pos.z) <= (cellSize / 2);
        }

        public override void DebugDraw(RuntimeGrid rtGrid, Color color,
            DebugDrawStyle debugDrawStyle = DebugDrawStyle.Grid)
        {
            using (Draw.ingame.InLocalSpace(rtGrid.transform))
            {
                Draw.ingame.SolidBox(pos, new Vector3(1.8f, 0.2f, 1.8f), color);
            }
        }
        
        public override void GetUnderlyingCells(List<GridCell> cells)
        {
            cells.Clear();
            cells.Add(this);
        }

        public override bool ContainNode(GridNodeID nodeID)
        {
            return this.nodeID == nodeID;
        }

        public override bool IsAlignWith(GridNode otherCell)
        {
            // Against a waypoint, the cell is aligned when it shares a rounded row or column with
            // any cell the waypoint covers. The pooled list goes back to the pool when the using
            // block exits, including on early return.
            if (otherCell.IsWaypoint())
            {
                using (CollectionPool<List<GridCell>, GridCell>.Get(out List<GridCell> allUnderlyingCells))
                {
                    otherCell.GetUnderlyingCells(allUnderlyingCells);
                    foreach (GridCell waypointUnderlyingCells in allUnderlyingCells)
                    {
                        if (base.IsAlignWith(waypointUnderlyingCells))
                            return true;
                    }

                    return false;
                }
            }

            return base.IsAlignWith(otherCell);
        }

        public override GridCell GetClosestUnderlyingCell(Vector3 position)
        {
            return this;
        }
    }
}
