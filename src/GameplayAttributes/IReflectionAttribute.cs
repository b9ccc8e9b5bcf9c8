using UnityEngine;

namespace GameplayAttributes
{
    // An attribute whose value is read from a component of the game object instead of the attributes component.
    public interface IReflectionAttributeBase
    {
        /// <summary>
        /// When true, the value is read from the preview game object.
        /// </summary>
        bool ReadFromPreviewGameObject { get; }
    }

    public interface IReflectionAttribute<T> : IReflectionAttributeBase
    {
        /// <summary>
        /// gao is the object whose component supplies the value.
        /// </summary>
        T GetValue(GameObject gao);
    }
}
