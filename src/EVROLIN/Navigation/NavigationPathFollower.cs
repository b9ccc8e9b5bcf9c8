/*
 * Moves an anchor along a precomputed list of navigation nodes by keeping an index to the current
 * target cell. Update refreshes the cached anchor position and heading, then moves that index
 * forward. It moves ahead when the anchor is close to the target, when a clear line of travel
 * reaches later cells on the same height, or, while jumping, when the next cells lie straight
 * ahead. Mandatory nodes stop the skipping so they are actually reached. The movement code outside
 * reads GetTarget, IsArrived and the jump and fly checks, all of which use the position stored by
 * the last Update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;

namespace EVROLIN.Navigation
{
	public class PathFollower
	{
		private readonly List<NavigationNode> path;
		private readonly List<NavigationNode> navigableSpace;
		/// <summary>
		/// Index into path of the cell the anchor is heading for; kept between 0 and path.Count -
		/// 1.
		/// </summary>
		private int currentTargetCell;
		private Vector3 position;
		private Vector3 direction;
		private Vector2 position2d;
		private Vector2 direction2d;
		private NavigationAnchorComponentBase anchor;
		/// <summary>
		/// Created only when the first mandatory node is added.
		/// </summary>
		private List<NavigationNode> mandatoryNode = null;
		private bool interrupt = false;
		private float stepOffset;
		private Action destinationReachedCallback;
		public List<NavigationNode> Path { get { return path; } }
		public Action DestinationReachedCallback { get { return destinationReachedCallback; } }

		// Constructor
		public PathFollower(NavigationAnchorComponentBase anchor, List<NavigationNode> path, float stepOffset, List<NavigationNode> navigableSpace = null, Action destinationReachedCallback = null)
		{
			this.path = path;
			this.navigableSpace = navigableSpace;
			this.stepOffset = stepOffset;
			currentTargetCell = 0;
			this.anchor = anchor;
			position = anchor.transform.position;
			direction = anchor.transform.forward;
			direction2d = ConvertTo2DPos(direction);
			position2d = ConvertTo2DPos(position);
			this.destinationReachedCallback = destinationReachedCallback;
		}

		/// <summary>
		/// A match at index 0 is accepted but not recorded, since that is the first cell of the
		/// path. If the follower has already skipped beyond the node, the target is moved back to
		/// it.
		/// </summary>
		public void AddMandatoryNode(NavigationNode node)
		{
			// Check if the node is in the path
			for (int i = 0; i < path.Count; ++i)
			{
				if (path[i].GridNodeID == node.GridNodeID)
				{
					if (i > 0)
					{
						mandatoryNode ??= new List<NavigationNode>();
						mandatoryNode.Add(node);
						if (currentTargetCell > i)
						{
							currentTargetCell = i;
						}
					}
					return;
				}
			}
			Debug.LogError($"Trying to add a mandatory node {node} that is not in the path");
		}

		public void Stop()
		{
			interrupt = true;
		}
		public void Update(bool isJumping = false)
		{
			position = anchor.transform.position;
			direction = anchor.transform.forward;
			direction2d = ConvertTo2DPos(direction);
			position2d = ConvertTo2DPos(position);
			// While jumping, target cells are skipped only while they stay almost directly ahead,
			// without any raycast.
			if (isJumping)
			{
				var nextCell = GetNextCell();
				while (nextCell.IsValid())
				{
					if (!IsCellInFront(nextCell))
						break;
					currentTargetCell += 1;
					nextCell = GetNextCell();
				}
				return;
			}
			var ittToTarget = GetTarget2D() - position2d;
			// Within half a unit horizontally the target counts as reached; the index is clamped
			// so it stays on the last cell.
			if (ittToTarget.magnitude < 0.5f)
			{
				currentTargetCell = Math.Min(currentTargetCell + 1, path.Count - 1);
				return;
			}
			var cell = GetNextCell();
			// Jumps ahead along the path while a clear straight line reaches the next cell, so
			// corners can be cut; stops at a mandatory node even if more cells could be reached.
			while (cell.IsValid() && RaycastTowardCell(cell))
			{
				if (IsTargetingMandatoryNode())
					break;
				currentTargetCell += 1;
				cell = GetNextCell();
			}
		}
		private bool IsTargetingMandatoryNode()
		{
			return mandatoryNode != null && mandatoryNode.Contains(path[currentTargetCell]);
		}
		private bool IsCellInFront(NavigationNode cell)
		{
			// A dot product above 0.98 means the cell lies within about 11.5 degrees of the
			// anchor's forward direction.
			return Vector3.Dot(anchor.transform.forward, (cell.GetPosition() - anchor.transform.position).normalized) > 0.98;
		}
		private NavigationNode GetNextCell()
		{
			// No next cell past the end of the path, and a cell at a different height from the
			// anchor's current cell is treated as none, so skipping never changes level.
			var cell = currentTargetCell >= path.Count - 1 ? NavigationNode.invalid : path[currentTargetCell + 1];
			if (cell.IsValid() && cell.GetPosition().y != anchor.CurrentCell.GetPosition().y)
				return NavigationNode.invalid;
			return cell;
		}
		public bool IsOnTargetCell()
		{
			return anchor.CurrentCell == path[currentTargetCell];
		}
		/// <summary>
		/// Casts up to two rays, shifted to each side by the character controller radius, so the
		/// full width of the body must pass; without a controller the offset stays zero and one ray
		/// is cast.
		/// </summary>
		private bool RaycastTowardCell(NavigationNode targetCell)
		{
			using (CollectionPool<List<NavigationAnchorComponentBase>, NavigationAnchorComponentBase>.Get(
				out var anchorsToIgnore))
			{
				anchorsToIgnore.Clear();
				var currentNode = anchor.CurrentCell;
				// Anchors that already block the current cell, such as the follower's own anchor,
				// are collected so they do not stop the ray.
				currentNode.CollectBlockingAnchors(anchorsToIgnore);
				var offset = Vector3.zero;
				if (anchor.TryGetComponent<CharacterController>(out var cc))
				{
					// Crossing the horizontal travel direction with up gives a sideways vector in
					// the ground plane.
					var offsetDirection = Vector3.Cross(targetCell.GetPosition() - position, Vector3.up);
					offset = offsetDirection.normalized * cc.radius;
				}
				for (int i = 0; i < 2; ++i)
				{
					if (i > 0) offset *= -1.0f;
					var currentAnchorPosition = anchor.CurrentCell;
					var ourPosition = position + offset;
					if (!currentAnchorPosition.IsInside(ourPosition, float.MaxValue))
					{
						// A shifted ray start can fall outside the current cell; the neighbour
						// that contains it is used as the starting cell, and if none does the
						// check fails.
						currentAnchorPosition = currentAnchorPosition.IsInsideNeighboor(ourPosition);
						if (!currentAnchorPosition.IsValid())
							return false;
					}
					// The predicate rejects cells that are missing, blocked, at another height or
					// outside navigableSpace; a valid returned cell means the ray was stopped.
					var rayCastFailureCell = anchor.NavigationGridComponent.Raycast(ourPosition, currentAnchorPosition, targetCell.GetPosition() + offset, targetCell, (cellID) =>
					{
						var navigationNode = anchor.NavigationGridComponent.GetNavigationNode(cellID);
						if (!navigationNode.IsValid())
							return false;
						if (navigationNode.IsBlockedByAnAnchor(anchorsToIgnore))
							return false;
						if (navigationNode.GetPosition().y != anchor.CurrentCell.GetPosition().y)//In our simplistic approach this should be ok, since Flying object is using differnet object contianer this should not impact performance
							return false;
						if (navigableSpace != null && !navigableSpace.Contains(navigationNode))
							return false;
						return true;
					}, false);
					if (rayCastFailureCell.IsValid())
					{
						return false;
					}
					if (offset == Vector3.zero)
						break;
				}
			}
			return true;
		}
		public Vector3 GetTarget()
		{
			if (interrupt)
			{
				// After Stop the target becomes the centre of the anchor's current cell, so the
				// anchor settles there.
				return anchor.CurrentCell.GetPosition();
			}
			return path[currentTargetCell].GetPosition();
		}
		public Vector2 GetTarget2D()
		{
			return ConvertTo2DPos(GetTarget());
		}
		public bool IsArrived(float threeshold = 0.1f)
		{
			// A single-cell path is finished as soon as the anchor is on that cell, whatever its
			// distance to the centre.
			if (path.Count == 1)
			{
				if (anchor.CurrentCell == path[0].GridNodeID)
					return true;
			}
			if (interrupt)
			{
				return (ConvertTo2DPos(anchor.CurrentCell.GetPosition()) - position2d).magnitude < threeshold;
			}
			// Only the last path cell can be arrived at; intermediate targets always return false.
			if (currentTargetCell != path.Count - 1)
				return false;
			return (ConvertTo2DPos(path[currentTargetCell].GetPosition()) - position2d).magnitude < threeshold;
		}
		public Vector3 GetDestination()
		{
			return GetDestinationCell().GetPosition();
		}
		public NavigationNode GetDestinationCell()
		{
			return path[path.Count - 1];
		}
		public float GetDistanceFromDestination()
		{
			return (GetDestination() - position).magnitude;
		}
		public float Get2DDistanceFromDestination()
		{
			return (ConvertTo2DPos(GetDestination()) - position2d).magnitude;
		}
		public float Get2DDistanceFromTarget()
		{
			return (ConvertTo2DPos(path[currentTargetCell].GetPosition()) - position2d).magnitude;
		}
		public bool ShouldJump()
		{
			// For example, with stepOffset 0.3 and the anchor at y 1.0, a target at y 1.5 needs a
			// jump while one at y 1.2 does not.
			if (path[currentTargetCell].GetPosition().y > position.y + stepOffset)
			{
				return true;
			}
			return false;
		}
		public bool ShouldFlyUp()
		{
			//If not last node
			var targetCell = path[currentTargetCell];
			// Looks one cell ahead when there is one, so the climb starts before the higher cell
			// becomes the target.
			if (currentTargetCell < path.Count - 1)
			{
				targetCell = path[currentTargetCell + 1];
			}
			return targetCell.GetPosition().y > position.y;
		}
		public bool ShouldFlyDown()
		{
			var targetCell = path[currentTargetCell];
			// Finds the highest cell from the target to the end of the path, so the follower only
			// descends once nothing ahead is higher.
			for (int i = currentTargetCell + 1; i < path.Count; ++i)
			{
				if (path[i].GetPosition().y > targetCell.GetPosition().y)
				{
					targetCell = path[i];
				}
			}
			// A half-unit margin keeps small height differences from starting a descent.
			return targetCell.GetPosition().y + 0.5f < position.y;
		}
		public void DebugDraw()
		{
			for (int i = 0; i < path.Count; ++i)
			{
				var c = i == currentTargetCell ? Color.cyan : Color.blue;
				if (mandatoryNode != null && mandatoryNode.Contains(path[i]))
				{
					c = Color.red;
				}
				path[i].DebugDraw(c, GridNode.DebugDrawStyle.Node);
			}
			Drawing.Draw.ingame.SphereOutline(GetTarget(), 0.5f, Color.white);
		}
		private Vector2 ConvertTo2DPos(Vector3 vec)
		{
			return new Vector2(vec.x, vec.z);
		}
	}
}
