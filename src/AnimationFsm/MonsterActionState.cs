/*
 * ActionState subtype for monsters that adds no behavior of its own.
 */
using Animancer;
using Sirenix.OdinInspector;
using UnityEngine;

namespace AnimationFsm
{
    public class MonsterActionState : ActionState
    {
    }
}
