/*
 * Serializable name/value pairs of Unity Localization variables, plus an extension that adds a
 * list of them to a LocalizedString.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization;

namespace EVROLIN.Utils
{
    [System.Serializable] // Needed for serialization
    public abstract class VariableEntry
    {
        public string Name;
        public abstract IVariable Value { get; }

        /// <summary>
        /// Both members return what Helpers.Class.GetDerivedClass gives for VariableEntry, one as a
        /// method and one as a property.
        /// </summary>
        public static IEnumerable<Type> GetVariableClasses() =>
            Helpers.Class.GetDerivedClass<VariableEntry>();
        public static IEnumerable<Type> VariableClasses => Helpers.Class.GetDerivedClass<VariableEntry>();
    }

    [System.Serializable]
    public  class VariableEntry<T> : VariableEntry where T : IVariable
    {
        [UnityEngine.SerializeField] private T value;
        public override IVariable Value => value;
    }
    
    public static class LocalizedStringExtensions
    {
        /// <summary>
        /// Adds entries in list order, each under its Name, with the value taken from the entry's
        /// Value property.
        /// </summary>
        public static void AddVariables(this LocalizedString localizedString, List<VariableEntry> variables)
        {
            foreach (var item in variables)
            {
                localizedString.Add(item.Name, item.Value);
            }
        }
    }
}
