/*
 * Finds types by reflection over every assembly loaded in the current AppDomain. GetDerivedClass
 * keeps concrete classes with no open generic parameters that are assignable to the base,
 * including the base itself when it is concrete. The query is lazy, so the scan runs again on each
 * enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Helpers
{
    public static class Class
    {
        // Every concrete class of the loaded assemblies that can be assigned to T (for type pickers).
        public static IEnumerable<Type> GetDerivedClass<T>() => GetDerivedClass(typeof(T));

        public static IEnumerable<Type> GetDerivedClass(Type baseType)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(GetLoadableTypes)
                .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && baseType.IsAssignableFrom(type));
        }

        static IEnumerable<Type> GetLoadableTypes(System.Reflection.Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                // When some types of an assembly fail to load, the ones that did load are still
                // returned instead of losing the whole assembly.
                return e.Types.Where(type => type != null);
            }
        }
    }
}
