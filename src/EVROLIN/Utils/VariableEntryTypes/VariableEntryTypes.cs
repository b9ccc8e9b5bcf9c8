/*
 * Closed subclasses pinning VariableEntry to Unity Localization's int, float, string and
 * localized-string variables; the last nests one LocalizedString inside another.
 */
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace EVROLIN.Utils.VariableEntryTypes
{
    [System.Serializable]
    public class Int : VariableEntry<IntVariable>
    {
    }

    [System.Serializable]
    public class Float : VariableEntry<FloatVariable>
    {
    }
    
    [System.Serializable]
    public class String : VariableEntry<StringVariable>
    {
    }
	
    [System.Serializable]
    public class LocalizedString : VariableEntry<UnityEngine.Localization.LocalizedString>
    {
    }
}
