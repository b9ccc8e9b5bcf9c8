/*
 * Fills a card preview's smart-string arguments in two places: a dictionary of texts and typed
 * variables on the localized string.
 */
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace CardEngine.CardEffect
{
    public partial class PreviewContext
    {
        // Sets a smart string argument: as text in the args dictionary, and as a variable of the localized string.
        public void SetSmartStringArg<T>(string arg, T value)
        {
            // Nothing is stored when argument preparation is off or the argument has no name.
            if (!prepareSmartStringArgs || string.IsNullOrEmpty(arg))
                return;

            smartStringArgs ??= new Dictionary<string, string>();
            // A LocalizedString value is stored as its text in the current locale, and a null
            // value is stored as a null entry.
            smartStringArgs[arg] = value is LocalizedString localized ? localized.GetLocalizedString() : value?.ToString();

            if (localizedString != null)
            {
                // The cases are tried in order, so a ready IVariable is passed through unchanged.
                // For example, 3 becomes an IntVariable with Value 3, and any other type becomes
                // its text.
                localizedString[arg] = value switch
                {
                    IVariable variable => variable,
                    int intValue => new IntVariable { Value = intValue },
                    float floatValue => new FloatVariable { Value = floatValue },
                    bool boolValue => new BoolVariable { Value = boolValue },
                    _ => new StringVariable { Value = value?.ToString() }
                };
            }
        }
    }
}
