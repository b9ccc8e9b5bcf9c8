/*
 * Empty MonoBehaviour with no fields or logic of its own.
 */
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public class MonsterSpawnPoint : MonoBehaviour
    {
    }
}
