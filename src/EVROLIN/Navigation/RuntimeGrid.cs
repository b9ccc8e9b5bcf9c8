using UnityEngine;

namespace EVROLIN.Navigation
{
	/// <summary>
	/// Class mimicking pathfinding grid but with support for runtime grid position and rotation.
	///
	/// The idea is that <see cref="NavigationGrid"/> grid scale should remain equals to 1.
	/// </summary>
	public class RuntimeGrid
	{
		public Transform transform;
		public Grid grid;
		public AnchorContainerBase gridAnchors;
		/// <summary>
		/// All three references are stored as given, with no null check, and the fields stay
		/// publicly reassignable.
		/// </summary>
		public RuntimeGrid(Grid navigationGrid, Transform transform, AnchorContainerBase gridAnchors)
		{
			this.grid = navigationGrid;
			this.transform = transform;
			this.gridAnchors = gridAnchors;
		}

	}
}
