// Stand-in for ClassTypeReference (TypeReferences): a serialized reference to a type by its full name.
using System;
using System.Linq;
using UnityEngine;

namespace TypeReferences
{
    public enum ClassGrouping { None, ByAddComponentMenu }

    [Serializable]
    public class ClassTypeReference
    {
        [SerializeField] private string typeName;

        /// <summary>The type named; searched in every loaded assembly.</summary>
        public Type Type => string.IsNullOrEmpty(typeName) ? null :
            Type.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
    }

    /// <summary>Restricts a ClassTypeReference field to the classes that extend a base type.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ClassExtendsAttribute : Attribute
    {
        public Type BaseType { get; }
        public ClassGrouping Grouping { get; set; }
        public bool HideCommonAncestors { get; set; }

        public ClassExtendsAttribute(Type baseType) { BaseType = baseType; }
    }
}
