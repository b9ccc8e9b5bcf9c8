/*
 * Abstract base for the nodes the grid routes through, single cells and multi-cell waypoints,
 * which share an id, a position and four neighbour id slots. Equality and hashing use only the
 * node id, so nodes work as keys in hash sets such as FloodFill's. Subclasses supply containment,
 * flag checks and drawing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.Navigation
{
    [Serializable]
    public abstract class GridNode
    {
        public enum Direction
        {
            Right,
            Forward,
            Left,
            Back,
            DirectionCount,
            Invalid
        }

        public enum DebugDrawStyle
        {
            Grid,
            Anchor,
            Node
        }

        public GridNodeID nodeID;
        public Vector3 pos;
        public GridNodeID[] neighboors;
        /// <summary>
        /// Unit axes in the same order as the Direction enum, which FindMatchingDirection relies on
        /// when it indexes this array by enum value.
        /// </summary>
        public static Vector3[] neighboorsDirection = { Vector3.right, Vector3.forward, Vector3.left, Vector3.back };

        public abstract bool IsInside(Vector3 pos, float cellSize, float verticalTolerance);
        public abstract GridCell GetClosestUnderlyingCell(Vector3 position);
        public abstract void DebugDraw(RuntimeGrid rtGrid, Color color,
            DebugDrawStyle debugDrawStyle = DebugDrawStyle.Grid);
        public abstract bool HasAnyFlags(RuntimeGrid rtGrid, CellFlags flags);
        public abstract bool CheckFlags(RuntimeGrid rtGrid, CellFlags allowedCellFlags);

        public abstract void GetUnderlyingCells(List<GridCell> cells);

        public abstract bool ContainNode(GridNodeID nodeID);

        public static Direction FindMatchingDirection(Vector3 direction, float matchTolerance = float.MaxValue)
        {
            // The tolerance is squared so it can be compared with squared distances. The default
            // value is left as is, so every direction passes the tolerance check.
            if (matchTolerance != float.MaxValue)
                matchTolerance *= matchTolerance;
            
            float bestDot = float.MaxValue;
            Direction bestResult = Direction.Invalid;

            // Picks the axis nearest the given vector. For example, (0.9, 0, 0.1) lies 0.02 from
            // right and stops early as a near-perfect match. Returns Invalid when no axis is
            // within tolerance.
            for (int i = 0; i < (int)Direction.DirectionCount; ++i)
            {
                float sqrMagnitude = (neighboorsDirection[i] - direction).sqrMagnitude;
                if (sqrMagnitude < bestDot && sqrMagnitude < matchTolerance)
                {
                    bestDot = sqrMagnitude;
                    bestResult = (Direction)i;

                    //Perfect match
                    if (sqrMagnitude < 0.1)
                        break;
                }
            }

            return bestResult;
        }

        public bool IsWaypoint()
        {
            return nodeID.IsValid() && nodeID.isWaypoint;
        }

        /// <summary>
        /// Tells if the cell is on the same Z or X axis that the current cell. Used mostly for battle where the grid
        /// is only supposed to move in a two directions for a unit
        /// </summary>
        public virtual bool IsAlignWith(GridNode otherNode)
        {
            // Coordinates are rounded to whole units first, so (2.4, y, 5) and (1.6, y, 9) share x
            // = 2 and count as aligned.
            return Mathf.Approximately(Mathf.Round(pos.x), Mathf.Round(otherNode.pos.x)) ||
                   Mathf.Approximately(Mathf.Round(pos.z), Mathf.Round(otherNode.pos.z));
        }

        public override bool Equals(object obj)
        {
            // Nodes of different runtime types are never equal, so a cell and a waypoint holding
            // the same id differ even though their hash codes match.
            if ((obj == null) || !GetType().Equals(obj.GetType()))
            {
                return false;
            }

            GridNode other = (GridNode)obj;
            return nodeID == other.nodeID;
        }


        public static bool operator ==(GridNode node1, GridNode node2)
        {
            // The casts to object avoid recursing into this operator. Two nulls are equal, and one
            // null against a node is not.
            if (((object)node1) == null)
                return ((object)node2) == null;
            return node1.Equals(node2);
        }

        public static bool operator !=(GridNode node1, GridNode node2)
        {
            return !(node1 == node2);
        }

        public override int GetHashCode()
        {
            return nodeID.GetHashCode();
        }

        public bool HasFlag(RuntimeGrid rtGrid, CellFlags flags)
        {
            return HasAnyFlags(rtGrid, flags);
        }

        public override string ToString()
        {
            return nodeID.ToString();
        }
    }
}
