using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace EVROLIN.Utils.VariableEntryTypes
{
    [System.Serializable]
    public class Int : VariableEntry<IntVariable>
    {
    }

    public class Float : VariableEntry<FloatVariable>
    {
    }
    
    public class String : VariableEntry<StringVariable>
    {
    }
	
    [System.Serializable]
    public class LocalizedString : VariableEntry<UnityEngine.Localization.LocalizedString>
    {
    }
}
