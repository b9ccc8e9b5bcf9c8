// Stand-in for TextMeshPro (TMPro): TMP_Dropdown, a list of options with the selected index; a click shows the options as child
// objects ("List/Item N", each showing its text), a click on one selects it and hides the list.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();
        private GameObject m_List;

        public List<OptionData> options { get => m_Options; set => m_Options = value; }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>Selected index, clamped to the options; a change notifies onValueChanged.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                int clamped = Mathf.Clamp(value, 0, m_Options.Count - 1);
                if (m_Options.Count == 0) clamped = 0;
                if (clamped == m_Value) return;
                m_Value = clamped;
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        /// <summary>Shows the options (hides them when shown).</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            if (m_List != null) { Hide(); return; }
            m_List = new GameObject("List");
            m_List.transform.SetParent(transform, false);
            for (int i = 0; i < m_Options.Count; i++)
            {
                var item = new GameObject("Item " + i);
                item.transform.SetParent(m_List.transform, false);
                item.AddComponent<TextMeshProUGUI>().text = m_Options[i].text;
                int index = i;
                item.AddComponent<Button>().onClick.AddListener(() => { value = index; Hide(); });
            }
        }

        private void Hide()
        {
            Destroy(m_List);
            m_List = null;
        }

        public void AddOptions(List<string> options)
        {
            foreach (var option in options) m_Options.Add(new OptionData(option));
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
        }
    }
}
