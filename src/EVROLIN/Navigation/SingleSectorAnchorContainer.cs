/*
 * Stores anchors for one sector of a grid in a flat array with one slot per cell. A node's index
 * within the sector selects the slot. Slots are filled only when an anchor container is first
 * needed for that cell. Requests for cells in any other sector log an error and return null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.Navigation
{
	public class SingleSectorAnchorContainer : AnchorContainerBase
	{
		private readonly Anchors[] gridAnchors;
		private readonly int sectorID;
		public SingleSectorAnchorContainer(Grid grid, int sectorID) : base(grid)
		{
			// One slot per cell of a square sector, so a sector size of 16 gives 256 slots indexed
			// by the node index.
			this.gridAnchors = new Anchors[grid.SectorSize * grid.SectorSize];
			this.sectorID = sectorID;
		}
		public override void DrawBlockingAnchors(Color color)
		{
			foreach (var anchors in gridAnchors)
				if (anchors != null)
					foreach (var anchor in anchors.anchors)
						if (anchor.IsBlocking)
							anchor.DebugDraw(color);
		}
		public override void GetAllAnchorsFromSector(List<NavigationAnchorComponentBase> anchorsList, int sectorID)
		{
			// Only the owned sector can be listed; any other ID logs an error and adds nothing.
			if (sectorID == this.sectorID)
			{
				foreach (var anchors in gridAnchors)
					if (anchors != null)
						foreach (var anchor in anchors.anchors)
							anchorsList.Add(anchor);
			}
			else
			{
				Debug.LogError("Invalid SectorID");
			}
		}
		protected override Anchors GetOrCreateAnchorsOnCell(GridNodeID nodeID)
		{
			if (nodeID.sectorId == sectorID)
			{
				var anchors = TryGetAnchorsOnCell(nodeID);
				if (anchors == null)
				{
					anchors = new Anchors();
					// The new container is stored so later calls for this cell get the same one.
					gridAnchors[nodeID.nodeId] = anchors;
				}
				return anchors;

			}
			Debug.LogError($"You are trying to add an anchor on a cell outside of the sector of {nameof(SingleSectorAnchorContainer)}");
			return null;
		}
		protected override Anchors TryGetAnchorsOnCell(GridNodeID nodeID)
		{
			if (nodeID.sectorId != sectorID)
			{
				Debug.LogError($"You are trying to get an anchor on a cell outside of the sector of {nameof(SingleSectorAnchorContainer)}");
				return null;
			}
			return gridAnchors[nodeID.nodeId];
		}
	}
}
