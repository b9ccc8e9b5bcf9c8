using System;
using UnityEngine.Localization;

namespace Helpers.Localization
{
    // Keeps the text of a LocalizedString, refreshed when the string (or the locale) changes.
    public class LocalizedStringCache
    {
        private readonly LocalizedString localizedString;
        private readonly Action onContentChange;
        private string value;

        public LocalizedStringCache(LocalizedString localizedString, Action onContentChange = null)
        {
            this.localizedString = localizedString;
            this.onContentChange = onContentChange;
            value = localizedString.GetLocalizedString();
            localizedString.StringChanged += OnStringChanged;
        }

        private void OnStringChanged(string newValue)
        {
            // the first call, on subscription, brings the value already read: no change
            if (newValue == value)
                return;
            value = newValue;
            onContentChange?.Invoke();
        }

        public void UnregisterOnContentChangeCallback()
        {
            localizedString.StringChanged -= OnStringChanged;
        }

        public override string ToString() => value;

        public static implicit operator string(LocalizedStringCache cache) => cache?.value;
    }
}
