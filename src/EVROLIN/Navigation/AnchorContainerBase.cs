/*
 * Tracks, per grid cell, the navigation anchors placed on it plus extra flag containers, and
 * caches the OR of their flags. Subclasses supply the per-cell storage through
 * GetOrCreateAnchorsOnCell and TryGetAnchorsOnCell. Most mutating and query methods first expand a
 * node id into its underlying cells through the grid. An anchor placed on a multi-cell node is
 * therefore recorded on each covered cell, and each change recomputes the cached flags of the
 * touched cells. A few queries look up the given id directly without that expansion.
 */
using System;
using System.Collections.Generic;
using Helpers;
using JetBrains.Annotations;
using UnityEngine.Assertions;
using UnityEngine.Pool;
using UnityEngine.Profiling;
using UnityEngine.Serialization;

namespace EVROLIN.Navigation
{
    using UnityEngine;

    public abstract class AnchorContainerBase
    {
        /// <summary>
        /// Per-cell record holding the anchors present, optional flag containers, and the cached
        /// combined flags.
        /// </summary>
        protected class Anchors
        {
            public CellFlags flags;

            /// <summary>
            /// Created on demand by AddAdditionalFlags; null means no containers. Containers are
            /// compared by reference.
            /// </summary>
            public HashSet<CellFlagsContainer> additionalFlags;
            public HashSet<NavigationAnchorComponentBase> anchors = new HashSet<NavigationAnchorComponentBase>();

            /// <summary>
            /// Rebuilds flags from scratch. Example: an anchor with AdditionalFlags 0b001 that is
            /// blocking with AdditionalFlagsWhenBlocking 0b010, plus a container holding 0b100,
            /// gives 0b111; once the anchor stops blocking, the next recompute drops 0b010.
            /// </summary>
            public void ComputeFlags()
            {
                flags = 0;

                foreach (var anchor in anchors)
                {
                    flags |= anchor.AdditionalFlags;

                    if (anchor.IsBlocking)
                    {
                        flags |= anchor.AdditionalFlagsWhenBlocking;
                    }
                }

                if (additionalFlags != null)
                {
                    foreach (var container in additionalFlags)
                    {
                        flags |= container.Flags;
                    }
                }
            }
        }
        /// <summary>
        /// May be null, in which case GetUnderlyingCells yields nothing and every expanding method
        /// below does nothing or returns its default.
        /// </summary>
        private readonly Grid grid = null;

        protected AnchorContainerBase(Grid grid)
        {
            this.grid = grid;
        }

        /// <summary>
        /// Returns the cell's record, creating it if absent; used by the adding paths and
        /// RefreshAnchorsFlags.
        /// </summary>
        protected abstract Anchors GetOrCreateAnchorsOnCell(GridNodeID cellID);
        /// <summary>
        /// Returns null when the cell has no record, so removals and queries never create one.
        /// </summary>
        protected abstract Anchors TryGetAnchorsOnCell(GridNodeID cellID);

        public abstract void DrawBlockingAnchors(Color color);

        public abstract void GetAllAnchorsFromSector(List<NavigationAnchorComponentBase> anchorsList, int sectorId);

        /// <summary>
        /// Appends the cells covered by the node; an unknown id or a null grid leaves the list
        /// unchanged.
        /// </summary>
        private void GetUnderlyingCells(GridNodeID cellID, List<GridCell> underlyingCells)
        {
            if (grid != null)
            {
                grid.GetNode(cellID)?.GetUnderlyingCells(underlyingCells);
            }
        }

        /// <summary>
        /// Reads the cached flags stored under the id itself, without expanding to underlying
        /// cells; 0 when it has no record.
        /// </summary>
        public CellFlags GetAdditionalCellFlags(GridNodeID cellID)
        {
            var anchor = TryGetAnchorsOnCell(cellID);

            if (anchor == null)
            {
                return 0;
            }

            return anchor.flags;
        }

