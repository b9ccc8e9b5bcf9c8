using UnityEngine;

namespace AnimationFsm
{
    /// <summary>Names an animation state, for the filters of the state transition library.</summary>
    [CreateAssetMenu(fileName = "AnimationStateId", menuName = "Shining Legacy/Animation Fsm/Animation State Id", order = 3)]
    public class AnimationStateId : ScriptableObject
    {
    }
}
