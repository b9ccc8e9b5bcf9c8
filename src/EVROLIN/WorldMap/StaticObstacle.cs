/*
 * A component whose Start and Update hooks are both empty.
 */
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public class StaticObstacle : MonoBehaviour
    {
        private void Start()
        {
        }

        private void Update()
        {
        }
    }
}
