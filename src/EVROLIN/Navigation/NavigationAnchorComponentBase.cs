/*
 * Ties a scene object to the navigation grid. It finds its grid among its parents, registers
 * itself on the node under its position and, unless static, follows that node as it moves,
 * shifting its registration from node to node. A blocking anchor also carries a box, sized by its
 * blocking mode and context, that is used for drawing and for ray tests in the node's local space.
 * Subclasses receive enter, exit and cell-mate callbacks and can react to deactivation.
 */
using Drawing;
using UnityEngine.Serialization;

namespace EVROLIN.Navigation
{
    using System;
    using UnityEngine;

    public abstract class NavigationAnchorComponentBase : MonoBehaviour
    {
        /// <summary>
        /// Each value is the blocking height in metres, which GetHeight reads directly.
        /// </summary>
        public enum BlockingMode
        {
            NoneBlocking = 0, 
            Blocking1Meter = 1,
            Blocking2Meters = 2,
            Blocking4Meters = 4,
        }

        protected const string anchorConfigTab = "Anchor Configuration";
        protected const string debugTab = "Debug";

        protected NavigationNode currentNode = NavigationNode.invalid;
        /// <summary>
        /// The last valid node the anchor was on, kept so CurrentCell still has an answer after the
        /// anchor leaves the grid.
        /// </summary>
        private NavigationNode previousCell = NavigationNode.invalid;
        /// <summary>
        /// Blocking box in the node's local space, rebuilt by ComputeBounds and left unchanged
        /// while the anchor is not blocking.
        /// </summary>
        private Bounds bounds;

        [SerializeField] protected BlockingMode blockingMode = BlockingMode.Blocking2Meters;
        protected NavigationGridComponentBase navigationGridComponent;
        [SerializeField] private bool optional;
        [SerializeField] protected bool staticAnchor;
        [SerializeField] protected CellFlags additionalFlags;
        [SerializeField] protected CellFlags additionalFlagsWhenBlocking;
        
        [System.NonSerialized] public bool drawAnchor = false;
        public Color drawAnchorColor = Color.white;
        
        /// <summary>
        /// Inspector value of blockingMode, captured in OnValidate so that
        /// RestoreOriginalBlockingMode can undo changes made at runtime.
        /// </summary>
        [SerializeField]private BlockingMode originalBlockingMode;

        public abstract NavigationContext NavigationContext { get; }
        
        public NavigationGridComponentBase NavigationGridComponent => navigationGridComponent;

        /// <summary>
        /// Falls back to the previous node while the current one is invalid.
        /// </summary>
        public NavigationNode CurrentCell => currentNode.IsValid() == false ? previousCell : currentNode;

        public bool IsBlocking => blockingMode != BlockingMode.NoneBlocking;

        public BlockingMode GetBlockingMode() => blockingMode;

        public float GetHeight() => (float)blockingMode;

        public CellFlags AdditionalFlags => additionalFlags;

        public CellFlags AdditionalFlagsWhenBlocking => additionalFlagsWhenBlocking;

        public bool StaticAnchor => staticAnchor;

        /// <summary>
        /// Function called when this anchor is added to a new CellAnchor
        /// </summary>
        /// <param name="anchor"></param>
        /// <param name="nodeID"></param>
        /// <returns>
        /// True means that we don't need to check if the NewAnchor is still on the same cell.
        /// False will trigger a verification the next anchor is still on this cell or not.
        /// </returns>
        public virtual bool OnEnterCell(NavigationAnchorComponentBase anchor, GridNodeID nodeID)
        {
            return false;
        }

        /// <summary>
        /// Function called when this anchor will move at newCell and thus, leaving this anchor
        /// </summary>
        /// <param name="anchor"></param>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public virtual bool OnExitCell(NavigationAnchorComponentBase anchor, GridNodeID nodeID)
        {
            return false;
        }

        public virtual void OnNewCellMate(NavigationAnchorComponentBase anchor)
        {
        }

        public virtual void OnCellMateGone(NavigationAnchorComponentBase anchor)
        {
        }

        protected virtual void OnDeactivated()
        {
        }

        private void OnValidate()
        {
            // Unity editor callback, run when inspector values change; SetBlockingMode does not
            // trigger it, so runtime changes stay revertible.
            originalBlockingMode = blockingMode;
        }

        protected void Initialize()
        {
            navigationGridComponent = GetComponentInParent<NavigationGridComponentBase>();
            // Bounds are computed before the grid check, so they exist even when no grid is found.
            ComputeBounds();

            if (!navigationGridComponent)
            {
                Debug.LogError("Couldn't find a NavigationGrid");
                return;
            }

            // The anchor is registered only if a node exists under its position. Otherwise a
            // warning is logged unless the anchor is optional, and UpdateAnchor searches again
            // later.
            currentNode = navigationGridComponent.FindNodeFromPosition(transform.position, NavigationContext);
            if (currentNode.IsValid())
            {
                currentNode.AddAnchor(this);
            }
            else
            {
                if (!optional)
                {
                    Debug.LogWarning($"The Anchor of {gameObject.name} is not on the navigation grid");
                }
            }
        }

