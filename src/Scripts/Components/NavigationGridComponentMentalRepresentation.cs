/*
 * A navigation grid component that borrows another component's grid instead of owning one, with
 * its anchors limited to a single sector. UseOtherComponentGrid rebinds the grid, the anchors, the
 * runtime grid and the A* search in that order, because each is built from the one before it.
 */
using UnityEngine;
using EVROLIN.Navigation;

public class NavigationGridComponentMentalRepresentation : NavigationGridComponentBase
{
    private NavigationGridComponentBase originalNavigationGridComponent = null;
    public NavigationGridComponentBase OriginalNavigationGridComponent => this.originalNavigationGridComponent;

    public void UseOtherComponentGrid(NavigationGridComponentBase navigationGridComponent, int sectorID)
    {
        this.originalNavigationGridComponent = navigationGridComponent;
        this.navigationGrid = navigationGridComponent.NavigationGrid;

        gridAnchors = new SingleSectorAnchorContainer(navigationGrid, sectorID);
        if (rtGrid == null)
        {
            rtGrid = new RuntimeGrid(navigationGrid, transform, gridAnchors);
        }
        else
        {
            rtGrid.grid = navigationGrid;
        }

        // A* is rebuilt on every call so that it searches the runtime grid as it now stands.
        aStar = new AStar(rtGrid);
    }
}
