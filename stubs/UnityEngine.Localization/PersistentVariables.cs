// Stand-in for the Unity Localization package: persistent variables that smart strings resolve by name.
using System;

namespace UnityEngine.Localization.SmartFormat.PersistentVariables
{
    /// <summary>A value a smart string placeholder resolves to.</summary>
    public interface IVariable
    {
        object GetSourceValue();
    }

    public interface IVariableValueChanged : IVariable
    {
        event Action<IVariable> ValueChanged;
    }

    /// <summary>A typed variable; setting Value raises ValueChanged, which refreshes the strings that hold it.</summary>
    [Serializable]
    public class Variable<T> : IVariableValueChanged
    {
        [SerializeField] private T m_Value;

        public event Action<IVariable> ValueChanged;

        public T Value
        {
            get => m_Value;
            set
            {
                if (Equals(m_Value, value)) return;
                m_Value = value;
                ValueChanged?.Invoke(this);
            }
        }

        public object GetSourceValue() => m_Value;
    }

    [Serializable] public class IntVariable : Variable<int> { }
    [Serializable] public class FloatVariable : Variable<float> { }
    [Serializable] public class StringVariable : Variable<string> { }
    [Serializable] public class BoolVariable : Variable<bool> { }
}
