using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.Navigation
{
	/// <summary>
	/// Holds anchors for every sector of the grid in a jagged array, with one inner array per
	/// sector that is allocated only when an anchor is first added in that sector. The sector ID
	/// selects the inner array and the node index selects the cell. Sectors that have never had an
	/// anchor cost a single null entry and report no anchors.
	/// </summary>
	public class WorldMapAnchorContainer : AnchorContainerBase
	{
		private readonly Anchors[][] gridAnchors;
		private readonly int cellsCountPerSector;
		public WorldMapAnchorContainer(Grid grid) : base(grid)
		{
			// The outer array has one entry per sector, and every entry starts null.
			this.gridAnchors = new Anchors[grid.SectorCount][];
			cellsCountPerSector = grid.SectorSize * grid.SectorSize;
		}

		public override void DrawBlockingAnchors(Color color)
		{
			foreach (var sector in gridAnchors)
				if (sector != null)
					foreach (var cells in sector)
						if (cells != null)
							foreach (var anchor in cells.anchors)
								if (anchor.IsBlocking)
									anchor.DebugDraw(color);
		}

		public override void GetAllAnchorsFromSector(List<NavigationAnchorComponentBase> anchorsList, int sectorId)
		{
			// A sector that never received an anchor has no array and adds nothing.
			if (gridAnchors[sectorId] == null)
				return;
			foreach (var anchors in gridAnchors[sectorId])
				if (anchors != null)
					foreach (var anchor in anchors.anchors)
						anchorsList.Add(anchor);
		}

		protected override Anchors GetOrCreateAnchorsOnCell(GridNodeID nodeID)
		{
			var anchors = TryGetAnchorsOnCell(nodeID);
			if (anchors == null)
			{
				if (gridAnchors[nodeID.sectorId] == null)
					gridAnchors[nodeID.sectorId] = new Anchors[cellsCountPerSector];
				anchors = new Anchors();
				gridAnchors[nodeID.sectorId][nodeID.nodeId] = anchors;
			}
			return anchors;
		}
		protected override Anchors TryGetAnchorsOnCell(GridNodeID nodeID)
		{
			// Missing sectors read as having no anchors instead of failing.
			if (gridAnchors[nodeID.sectorId] == null)
				return null;
			return gridAnchors[nodeID.sectorId][nodeID.nodeId];
		}
	}
}
