/*
 * Fills a TMP dropdown with the names of the available locales, in their list order. The dropdown
 * index therefore equals the locale index. The currently selected locale is preselected, and
 * changing the selection switches the selected locale.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine.Localization.Settings;

namespace GameUI
{
    public class LocaleSelector : UnityEngine.MonoBehaviour
    {
        void Start()
        {
            if (TryGetComponent<TMP_Dropdown>(out var dropdown))
            {
                var localeOptions = new List<string>();
                // Stays 0 when the selected locale isn't in the list, so the first option is
                // preselected.
                int currentLocaleId = 0;
                for (int localeId = 0;
                     localeId < UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales.Count;
                     ++localeId)
                {
                    var locale = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales[localeId];
                    if (LocalizationSettings.SelectedLocale == locale)
                        currentLocaleId = localeId;
                    localeOptions.Add(locale.name);
                }

                // AddOptions appends, so this relies on the dropdown starting without options for
                // indices to line up with locales.
                dropdown.AddOptions(localeOptions);
                dropdown.onValueChanged.AddListener(OnLocaleSelected);
                // Assigned after the listener is attached. If this differs from the dropdown's
                // current value, the listener runs and sets the same locale again.
                dropdown.value = currentLocaleId;
            }
            else
            {
                UnityEngine.Debug.LogError("Couln't find a TMP_Dropdown component");
            }
        }

        void OnLocaleSelected(int newValue)
        {
            LocalizationSettings.SelectedLocale = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales[newValue];
        }
    }
}
