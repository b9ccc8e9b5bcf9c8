// Stand-in for UnityEngine's Animator (Mecanim): no state machine is evaluated; it keeps its parameters and speed.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo { }

    /// <summary>An animation asset: the stand-in keeps only its length.</summary>
    public class AnimationClip : Object
    {
        [SerializeField] private float m_Length = 1f;
        public float length { get => m_Length; set => m_Length = value; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly HashSet<int> triggers = new HashSet<int>();

        [SerializeField] private float m_Speed = 1f;

        public float speed { get => m_Speed; set => m_Speed = value; }

        /// <summary>No root motion without animation clips.</summary>
        public Vector3 deltaPosition => Vector3.zero;

        /// <summary>A stable hash of a parameter or state name (FNV-1a).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        public void SetBool(int id, bool value) => bools[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetTrigger(int id) => triggers.Add(id);
    }

    /// <summary>The legacy animation component: named as a type only.</summary>
    public class Animation : Behaviour { }

    /// <summary>Callbacks of an Animator state; the stand-in's Animator runs no states, so they are called by nobody but tests.</summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateMachineExit(Animator animator, int stateMachinePathHash) { }
    }
}
