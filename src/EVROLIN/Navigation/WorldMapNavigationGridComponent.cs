/*
 * Builds and rebuilds the world-map navigation grid. It wires together, in order, the grid, a
 * per-sector anchor container, the runtime grid and the A* search. It forwards sector loading and
 * unloading to the grid while updating their debug display. It also exposes debug toggles in a GUI
 * panel.
 */
using EVROLIN.DebugGUI;
using UnityEngine;

namespace EVROLIN.Navigation
{
	public class WorldMapNavigationGridComponent : NavigationGridComponentBase, IDrawDebugGUI
	{
		/// <summary>
		/// It's important that all sectors are loaded when the grid is created.
		/// Because otherwise, the tiles that are not loaded will not have any navigability data.
		/// </summary>
		public void CreateNavigationGrid(float cellSize, int gridSizeX, int gridSizeZ, int sectorSize)
		{
			// Debug tile objects of the old grid's sectors are destroyed before the grid is
			// replaced.
			if (navigationGrid != null)
			{
				foreach (var sector in navigationGrid.Sectors())
					sector.DestroyDebugTileGao();
			}

			// Order matters: the anchor container needs the grid, the runtime grid needs both, and
			// A* is built on the runtime grid.
			navigationGrid = new Grid(cellSize, gridSizeX, gridSizeZ, sectorSize);
			gridAnchors = new WorldMapAnchorContainer(navigationGrid);
			rtGrid = new RuntimeGrid(navigationGrid, transform, gridAnchors);
			aStar = new AStar(rtGrid);
		}

		public void LoadSector(Grid.Sector sector)
		{
			navigationGrid.LoadSector(sector);
			RequestGridDisplay();
		}

		/// <summary>
		/// The sector's debug tile is only hidden, not destroyed, so it can be shown again when the
		/// sector is reloaded.
		/// </summary>
		public void UnloadSector(Grid.Sector sector)
		{
			navigationGrid.UnloadSector(sector);
			sector.HideDebugTileGao();
		}

		#region IDrawDebugGUI Implementation
		public string GetDebugGUIName() => "NavigationGrid";
		public void DrawDebugGUI()
		{
			// The toggles write straight into the base class's debug fields, so they take effect
			// on the next draw.
			debugDrawAnchors = GUILayout.Toggle(debugDrawAnchors, "Debug Draw Anchors");
			debugDrawBlockingAnchors = GUILayout.Toggle(debugDrawBlockingAnchors, "Debug Draw Blocking Anchors");
			if (GUILayout.Button("Toggle Grid Display"))
			{
				ToggleGridDisplay();
			}
			if (GUILayout.Button("Toggle Waypoints Display"))
			{
				ToggleWaypointsDisplay();
			}
		}
		#endregion
	}
}
