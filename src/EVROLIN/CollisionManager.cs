using System.Collections.Generic;
using EVROLIN.Navigation;
using UnityEngine;

namespace EVROLIN
{
    /// <summary>
    /// Physics queries of the game: selection of objects under the cursor, line of sight between cells,
    /// and the layers that locomotion and projectiles collide with.
    /// </summary>
    public class CollisionManager : MonoBehaviour
    {
        [SerializeField] private LayerMask selectionLayers = ~0;
        /// <summary>
        /// Left unset, this is no layers, so walls never block sight and only characters can, when
        /// CheckLos is asked to test them.
        /// </summary>
        [SerializeField] private LayerMask losOccluderLayers;
        [SerializeField] private LayerMask locomotionLayers = ~0;
        [SerializeField] private LayerMask projectileLayers = ~0;
        [SerializeField] private float selectionMaxDistance = 1000f;
        /// <summary>
        /// Both ends of the sight line are raised by this height so the ground under the cells does
        /// not cut the line.
        /// </summary>
        [SerializeField] private float losHeight = 1f;

        public LayerMask LocomotionLayers => locomotionLayers;
        public LayerMask ProjectileLayers => projectileLayers;

        /// <summary>Casts the ray against the selection layers and returns the selectable object that was hit.</summary>
        public bool SelectionRaycast(Ray ray, out SelectableObject selectableObject, out Vector3 hitPos)
        {
            selectableObject = null;
            hitPos = Vector3.zero;
            if (!Physics.Raycast(ray, out RaycastHit hit, selectionMaxDistance, selectionLayers))
                return false;
            // The collider may sit on a child of the selectable object. A hit on something not
            // selectable returns false but still fills hitPos.
            selectableObject = hit.collider.GetComponentInParent<SelectableObject>();
            hitPos = hit.point;
            return selectableObject != null;
        }

        /// <summary>True if nothing occludes the line between the two cells (and, if asked, no blocking anchor stands on it).</summary>
        public bool CheckLos(NavigationGridComponentBase navigationGrid, NavigationNode startCell, NavigationNode targetCell, bool blockedByCharacters)
        {
            if (!startCell.IsValid() || !targetCell.IsValid())
                return false;
            var startPos = startCell.GetPosition() + Vector3.up * losHeight;
            var targetPos = targetCell.GetPosition() + Vector3.up * losHeight;
            if (Physics.Linecast(startPos, targetPos, out RaycastHit _, losOccluderLayers))
                return false;
            // The two end cells are excluded so the characters standing on them do not block their
            // own line.
            if (blockedByCharacters)
                return !navigationGrid.HasAnchorIntersectingRaycast(startPos, targetPos, new List<NavigationNode> { startCell, targetCell });
            return true;
        }
    }
}
