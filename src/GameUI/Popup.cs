/*
 * CreateAndOpen instantiates a prefab under the given parent, or under the scene canvas. It then
 * hooks the instance's cancel button and calls OnOpen, which subclasses override to read their
 * parameters. Close and Cancel both go through Finish. Finish runs once: it raises onClose or
 * onCancel, then onCloseOrCancel with the cancelled flag, then destroys the popup.
 */
using System;
using EVROLIN;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GameUI
{
    public class Popup : MonoBehaviour
    {
        [SerializeField] private Button cancelButton;

        [NonSerialized] public UnityEvent onClose = new UnityEvent();
        [NonSerialized] public UnityEvent onCancel = new UnityEvent();
        // true when cancelled
        [NonSerialized] public UnityEvent<bool> onCloseOrCancel = new UnityEvent<bool>();

        private bool closed;

        public static T CreateAndOpen<T>(T prefab, PopupParameters parameters = null, GameObject origin = null, Transform parent = null) where T : Popup
        {
            T popup = Instantiate(prefab, parent != null ? parent : GameManagers.SceneCanvas.transform);
            if (popup.cancelButton)
            {
                // Hooked on the new instance, so each opened popup cancels itself.
                popup.cancelButton.onClick.AddListener(popup.Cancel);
            }
            popup.OnOpen(origin, parameters);
            return popup;
        }

        public Popup CreateAndOpen(PopupParameters parameters, GameObject origin)
        {
            return CreateAndOpen(this, parameters, origin);
        }

        protected virtual void OnOpen(GameObject origin, PopupParameters parameters)
        {
        }

        public void Close()
        {
            Finish(false);
        }

        public void Cancel()
        {
            Finish(true);
        }

        private void Finish(bool cancelled)
        {
            // A second Close or Cancel, for example from a listener, returns here, so the events
            // fire only once.
            if (closed)
            {
                return;
            }
            closed = true;
            (cancelled ? onCancel : onClose).Invoke();
            onCloseOrCancel.Invoke(cancelled);
            // Unity destroys the object at the end of the frame, so code after a Close call still
            // runs on a live object.
            Destroy(gameObject);
        }
    }
}
