// Stand-in for Ultimate Clean GUI Pack (UltimateClean): an on/off switch; a click on its Button toggles it.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UltimateClean
{
    public class Switch : MonoBehaviour
    {
        [SerializeField] private bool isOn;

        public UnityEvent<bool> onSwitchToggled = new UnityEvent<bool>();

        private void Awake()
        {
            if (TryGetComponent(out Button button)) button.onClick.AddListener(Toggle);
        }

        public bool IsToggled() => isOn;

        /// <summary>Sets the state and raises onSwitchToggled.</summary>
        public void Set(bool value)
        {
            isOn = value;
            onSwitchToggled.Invoke(value);
        }

        public void Toggle() => Set(!isOn);
    }
}
