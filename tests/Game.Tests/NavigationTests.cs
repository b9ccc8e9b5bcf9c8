/*
 * Checks that a GridNodeID built with node id 0x1234, a second argument and the waypoint flag
 * keeps the node id when the flag is cleared, and that the invalid value fails IsValid.
 */
using EVROLIN.Navigation;
using Xunit;

namespace Game.Tests
{
    public class NavigationTests
    {
        [Fact]
        public void GridNodeIdPacksTheWaypointFlagBesideTheNodeId()
        {
            var id = new GridNodeID(0x1234, 7, isWaypoint: true);
            Assert.Equal(0x1234, id.nodeId);
            Assert.True(id.isWaypoint);
            id.isWaypoint = false;
            Assert.Equal(0x1234, id.nodeId);
            // With its flag cleared, the id no longer equals one built with the same arguments and
            // the flag set.
            Assert.NotEqual(new GridNodeID(0x1234, 7, true), id);
            Assert.False(GridNodeID.invalid.IsValid());
        }
    }
}