        protected void ComputeBounds()
        {
            
            if (IsBlocking)
            {
                // The footprint is 3 by 3 for contexts using waypoints and 1 by 1 otherwise. For
                // example, Blocking2Meters in a small context gives extents (0.5, 1, 0.5) with the
                // centre raised to y = 1, so the box's bottom sits at the node's origin height.
                float halfSize = NavigationContextExtension.UseWaypoints(this.NavigationContext) ? 1.5f : 0.5f;
                float halfHeight = GetHeight() / 2;
                bounds.extents = new Vector3(halfSize, halfHeight, halfSize);
                bounds.center = new Vector3(0, halfHeight, 0);
            }
        }

        public void RestoreOriginalBlockingMode()
        {
            blockingMode = originalBlockingMode;
        }

        public void SetBlockingMode(BlockingMode newBlockingMode)
        {
            blockingMode = newBlockingMode;
            // After the bounds are rebuilt, the current node's anchor flags are refreshed so the
            // new mode applies to that node.
            ComputeBounds();

            if (currentNode.IsValid())
            {
                currentNode.RefreshAnchorsFlags();
            }
        }

        /// <summary>
        /// Update for the cell in the navigation path helping you
        /// to navigate your anchor cell to cell in the grid
        /// </summary>
        /// <param name="newCell"></param>
        public void SetCell(NavigationNode newCell)
        {
            if (staticAnchor)
            {
                Debug.LogError("You are trying to move a static Anchor");
                return;
            }

            // Only a different node causes a move, and the anchor is removed from the old node
            // before it is added to the new one.
            if (newCell != currentNode)
            {
                if (currentNode.IsValid())
                {
                    currentNode.RemoveAnchor(this);
                }

                currentNode = newCell;
                currentNode.AddAnchor(this);
            }
        }

        public virtual void DeactivateAnchor()
        {
            // The subclass hook runs first, while the anchor is still registered on its node.
            OnDeactivated();

            // Both nodes are cleared only when the anchor was on a node, but the blocking mode is
            // restored in every case.
            if (currentNode.IsValid())
            {
                currentNode.RemoveAnchor(this);
                currentNode = NavigationNode.invalid;
                previousCell = NavigationNode.invalid;
            }
            
            RestoreOriginalBlockingMode();
        }

        protected void UpdateAnchor(bool isTeleporting)
        {
            if (staticAnchor)
            {
                Debug.LogError("You are trying to move a static Anchor");
                return;
            }

            // First case: there is no node yet, so a full search by position runs each frame until
            // a node is found.
            if (!currentNode.IsValid())
            {
                // We never found an anchor cell at startup so let's look once at runtime.
                currentNode = navigationGridComponent.FindNodeFromPosition(transform.position, NavigationContext);
                if (currentNode.IsValid())
                {
                    currentNode.AddAnchor(this);
                }
            }
            else if (!currentNode.IsInside(transform.position, 5f))
            {
                // Second case: the anchor has left its node. The old node is saved as previousCell
                // before unregistering. Normal movement tries the neighbours first, while
                // teleporting goes straight to the full search.
                previousCell = currentNode;
                currentNode.RemoveAnchor(this);

                if(!isTeleporting) currentNode = currentNode.IsInsideNeighboor(transform.position);
                else currentNode = NavigationNode.invalid; // Teleporting to a space : not between cells
                
                if (!currentNode.IsValid())
                {
                    // We are either a custom anchor, so just in case we try to compute our grid over again
                    // or were out of the cell grid and we try to see if we can snap back in the cell grid again
                    currentNode = navigationGridComponent.FindNodeFromPosition(transform.position, NavigationContext);
                }

                // If every search fails, currentNode stays invalid and CurrentCell reports
                // previousCell instead.
                if (!currentNode.IsValid())
                {
                    Debug.LogWarning($"The new position of {gameObject.name} [{transform.position}] is not on the navigation grid, we'll keep the previous current cell as a fallback");
                }
                else
                {
                    currentNode.AddAnchor(this);
                }
            }

            // Whenever a valid node results, it becomes the new fallback and is drawn if
            // drawAnchor is set.
            if (currentNode.IsValid())
            {
                previousCell = currentNode;

                if (drawAnchor)
                    currentNode.DebugDraw(drawAnchorColor, GridNode.DebugDrawStyle.Anchor);
            }
        }

        public bool IsIntersectingRay(Vector3 startPos, Vector3 endPos)
        {
            if (IsBlocking)
            {
                // Both points are moved into the node's local space, where the bounds are defined.
                var toGrid = currentNode.GetTRS().inverse;
                Vector3 startPost = toGrid.MultiplyPoint3x4(startPos);
                Vector3 endPost = toGrid.MultiplyPoint3x4(endPos);
                Vector3 direction = (endPost - startPost).normalized;
                Ray ray = new Ray(startPost, direction);
                float hitDist;
                if (bounds.IntersectRay(ray, out hitDist))
                {
                    float goalDistance = Vector3.Distance(startPost, endPost);
                    // The box must be hit before the end point. For a segment of length 3, a hit
                    // at 1.2 counts and a hit at 4 does not.
                    return hitDist <= goalDistance;
                }
            }

            return false;
        }

        public void DebugDraw(Color color)
        {
            // Non-blocking anchors, or anchors without a node, draw their node instead of a box.
            if (IsBlocking && currentNode != NavigationNode.invalid)
            {
                using (Draw.ingame.WithMatrix(currentNode.GetTRS()))
                {
                    Draw.ingame.SolidBox(bounds.center, bounds.size, color);
                }
            }
            else
            {
                currentNode.DebugDraw(color, GridNode.DebugDrawStyle.Grid);
            }
        }
    }
}
