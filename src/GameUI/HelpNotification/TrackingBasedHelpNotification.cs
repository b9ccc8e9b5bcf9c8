/*
 * A help notification that turns itself off once a tracked counter has risen by ThreesholdValue
 * since the reference captured at Reset. Until then it shows whenever the subclass's
 * ShouldShowHelp agrees. The reference is kept in PlayerPrefs under a key derived from
 * PlayerPrefsKey. TrackingBase supplies every setting from serialized fields and always wants to
 * show.
 */
using UnityEngine;

namespace GameUI.HelpNotification
{
    [System.Serializable]
    abstract internal class TrackingBasedHelpNotification : HelpManager.HelpNotification
    {
        /// <summary>
        /// The tracked counter's value at the last Reset. OnTryShowNotification compares progress
        /// against it.
        /// </summary>
        private int referenceValue;

        protected TrackingManager trackingManager;

        protected abstract TrackingManager.TrackingKeys ValueToTrack { get; }
        protected abstract int ThreesholdValue { get; } 
        protected abstract bool ShouldShowHelp();

        private string ReferenceValuePlayerPrefsKey
        {
            get { return PlayerPrefsKey + "::TrackingReferenceValue"; }
        }

        public override void LoadFromPlayerPrefs()
        {
            base.LoadFromPlayerPrefs();
            referenceValue = PlayerPrefs.GetInt(ReferenceValuePlayerPrefsKey, 0);
        }

        public override void SaveToPlayerPrefs()
        {
            base.SaveToPlayerPrefs();
            // Only positive references are written, so a reference of 0 leaves any stored value
            // unchanged. A missing key loads as 0.
            if (referenceValue > 0)
            {
                PlayerPrefs.SetInt(ReferenceValuePlayerPrefsKey, referenceValue);
            }
        }

        public override void OnEnable()
        {
            base.OnEnable();
            trackingManager = GameManagers.GetManager<TrackingManager>();
        }

        public override void Reset()
        {
            base.Reset();
            
            // Reset can run before OnEnable has fetched the manager, so the manager is fetched
            // here when still null.
            if (trackingManager == null)
            {
                trackingManager = GameManagers.GetManager<TrackingManager>();
            }
            referenceValue = trackingManager.GetTrackingValue(ValueToTrack);
        }

        public override bool OnTryShowNotification()
        {
            // For example, with reference 2, a current value of 5 and threshold 3, the difference
            // 3 reaches the threshold. The notification is disabled and the method returns false.
            if (trackingManager.GetTrackingValue(ValueToTrack) - referenceValue >= ThreesholdValue)
            {
                Disable();
            }
            else if (ShouldShowHelp())
            {
                ShowNotification();
                // Returns true only when the notification was actually shown.
                return true;
            }

            return false;
        }
    }

    [System.Serializable]
    internal class TrackingBase : TrackingBasedHelpNotification
    {
        [SerializeField] private TrackingManager.TrackingKeys valueToTrack = default;
        [SerializeField] private int threesholdValue = 1;
        [SerializeField] private bool showInBattle = true;
        [SerializeField] private bool showInExploration = true;
        [SerializeField] private bool showInMenu = false;
        [SerializeField] private float timeBetweenNotification = 90;
        /// <summary>
        /// This key prefixes the reference value's PlayerPrefs key. Each configured instance needs
        /// its own key, or instances share stored state.
        /// </summary>
        [SerializeField] private string playerPrefsKey = "";

        protected override string PlayerPrefsKey { get { return playerPrefsKey; } }
        protected override float TimeBetweenNotification { get {return timeBetweenNotification; }  }
        protected override bool ShowInBattle { get { return showInBattle; } }
        protected override bool ShowInExploration { get { return showInExploration; } }
        protected override bool ShowInMenu { get { return showInMenu; } }
        protected override TrackingManager.TrackingKeys ValueToTrack { get { return valueToTrack; } }
        protected override int ThreesholdValue { get { return threesholdValue; } }
        protected override bool ShouldShowHelp()
        {
            // Because this always wants to show, the notification appears whenever the base class
            // allows until the tracked counter reaches the threshold.
            return true;
        }
    }
}
