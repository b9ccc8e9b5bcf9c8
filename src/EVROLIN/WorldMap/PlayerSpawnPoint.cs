/*
 * Marker component with no members that requires a Locus on the same GameObject.
 */
using UnityEngine;

namespace EVROLIN.WorldMap
{
    [RequireComponent(typeof(Locus))]
    public class PlayerSpawnPoint : MonoBehaviour
    {
    }
}
