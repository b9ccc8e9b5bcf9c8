/*
 * Reads a named field or property from a component, both named by serialized strings, using
 * reflection on each call. The component type and then the member are looked up, and failures log
 * an error and return default(T).
 */
using System;
using System.Reflection;
using UnityEngine;

namespace EVROLIN
{
    // A field or property of a component type, read by reflection on a game object.
    [Serializable]
    public class ComponentField<T>
    {
        [SerializeField] private string componentType;
        [SerializeField] private string fieldName;

        public T GetValue(GameObject gao)
        {
            // The type name is resolved again on every call; an unknown type counts as a missing
            // component.
            Type type = FindType(componentType);
            Component component = type != null ? gao.GetComponent(type) : null;
            if (component == null)
            {
                Debug.LogError($"Component {componentType} not found on {gao.name}");
                return default;
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Walks up the base types because GetField with these flags does not return private
            // members declared in base classes. At each level, a field is checked before a
            // property.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(fieldName, flags);
                // The cast needs the stored type to match; for example, an int field read through
                // ComponentField<float> throws InvalidCastException on unboxing.
                if (field != null)
                    return (T)field.GetValue(component);
                PropertyInfo property = t.GetProperty(fieldName, flags);
                if (property != null)
                    return (T)property.GetValue(component);
            }

            Debug.LogError($"Field {fieldName} not found on {componentType}");
            return default;
        }

        static Type FindType(string typeName)
        {
            // Type.GetType only finds names in the calling assembly or the core library unless the
            // name is assembly-qualified. Otherwise every loaded assembly is searched, and the
            // first match is used.
            Type type = Type.GetType(typeName);
            if (type != null)
                return type;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName);
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
