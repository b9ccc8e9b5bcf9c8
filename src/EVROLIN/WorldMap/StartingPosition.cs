/*
 * A component with no members, so it carries no data or behaviour.
 */
namespace EVROLIN.WorldMap
{
    using UnityEngine;

    internal class StartingPosition : MonoBehaviour
    {
    }
}
