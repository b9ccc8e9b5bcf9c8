/*
 * Notifications wait in a queue. Enqueuing shows one at once only when none is current. Update
 * moves on after displayTime real seconds, and ShowNext either shows the next entry or, with an
 * empty queue, clears Current and hides the panel. For example, three queued together with
 * displayTime 5 show at 0, 5 and 10 seconds, and the panel hides at 15.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;

namespace GameUI
{
    public enum NotificationType
    {
        Help,
        Information,
    }

    // Shows the notifications one after the other, each for displayTime seconds.
    public class NotificationManager : MonoBehaviour
    {
        public class Notification
        {
            public NotificationType type;
            public LocalizedString title;
            public LocalizedString message;
        }

        [SerializeField] private GameObject notificationPanel;
        [SerializeField] private LocalizeStringEvent titleText;
        [SerializeField] private LocalizeStringEvent messageText;
        [SerializeField] private float displayTime = 5f;

        private readonly Queue<Notification> pendingNotifications = new Queue<Notification>();
        private float shownTime;

        public Notification Current { get; private set; }

        private void Awake()
        {
            if (notificationPanel)
            {
                notificationPanel.SetActive(false);
            }
        }

        public void EnqueueNotification(NotificationType type, LocalizedString title, LocalizedString message)
        {
            pendingNotifications.Enqueue(new Notification { type = type, title = title, message = message });
            // While one is shown, the new one waits, and Update brings it up later.
            if (Current == null)
            {
                ShowNext();
            }
        }

        private void Update()
        {
            // realtimeSinceStartup ignores the time scale, so notifications still advance while
            // the game is paused.
            if (Current != null && Time.realtimeSinceStartup - shownTime >= displayTime)
            {
                ShowNext();
            }
        }

        private void ShowNext()
        {
            // An empty queue sets Current to null, which stops Update from advancing until the
            // next enqueue.
            Current = pendingNotifications.Count > 0 ? pendingNotifications.Dequeue() : null;
            shownTime = Time.realtimeSinceStartup;
            if (Current != null)
            {
                if (titleText)
                {
                    titleText.StringReference = Current.title;
                }
                if (messageText)
                {
                    messageText.StringReference = Current.message;
                }
            }
            if (notificationPanel)
            {
                notificationPanel.SetActive(Current != null);
            }
        }
    }
}
