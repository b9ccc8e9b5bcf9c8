using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
    // Opens its popup when asked, or when the button on the same object is clicked.
    public class PopupOpener : MonoBehaviour
    {
        [SerializeField] private Popup popupPrefab;
        [SerializeReference] private PopupParameters parameters;

        private void Awake()
        {
            if (TryGetComponent(out Button button))
            {
                // The lambda discards the returned popup so it fits the click listener.
                button.onClick.AddListener(() => OpenPopup());
            }
        }

        public Popup OpenPopup()
        {
            // The opener's own object is passed as the popup origin.
            return Popup.CreateAndOpen(popupPrefab, parameters, gameObject);
        }
    }
}