        /// <summary>
        /// With anchor null, reports whether the cell has any anchor; otherwise, whether that
        /// specific anchor is on it. Looks up the id directly.
        /// </summary>
        public bool HasAnchor(GridNodeID nodeID, NavigationAnchorComponentBase anchor = null)
        {
            var anchorsOnCell = TryGetAnchorsOnCell(nodeID);
            if (anchorsOnCell != null)
            {
                if (anchor == null)
                {
                    return anchorsOnCell.anchors.Count > 0;
                }
                else
                {
                    return anchorsOnCell.anchors.Contains(anchor);
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the anchor to every underlying cell. Re-adding an anchor already in the set leaves
        /// the set unchanged but still recomputes flags and calls OnEnterCell again.
        /// </summary>
        public void AddAnchor(GridNodeID nodeID, NavigationAnchorComponentBase newAnchor)
        {
            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                GetUnderlyingCells(nodeID, underlyingCells);

                foreach (var underlyingCell in underlyingCells)
                {
                    Assert.IsTrue(underlyingCell.nodeID.IsValid());

                    var anchors = GetOrCreateAnchorsOnCell(underlyingCell.nodeID);

                    anchors.anchors.Add(newAnchor);
                    anchors.ComputeFlags();

                    // Other anchors on the cell hear about the newcomer only when OnEnterCell
                    // returns true.
                    if (newAnchor.OnEnterCell(newAnchor, underlyingCell.nodeID))
                    {
                        foreach (var anchorOnCell in anchors.anchors)
                        {
                            if (anchorOnCell != newAnchor)
                                anchorOnCell.OnNewCellMate(newAnchor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Containers are kept by reference in a HashSet, so passing the same instance to
        /// RemoveAdditionalFlags takes them out.
        /// </summary>
        public void AddAdditionalFlags(GridNodeID nodeID, CellFlagsContainer flagsContainer)
        {
            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                GetUnderlyingCells(nodeID, underlyingCells);

                foreach (var node in underlyingCells)
                {
                    Assert.IsTrue(node.nodeID.IsValid());

                    var anchors = GetOrCreateAnchorsOnCell(node.nodeID);

                    anchors.additionalFlags ??= new HashSet<CellFlagsContainer>();

                    anchors.additionalFlags.Add(flagsContainer);
                    anchors.ComputeFlags();
                }
            }
        }

        /// <summary>
        /// Needed after an anchor's flags or IsBlocking change without a set change, because the
        /// cache is rebuilt only by ComputeFlags. Cells without a record get an empty one.
        /// </summary>
        public void RefreshAnchorsFlags(GridNodeID nodeID)
        {
            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                GetUnderlyingCells(nodeID, underlyingCells);

                foreach (var underlyingCell in underlyingCells)
                {
                    Assert.IsTrue(underlyingCell.nodeID.IsValid());

                    var anchors = GetOrCreateAnchorsOnCell(underlyingCell.nodeID);
                    anchors.ComputeFlags();
                }
            }
        }

        /// <summary>
        /// Cells without a record are skipped rather than created. Remaining anchors are notified
        /// through OnCellMateGone only when OnExitCell returns true; emptied records stay in
        /// storage.
        /// </summary>
        public void RemoveAnchor(GridNodeID nodeID, NavigationAnchorComponentBase oldAnchor)
        {
            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                GetUnderlyingCells(nodeID, underlyingCells);

                foreach (var underlyingCell in underlyingCells)
                {
                    Assert.IsTrue(underlyingCell.nodeID.IsValid());

                    var anchors = TryGetAnchorsOnCell(underlyingCell.nodeID);

                    if (anchors != null)
                    {
                        anchors.anchors.Remove(oldAnchor);
                        anchors.ComputeFlags();

                        if (oldAnchor.OnExitCell(oldAnchor, underlyingCell.nodeID))
                        {
                            foreach (var anchorOnCell in anchors.anchors)
                            {
                                if (anchorOnCell != oldAnchor)
                                    anchorOnCell.OnCellMateGone(oldAnchor);
                            }
                        }
                    }
                }
            }
        }

        public void RemoveAdditionalFlags(GridNodeID nodeID, CellFlagsContainer flagsContainer)
        {
            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                {
                    GetUnderlyingCells(nodeID, underlyingCells);
                    
                    foreach (var underlyingCell in underlyingCells)
                    {
                        Assert.IsTrue(underlyingCell.nodeID.IsValid());

                        var anchors = TryGetAnchorsOnCell(underlyingCell.nodeID);

                        // The property pattern proceeds only when the record exists and its
                        // container set is non-null.
                        if (anchors is {additionalFlags: { }})
                        {
                            anchors.additionalFlags.Remove(flagsContainer);
                            anchors.ComputeFlags();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at the first blocking anchor on any underlying cell that is not in
        /// anchorsToIgnore. The ignore list is scanned linearly with ==, so each blocking anchor
        /// costs one pass over it; a null or empty list ignores nothing.
        /// </summary>
        public bool IsBlockedByAnAnchor(GridNodeID nodeID,
            IList<NavigationAnchorComponentBase> anchorsToIgnore = null)
        {
            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                GetUnderlyingCells(nodeID, underlyingCells);

                foreach (var underlyingCell in underlyingCells)
                {
                    Assert.IsTrue(underlyingCell.nodeID.IsValid());

                    var anchors = TryGetAnchorsOnCell(underlyingCell.nodeID);

                    if (anchors != null)
                    {
                        foreach (var anchor in anchors.anchors)
                        {
                            if (anchor.IsBlocking)
                            {
                                if (anchorsToIgnore != null)
                                {
                                    bool ignore = false;
                                    for (int i = 0; i < anchorsToIgnore.Count; ++i)
                                    {
                                        if (anchorsToIgnore[i] == anchor)
                                        {
                                            ignore = true;
                                            break;
                                        }
                                    }

                                    if (ignore)
                                        continue;
                                }

                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Appends without clearing the list; an anchor present on several underlying cells is
        /// appended once per cell.
        /// </summary>
        public void CollectBlockingAnchors(GridNodeID nodeID, List<NavigationAnchorComponentBase> blockingAnchors)
        {
            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                GetUnderlyingCells(nodeID, underlyingCells);

                foreach (var underlyingCell in underlyingCells)
                {
                    Assert.IsTrue(underlyingCell.nodeID.IsValid());

                    var anchors = TryGetAnchorsOnCell(underlyingCell.nodeID);

                    if (anchors != null)
                    {
                        foreach (var anchor in anchors.anchors)
                        {
                            if (anchor.IsBlocking)
                            {
                                blockingAnchors.Add(anchor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks only anchors stored under this id itself and returns true at the first one whose
        /// IsIntersectingRay reports a hit.
        /// </summary>
        public bool HasAnchorIntersectingRay(GridNodeID nodeID, Vector3 startPos, Vector3 endPos)
        {
            var anchors = TryGetAnchorsOnCell(nodeID);

            if (anchors != null)
            {
                foreach (var anchor in anchors.anchors)
                {
                    if (anchor.IsIntersectingRay(startPos, endPos))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Maximum GetHeight over anchors on all underlying cells, starting from 0, so no anchors
        /// or only negative heights give 0.
        /// </summary>
        public float GetAnchorHeight(GridNodeID nodeID)
        {
            float height = 0;

            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                GetUnderlyingCells(nodeID, underlyingCells);

                foreach (var underlyingCell in underlyingCells)
                {
                    Assert.IsTrue(underlyingCell.nodeID.IsValid());

                    var anchors = TryGetAnchorsOnCell(underlyingCell.nodeID);

                    if (anchors != null)
                    {
                        foreach (var anchor in anchors.anchors)
                        {
                            height = Mathf.Max(height, anchor.GetHeight());
                        }
                    }
                }
            }

            return height;
        }

        /// <summary>
        /// Adds each matching component once. List.Contains also skips components that were in the
        /// list before the call; a null filter accepts any.
        /// </summary>
        public void FindAnchorsWithComponent<T>(GridNodeID nodeID, List<T> components, Predicate<T> filter)
        {
            using (UnityEngine.Pool.CollectionPool<List<GridCell>, GridCell>.Get(out var underlyingCells))
            {
                GetUnderlyingCells(nodeID, underlyingCells);

                foreach (var underlyingCell in underlyingCells)
                {
                    Assert.IsTrue(underlyingCell.nodeID.IsValid());

                    var anchors = TryGetAnchorsOnCell(underlyingCell.nodeID);

                    if (anchors != null)
                    {
                        foreach (var anchor in anchors.anchors)
                        {
                            if (anchor.TryGetComponent(out T c))
                            {
                                if (filter == null || filter.Invoke(c))
                                {
                                    if (!components.Contains(c))
                                    {
                                        components.Add(c);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Direct-id lookup that appends without checking what components already holds; a null
        /// type returns with the list unchanged.
        /// </summary>
        public void FindGameObjectWithComponent(GridNodeID nodeID, List<GameObject> components, Type componentType)
        {
            if (componentType == null)
                return;

            var anchors = TryGetAnchorsOnCell(nodeID);

            if (anchors != null)
            {
                foreach (var anchor in anchors.anchors)
                {
                    if (anchor.TryGetComponent(componentType, out var c))
                    {
                        components.Add(c.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first match in HashSet enumeration order, which does not follow insertion
        /// order, so with several matches any of them may come back; null when none match.
        /// </summary>
        public T FindFirstAnchorsWithComponent<T>(GridNode node, Predicate<T> filter) where T : class
        {
            var anchors = TryGetAnchorsOnCell(node.nodeID);

            if (anchors != null)
            {
                foreach (var anchor in anchors.anchors)
                {
                    if (anchor.TryGetComponent(out T c))
                    {
                        if (filter == null || filter.Invoke(c))
                        {
                            return c;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same matching as FindFirstAnchorsWithComponent, but only reports whether any match
        /// exists.
        /// </summary>
        public bool HasAnchorsWithComponent<T>(GridNode node, Predicate<T> filter)
        {
            var anchors = TryGetAnchorsOnCell(node.nodeID);

            if (anchors != null)
            {
                foreach (var anchor in anchors.anchors)
                {
                    if (anchor.TryGetComponent(out T c))
                    {
                        if (filter == null || filter.Invoke(c))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
