// Stand-in for the Unity Localization package: LocalizeStringEvent, the component that shows a LocalizedString.
// While enabled it listens to its StringReference and raises OnUpdateString with the text; as the editor wires
// that event to the text component of the same object, it also sets the TMP_Text found there.
using System;
using TMPro;
using UnityEngine.Events;

namespace UnityEngine.Localization.Components
{
    [Serializable]
    public class UnityEventString : UnityEvent<string> { }

    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] private LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] private UnityEventString m_UpdateString = new UnityEventString();

        [NonSerialized] bool listening;

        public UnityEventString OnUpdateString
        {
            get => m_UpdateString;
            set => m_UpdateString = value;
        }

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                if (listening) Unlisten();
                m_StringReference = value;
                if (isActiveAndEnabled) Listen();
            }
        }

        public void RefreshString() => m_StringReference?.RefreshString();

        void OnEnable() => Listen();

        void OnDisable() => Unlisten();

        void Listen()
        {
            if (m_StringReference == null || listening) return;
            listening = true;
            m_StringReference.StringChanged += UpdateString;
        }

        void Unlisten()
        {
            if (m_StringReference != null && listening) m_StringReference.StringChanged -= UpdateString;
            listening = false;
        }

        protected virtual void UpdateString(string value)
        {
            if (TryGetComponent(out TMP_Text text)) text.text = value;
            m_UpdateString?.Invoke(value);
        }
    }
}
