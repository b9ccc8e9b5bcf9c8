using UnityEngine;

namespace AnimationFsm
{
    /// <summary>Names an action that a card or a weapon requests from the animation state machine.</summary>
    [CreateAssetMenu(fileName = "ActionStateId", menuName = "Shining Legacy/Animation Fsm/Action State Id", order = 2)]
    public class ActionStateId : ScriptableObject
    {
    }
}
