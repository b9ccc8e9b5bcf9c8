using UnityEngine;

namespace EVROLIN
{
    // Marker manager of the locomotion auto-test scene: while it is there, features do not wait for a battle.
    public class DebugLocomotionManager : MonoBehaviour
    {
    }
}
