/*
 * Per-character navigation settings: a Big character size turns on waypoint navigation, and a
 * serialized set of walkable flags is exposed.
 */
using UnityEngine;

namespace EVROLIN.Navigation
{
    public class NavigationContext : MonoBehaviour
    {
        private enum CharacterSize
        {
            Small = 1,
            Big = 2
        }

        [SerializeField]
        private CharacterSize characterSize = CharacterSize.Small;

        public bool UseWaypoints => characterSize == CharacterSize.Big;

        [SerializeField]
        private CellFlags  walkableFlags;
        public CellFlags WalkableFlags => walkableFlags;
    }

    internal static class NavigationContextExtension
    {
        public static bool UseWaypoints(this NavigationContext context)
        {
            // A missing context counts as not using waypoints.
            return context != null && context.UseWaypoints;
        }
    }
}
