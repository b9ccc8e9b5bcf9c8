/*
 * Schedules help tips, each a serialized subclass of the nested abstract type, and sends them to
 * the notification manager depending on whether the player is in battle, exploring or looking at a
 * popup. Awake loads each tip's disabled flag from player prefs when saving is on, and splits the
 * tips into active and disabled lists. Update polls the active tips in order, moves newly disabled
 * ones out, and stops after the first tip that shows. A global cooldown on the manager and a
 * per-tip cooldown both gate showing. ResetHelp clears stored flags and reactivates every tip, and
 * OnDestroy writes the flags back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using Helpers;
using EVROLIN.DebugGUI;
using IDrawDebugGUI = EVROLIN.DebugGUI.IDrawDebugGUI;

namespace GameUI
{
    public class HelpManager : MonoBehaviour, IDrawDebugGUI
    {
        /// <summary>
        /// Subclasses decide in OnTryShowNotification whether the tip applies now, call
        /// ShowNotification to enqueue it, and call Disable so the manager retires it on its next
        /// pass.
        /// </summary>
        [Serializable]
        public abstract class HelpNotification
        {
            [SerializeField] private LocalizedString title;
            [SerializeField] private LocalizedString message;
            private bool disabled;
            private float lastShowedTime;
            /// <summary>
            /// The disabled flag is stored under this key as 1 or 0; when the key is empty, loading
            /// logs a message and saving is skipped.
            /// </summary>
            protected abstract string PlayerPrefsKey { get; }

            public bool Disabled => this.disabled;

            /// <summary>
            /// Per-tip cooldown in real-time seconds, counted from this tip's last ShowNotification
            /// call.
            /// </summary>
            protected virtual float TimeBetweenNotification => 90f;

            protected virtual bool ShowInBattle => true;
            protected virtual bool ShowInExploration => true;
            protected virtual bool ShowInMenu => false;

            public abstract bool OnTryShowNotification();

            protected bool Disable()
            {
                // As an assignment expression, this sets the flag and returns true, so a subclass
                // can return Disable() to report that it acted.
                return this.disabled = true;
            }

            public virtual void Reset()
            {
                PlayerPrefs.DeleteKey(this.PlayerPrefsKey);
                this.disabled = false;
            }

            public virtual void LoadFromPlayerPrefs()
            {
                if (this.PlayerPrefsKey != "")
                {
                    this.disabled = PlayerPrefs.GetInt(this.PlayerPrefsKey, 0) > 0;
                }
                else
                {
                    Debug.Log("Empty player pref key");
                }
            }

            public virtual void SaveToPlayerPrefs()
            {
                if (this.PlayerPrefsKey != "")
                {
                    PlayerPrefs.SetInt(this.PlayerPrefsKey, this.disabled ? 1 : 0);
                }
            }

            protected void ShowNotification()
            {
                GameManagers.GetManager<NotificationManager>()
                    .EnqueueNotification(NotificationType.Help, this.title, this.message);
                // realtimeSinceStartup ignores Time.timeScale, so cooldowns keep running while the
                // game is paused.
                this.lastShowedTime = Time.realtimeSinceStartup;
            }

            public virtual void OnEnable()
            {
            }

            public virtual void OnDisable()
            {
            }

            public bool TryShowNotification(bool isInBattle, bool isInExploration, bool isInMenu)
            {
                // lastShowedTime starts at 0, so a tip becomes eligible only once more than
                // TimeBetweenNotification seconds have passed since startup, which is 90 s by
                // default.
                if (Time.realtimeSinceStartup - this.lastShowedTime > this.TimeBetweenNotification)
                {
                    // Contexts are checked in the order menu, battle, exploration; the first one
                    // that is both allowed and current runs the subclass check, and its result is
                    // returned without trying the others.
                    if (this.ShowInMenu && isInMenu) return this.OnTryShowNotification();
                    if (this.ShowInBattle && isInBattle) return this.OnTryShowNotification();
                    if (this.ShowInExploration && isInExploration) return this.OnTryShowNotification();
                }

                return false;
            }
        }

        /// <summary>
        /// Global cooldown shared by all tips; it restarts only when a tip reports that it was
        /// shown.
        /// </summary>
        [SerializeField] private float minimumTimeBetweenHelpNotification = 30f;
        private float lastHelpNotificationTime;

        /// <summary>
        /// Decides whether disabled flags are read from and written to player prefs; the debug GUI
        /// can flip it at runtime.
        /// </summary>
        private bool saveHelpInPlayerProfil = true;
        /// <summary>
        /// SerializeReference lets this inspector list hold instances of different HelpNotification
        /// subclasses.
        /// </summary>
        [SerializeReference] private List<HelpNotification> helpNotifications = new List<HelpNotification>();
        private readonly List<HelpNotification> disabledNotifications = new List<HelpNotification>();
        private readonly List<HelpNotification> activeNotifications = new List<HelpNotification>();


        private Battle.BattleManager battleManager;
        private const string saveHelpInPlayerProfilKey = "saveHelpInPlayerProfil";

        static IEnumerable<Type> GetHelpNotificationsClasses()
        {
            return Class.GetDerivedClass<HelpNotification>();
        }

        void Awake()
        {
            this.battleManager = GameManagers.TryGetManager<Battle.BattleManager>();

            // Defaults to 1 when the key is absent, so saving is on unless a 0 was stored.
            this.saveHelpInPlayerProfil = PlayerPrefs.GetInt(saveHelpInPlayerProfilKey, 1) > 0;
            foreach (var notification in this.helpNotifications)
            {
                if (this.saveHelpInPlayerProfil)
                {
                    notification.LoadFromPlayerPrefs();
                }

                if (notification.Disabled)
                {
                    this.disabledNotifications.Add(notification);
                    continue;
                }

                notification.OnEnable();
                this.activeNotifications.Add(notification);
            }
        }

        private bool IsInBattle()
        {
            // Counts as battle only during the heroes' turn of an ongoing battle; monster turns do
            // not count.
            return this.battleManager != null && this.battleManager.IsInPhase(Battle.TurnPhase.HeroesTurn) &&
                   this.battleManager.IsInOnGoingBattle();
        }

        private bool IsInExploration()
        {
            // With no battle manager, the player is always treated as exploring.
            return this.battleManager == null || !this.battleManager.IsInBattle();
        }

        private bool IsInMenu()
        {
            // Any Popup component under the scene canvas counts as being in a menu.
            return GameManagers.SceneCanvas.GetComponentInChildren<Popup>() != null;
        }

        // Update is called once per frame
        void Update()
        {
            // With the default 30 s minimum, a tip shown at t=100 means no tip is tried again
            // before t is above 130.
            if (Time.realtimeSinceStartup - this.lastHelpNotificationTime > this.minimumTimeBetweenHelpNotification)
            {
                var isInBattle = this.IsInBattle();
                var isInExploration = this.IsInExploration();
                var isInMenu = this.IsInMenu();

                for (var index = 0; index < this.activeNotifications.Count; index++)
                {
                    var helpNotification = this.activeNotifications[index];
                    if (helpNotification.Disabled)
                    {
                        helpNotification.OnDisable();
                        this.disabledNotifications.Add(helpNotification);
                        // Removing at the index and then decrementing it keeps the loop on the
                        // element that slid into this slot.
                        this.activeNotifications.RemoveAt(index);
                        index--;
                        continue;
                    }

                    if (helpNotification.TryShowNotification(isInBattle, isInExploration, isInMenu))
                    {
                        this.lastHelpNotificationTime = Time.realtimeSinceStartup;
                        // At most one tip is shown per window; later entries wait until the global
                        // cooldown passes again.
                        return;
                    }
                }
            }
        }

        public void ResetHelp()
        {
            foreach (var helpNotification in this.helpNotifications)
            {
                // Reset runs on active tips too, so every stored key is deleted, not only those of
                // disabled tips.
                helpNotification.Reset();
            }

            foreach (var helpNotification in this.disabledNotifications)
            {
                // Re-enabled tips are appended after the current active ones, so Update tries them
                // last.
                helpNotification.OnEnable();
                this.activeNotifications.Add(helpNotification);
            }

            this.disabledNotifications.Clear();
        }

        void OnDestroy()
        {
            // Writes the preference when a key already exists or when saving is off; the default
            // on state with no stored key leaves prefs untouched.
            if (PlayerPrefs.HasKey(saveHelpInPlayerProfilKey) || !this.saveHelpInPlayerProfil)
            {
                PlayerPrefs.SetInt(saveHelpInPlayerProfilKey, this.saveHelpInPlayerProfil ? 1 : 0);
            }

            if (this.saveHelpInPlayerProfil)
            {
                foreach (var notification in this.helpNotifications)
                {
                    notification.SaveToPlayerPrefs();
                }
            }

            // Only active tips get OnDisable here; retired tips already got it in Update, and tips
            // disabled at load never got OnEnable.
            foreach (var helpNotification in this.activeNotifications)
            {
                helpNotification.OnDisable();
            }
        }

        public string GetDebugGUIName()
        {
            return "HelpManager";
        }

        public void DrawDebugGUI()
        {
            this.saveHelpInPlayerProfil = GUILayout.Toggle(this.saveHelpInPlayerProfil, "Save Help in Player Profil");
            EVROLIN.DebugGUI.Helpers.LabelField("In Battle", this.IsInBattle());
            EVROLIN.DebugGUI.Helpers.LabelField("In Exploration", this.IsInExploration());
            EVROLIN.DebugGUI.Helpers.LabelField("In Menu", this.IsInMenu());
        }
    }
}
