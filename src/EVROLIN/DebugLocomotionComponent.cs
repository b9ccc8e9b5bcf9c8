/*
 * Lets a developer move a character by selecting a grid cell. While this component is enabled it
 * listens to the parent navigation grid's cell-selected event and gives the locomotion component a
 * path from the cell under the character to the chosen cell.
 */
using System.Collections.Generic;
using CardEngine.CardEffect;
using CardEngine.Debugging;
using UnityEngine;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;

namespace EVROLIN
{
	[RequireComponent (typeof(LocomotionComponent))]
	public class DebugLocomotionComponent : MonoBehaviour
	{
		private NavigationGridComponentBase navigationGridComponent;
		private LocomotionComponent locomotionComponent;
		private NavigationContext    navigationContext;

		/// <summary>
		/// The grid and the locomotion component must sit on this object or a parent, and the
		/// navigation context must sit next to the locomotion component.
		/// </summary>
		void Awake ()
		{
			navigationGridComponent = GetComponentInParent<NavigationGridComponentBase>();
			locomotionComponent = GetComponentInParent<LocomotionComponent>();
			navigationContext = locomotionComponent.GetComponent<NavigationContext>();
		}

		void OnEnable ()
		{
			navigationGridComponent.onCellSelected.AddListener (OnDebugMove);
		}

		void OnDisable ()
		{
			navigationGridComponent.onCellSelected.RemoveListener (OnDebugMove);
		}

		/// <summary>
		/// A teleporting character gets a two-node path. Otherwise Undiscovered is added to the
		/// walkable flags, so the path may cross unexplored cells. If the position maps to no valid
		/// cell, a warning is logged and the character does not move.
		/// </summary>
		void OnDebugMove (NavigationNode targetedCell)
		{
			NavigationNode closestCell = navigationGridComponent.FindNodeFromPosition (transform.position, navigationContext);
			if (closestCell.IsValid ()) {
				List<NavigationNode> path;
				if (locomotionComponent.CurrentLocomotionStyle == LocomotionStyle.Teleport) {
					path = new List<NavigationNode> { closestCell, targetedCell };
				}
				else {
					path = navigationGridComponent.FindPath (closestCell, targetedCell,
						navigationContext.WalkableFlags | CellFlags.Undiscovered);
				}
				locomotionComponent.FollowPath(path);
			} else {
				Debug.LogWarning("The Character is not on a valid cell");
			}
		}
	}
}
