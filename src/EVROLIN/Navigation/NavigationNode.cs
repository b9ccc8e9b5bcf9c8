/*
 * Wraps a grid node together with the runtime grid that owns it, so that cell queries can be
 * answered in world space and against the grid's anchor container. The local-space geometry,
 * neighbour IDs and flags come from the wrapped node. Positions and directions go through the
 * runtime grid's transform in both directions. Anchor calls are forwarded to the runtime grid's
 * anchor container using the node's ID. A value with either reference null is the invalid node,
 * and most members assume a valid node, so callers check IsValid first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;

namespace EVROLIN.Navigation
{
	/// <summary>
	/// Mimic GridCell interface with RuntimeGrid support.
	/// Most of the methods present in NavigationNode are either
	/// - Synthetic version of GridCell methods, that support the retrieval of anchors and grid transform positions.
	/// - Wrapper around GridCell methods having no unity dependencies.
	/// </summary>
	public struct NavigationNode : IEquatable<NavigationNode>
	{
		/// <summary>
		/// Sentinel with both references null, so IsValid is false; returned by neighbour lookups
		/// that find nothing.
		/// </summary>
		public static NavigationNode invalid = new NavigationNode(null, null);
		private readonly GridNode gridNode;
		private RuntimeGrid parentGrid;
		public NavigationNode(RuntimeGrid rtGrid, GridNode gridNode)
		{
			parentGrid = rtGrid;
			this.gridNode = gridNode;
		}
		/// <summary>
		/// Both references must be set; most other members dereference them without checking.
		/// </summary>
		public readonly bool IsValid()
		{
			return parentGrid != null && gridNode != null;
		}
		#region Internal Grid Node Wrapper
		public readonly bool IsWaypoint()
		{
			return gridNode.IsWaypoint();
		}
		public readonly GridNodeID GridNodeID => gridNode.nodeID;
		public readonly bool HasFlag(CellFlags flags)
		{
			// Flags are resolved with the parent grid passed in, so the result can depend on the
			// runtime grid as well as on the node itself.
			return gridNode.HasFlag(parentGrid, flags);
		}
		public readonly bool HasAnyFlags(CellFlags flags)
		{
			return gridNode.HasAnyFlags(parentGrid, flags);
		}
		#endregion
		#region Transform Methods

		public readonly Matrix4x4 GetTRS()
		{
			// Unit scale, so the matrix carries only the cell centre and the grid rotation.
			return Matrix4x4.TRS(GetPosition(), GetRotation(), Vector3.one);
		}
		/// <summary>
		/// Get Cell center position in world space.
		/// </summary>
		public readonly Vector3 GetPosition()
		{
			return parentGrid.transform.TransformPoint(gridNode.pos);
		}
		public readonly Vector3 GetDirection(GridNode.Direction direction)
		{
			// The direction table is indexed by the enum value, so the enum order must match the
			// table order.
			return parentGrid.transform.TransformDirection(GridNode.neighboorsDirection[(int)direction]);
		}
		public readonly bool IsAlignWith(NavigationNode otherNode)
		{
			return gridNode.IsAlignWith(otherNode.gridNode);
		}
		public readonly Quaternion GetRotation()
		{
			// Every cell of a grid shares that grid's rotation; cells have no orientation of their
			// own.
			return parentGrid.transform.rotation;
		}
		/// <summary>
		/// Return true if in the given world position is inside the cell.
		/// This function does not consider the node that has been potentially projected vertically on the navigation grid.
		/// </summary>
		public readonly bool IsInside(Vector3 position, float verticalTolerance = float.MaxValue)
		{
			// The world position is brought into grid-local space before the test, because the
			// node's own test works on local coordinates and the grid cell size.
			return gridNode.IsInside(parentGrid.transform.InverseTransformPoint(position), parentGrid.grid.CellSize, verticalTolerance);
		}
		public readonly bool IsBlockedByAnAnchor(List<NavigationAnchorComponentBase> anchorsToIgnore = null)
		{
			// Any anchors in the ignore list do not count as blocking; a null list means none are
			// ignored.
			return parentGrid.gridAnchors.IsBlockedByAnAnchor(gridNode.nodeID, anchorsToIgnore);
		}
		public readonly void CollectBlockingAnchors(List<NavigationAnchorComponentBase> blockingAnchors)
		{
			parentGrid.gridAnchors.CollectBlockingAnchors(gridNode.nodeID, blockingAnchors);
		}
		/// <summary>
		/// Check if the <see cref="NavigationNode"/> contain the given node.
		/// Return true if the given node is one of the underlying cells getted with <see cref="GetUnderlyingCells(List{NavigationNode})"/>
		/// </summary>
		public readonly bool ContainNode(GridNodeID nodeID)
		{
			return gridNode.ContainNode(nodeID);
		}
		public readonly void GetUnderlyingCells(List<NavigationNode> underlyingNodes)
		{
			// Uses a pooled temporary list to avoid allocating on each call; underlyingNodes is
			// appended to and never cleared here.
			using (CollectionPool<List<GridCell>, GridCell>.Get(out var tempUnderlyingNode))
			{
				tempUnderlyingNode.Clear();
				gridNode.GetUnderlyingCells(tempUnderlyingNode);
				foreach (var cell in tempUnderlyingNode)
				{
					underlyingNodes.Add(new NavigationNode(parentGrid, cell));
				}
			}
		}
		public readonly NavigationNode GetClosestUnderlyingCell(Vector3 position)
		{
			// The position is converted to grid-local space because the node compares local
			// coordinates.
			var cell = gridNode.GetClosestUnderlyingCell(parentGrid.transform.InverseTransformPoint(position));
			// When the closest cell is the node itself, the current value is returned instead of
			// building a new one.
			if (cell == gridNode)
				return this;

			return new NavigationNode(parentGrid, cell);
		}
		#endregion
		#region Grid Anchors Methods
		public readonly bool HasAnchor(NavigationAnchorComponentBase anchor = null)
		{
			return parentGrid.gridAnchors.HasAnchor(gridNode.nodeID, anchor);
		}
		/// <summary>
		/// This overload passes the node itself rather than its ID to the container.
		/// </summary>
		public readonly bool HasAnchorsWithComponent<T>(Predicate<T> filter = null)
		{
			return parentGrid.gridAnchors.HasAnchorsWithComponent(gridNode, filter);
		}
		public readonly List<T> FindAnchorsWithComponent<T>(Predicate<T> filter = null)
		{
			// Allocates a new list on every call; the overload taking a list lets callers reuse
			// one.
			List<T> components = new List<T>();
			parentGrid.gridAnchors.FindAnchorsWithComponent(gridNode.nodeID, components, filter);
			return components;
		}
		public readonly float GetAnchorHeight()
		{
			return parentGrid.gridAnchors.GetAnchorHeight(gridNode.nodeID);
		}
		public readonly void FindAnchorsWithComponent<T>(List<T> components, Predicate<T> filter = null)
		{
			parentGrid.gridAnchors.FindAnchorsWithComponent(gridNode.nodeID, components, filter);
		}
		/// <summary>
		/// Similar to FindAnchorsWithComponent except that it look for gameobject that have the component.
		/// </summary>
		public readonly void FindGameObjectWithComponent(List<GameObject> gameObjects, Type componentType)
		{
			parentGrid.gridAnchors.FindGameObjectWithComponent(gridNode.nodeID, gameObjects, componentType);
		}
		public readonly List<T> FindAnchorsWithComponentInNeighboors<T>()
		{
			List<T> components = new List<T>();
			FindAnchorsWithComponentInNeighboors(components);
			return components;
		}
		/// <summary>
		/// Neighbour slots with an invalid ID are skipped; results from all neighbours go into the
		/// same list, which is not cleared first.
		/// </summary>
		public readonly void FindAnchorsWithComponentInNeighboors<T>(List<T> components, Predicate<T> filter = null)
		{
			for (int i = 0; i < gridNode.neighboors.Length; ++i)
			{
				if (gridNode.neighboors[i].IsValid())
				{
					parentGrid.gridAnchors.FindAnchorsWithComponent(gridNode.neighboors[i], components, filter);
				}
			}
		}
		/// <summary>
		/// Find a component that one of the anchors on the cell might have. Will look also at underlying cells.
		/// </summary>
		public readonly T FindFirstAnchorsWithComponent<T>(Predicate<T> filter = null) where T : class
		{
			// Searches each underlying cell in order and returns the first match, so if several
			// cells have matching components the earliest one listed wins.
			using (CollectionPool<List<NavigationNode>, NavigationNode>.Get(out var underlyingCells))
			{
				GetUnderlyingCells(underlyingCells);
				foreach (var cell in underlyingCells)
				{
					// The cast uses the implicit conversion to GridNode defined below.
					var component = parentGrid.gridAnchors.FindFirstAnchorsWithComponent((GridNode)cell, filter);
					if (component != null)
						return component;
				}
			}
			return null;
		}
		public readonly void AddAnchor(NavigationAnchorComponentBase newAnchor)
		{
			parentGrid.gridAnchors.AddAnchor(GridNodeID, newAnchor);
		}
		public readonly void RemoveAnchor(NavigationAnchorComponentBase oldAnchor)
		{
			parentGrid.gridAnchors.RemoveAnchor(GridNodeID, oldAnchor);
		}
		public readonly void AddAdditionalFlags(CellFlagsContainer flagsContainer)
		{
			parentGrid.gridAnchors.AddAdditionalFlags(GridNodeID, flagsContainer);
		}
		public readonly void RemoveAdditionalFlags(CellFlagsContainer flagsContainer)
		{
			parentGrid.gridAnchors.RemoveAdditionalFlags(GridNodeID, flagsContainer);
		}
		public readonly void RefreshAnchorsFlags()
		{
			parentGrid.gridAnchors.RefreshAnchorsFlags(GridNodeID);
		}
		#endregion
		#region Overloaded Equality Operators
		/// <summary>
		/// Gives the wrapped node directly; for the invalid sentinel this is null.
		/// </summary>
		public static implicit operator GridNode(NavigationNode cell)
		{
			return cell.gridNode;
		}
		public static bool operator ==(NavigationNode cell1, object cell2)
		{
			return cell1.Equals(cell2);
		}
		public static bool operator !=(NavigationNode cell1, object cell2)
		{
			return !cell1.Equals(cell2);
		}
		public static bool operator ==(NavigationNode cell1, NavigationNode cell2)
		{
			return cell1.Equals(cell2);
		}
		public static bool operator !=(NavigationNode cell1, NavigationNode cell2)
		{
			return !cell1.Equals(cell2);
		}
		/// <summary>
		/// Two invalid nodes are equal regardless of grid; a valid node never equals an invalid
		/// one. Valid nodes compare only by node ID, so the same ID on different runtime grids
		/// counts as equal.
		/// </summary>
		public readonly bool Equals(NavigationNode otherCell)
		{
			// When this node is invalid the answer depends only on whether the other is also
			// invalid.
			if (!IsValid())
				return !otherCell.IsValid();
			if (!otherCell.IsValid())
				return !IsValid();
			return gridNode.nodeID == otherCell.gridNode.nodeID;
		}
		public override readonly bool Equals(object obj)
		{
			// A null object counts as equal to the invalid node, which keeps == null usable as a
			// validity test.
			if (obj == null)
				return !IsValid();
			if (obj is GridNode cell)
				return IsValid() && gridNode.nodeID == cell.nodeID;
			// Boxed NavigationNode values go back through the typed operator, so they follow the
			// same invalid-node rules.
			if (obj is NavigationNode node)
				return this == node;
			if (obj is GridNodeID nodeID)
				return GridNodeID == nodeID;
			return false;
		}
		public override readonly int GetHashCode()
		{
			// All invalid nodes share hash 0, which agrees with Equals treating them as equal.
			if (!IsValid())
				return 0;
			return gridNode.nodeID.GetHashCode();
		}
		#endregion
		#region Helper Methods
		public readonly void DebugDraw(Color color, GridNode.DebugDrawStyle debugDrawStyle = GridNode.DebugDrawStyle.Grid)
		{
			gridNode.DebugDraw(parentGrid, color, debugDrawStyle);
		}
		public readonly int GetNeighboorsCount()
		{
			return gridNode.neighboors.Length;
		}
		public readonly NavigationNode GetNeighboor(GridNode.Direction neighboorDirection)
		{
			return GetNeighboor((int)neighboorDirection);
		}
		/// <summary>
		/// Returns the invalid node when the slot holds an invalid ID or the grid has no cell for
		/// it.
		/// </summary>
		public readonly NavigationNode GetNeighboor(int neighboorIndex)
		{
			var neighboorID = gridNode.neighboors[neighboorIndex];
			if (neighboorID.IsValid())
			{
				var neighboor = parentGrid.grid.GetCell(neighboorID);
				if (neighboor != null)
				{
					return new NavigationNode(parentGrid, neighboor);
				}
			}
			return invalid;
		}
		/// <summary>
		/// The vertical component is removed before normalising, so only the horizontal heading is
		/// matched. For example, a world direction of (1, 1, 0) on an unrotated grid becomes (1, 0,
		/// 0).
		/// </summary>
		public readonly GridNode.Direction FindMatchingDirection(Vector3 direction, float matchTolerance = float.MaxValue)
		{
			var localDirection = parentGrid.transform.InverseTransformDirection(direction);
			localDirection.y = 0f;
			return GridNode.FindMatchingDirection(localDirection.normalized, matchTolerance);
		}
		/// <summary>
		/// Returns the first neighbour whose cell contains the position, using no vertical
		/// tolerance, or the invalid node if none does.
		/// </summary>
		public readonly NavigationNode IsInsideNeighboor(Vector3 position)
		{
			var localPosition = parentGrid.transform.InverseTransformPoint(position);
			foreach (var neighboor in gridNode.neighboors)
			{
				if (neighboor.IsValid())
				{
					var cell = parentGrid.grid.GetNode(neighboor);
					if (cell != null && cell.IsInside(localPosition, parentGrid.grid.CellSize, float.MaxValue))
					{
						return new NavigationNode(parentGrid, cell);
					}
				}
			}
			return invalid;
		}
		/// <summary>
		/// Check if the given cellID is a direct neighboor of the cell comparing GridNodeID.
		/// It does not consider waypoints.
		/// </summary>
		public readonly bool IsNeighboor(GridNodeID candidateCellID)
		{
			foreach (var neighboorID in gridNode.neighboors)
			{
				if (neighboorID == candidateCellID)
					return true;
			}
			return false;
		}
		public readonly List<NavigationNode> GetAdjancentCells(
			int dist,
			DistanceAlgorithm distanceAlgorithm = DistanceAlgorithm.ManhatanDistance)
		{
			List<NavigationNode> adjancentCells = new();
			GetAdjancentCells(dist, adjancentCells, distanceAlgorithm);
			return adjancentCells;
		}
		/// <summary>
		/// Results are appended to the given list through a callback from the grid, so the list is
		/// not cleared first.
		/// </summary>
		public readonly void GetAdjancentCells(int dist, List<NavigationNode> adjancentCells,
			DistanceAlgorithm distanceAlgorithm = DistanceAlgorithm.ManhatanDistance)
		{
			var tPG = parentGrid; //Heap allocation to avoid struct copy to the display class, parent will not change during this call so no problem.
			parentGrid.grid.GetAdjancentCells(gridNode, dist, (cell) =>
				{
					adjancentCells.Add(new NavigationNode(tPG, cell));
				}, distanceAlgorithm);
		}
		public readonly bool IsOnRtGrid(RuntimeGrid rtGrid)
		{
			return parentGrid == rtGrid;
		}
		/// <summary>
		/// Used for threading, cannot use this function with threading otherwise.
		/// </summary>
		public void ChangeParentGrid(RuntimeGrid rtGrid)
		{
			parentGrid = rtGrid;
		}
		/// <summary>
		/// Distance is computed by the grid of this node, so the other cell is measured in this
		/// grid's terms.
		/// </summary>
		public readonly float ComputeManhatanDistanceFromOtherCell(
			GridNode cell,
			DistanceUnit unit = DistanceUnit.Cells,
			bool goingDownHillIsFree = false)
		{
			return parentGrid.grid.ComputeManhatanDistance(this.gridNode, cell, unit, goingDownHillIsFree);
		}
		public readonly float ComputeChessBoardDistanceFromOtherCell(
			GridNode cell,
			DistanceUnit unit,
			bool goingDownHillIsFree = false)
		{
			return parentGrid.grid.ComputeChessBoardDistance(this.gridNode, cell, unit, goingDownHillIsFree);
		}
		public override readonly string ToString()
		{
			if (!IsValid())
				return "Invalid";
			return gridNode.ToString();
		}
		#endregion
	}
}
