/*
 * Suggests the active discard during battle. It fires when no movement points remain after the
 * ones potentially used, the hand is not empty, the active discard attribute is at its base value,
 * and no card in hand has a potential target. The notification stops for good once the tracked
 * active discard usage has grown by activeDiscardUsageRequirement, 3 by default.
 */
using Battle;
using CardEngine;
using GameplayAttributes;
using UnityEngine;

namespace GameUI.HelpNotification
{
    [System.Serializable]
    internal class UseActiveDiscard : TrackingBasedHelpNotification
    {
        [SerializeField] private int activeDiscardUsageRequirement = 3;

        private BattleManager battleManager;
        
        protected override string PlayerPrefsKey => "UseActiveDiscardHelpNotification";
        protected override TrackingManager.TrackingKeys ValueToTrack => TrackingManager.TrackingKeys.ActiveDiscardUsage;
        protected override bool ShowInExploration => false;
        protected override int ThreesholdValue => activeDiscardUsageRequirement;

        public override void OnEnable()
        {
            base.OnEnable();
            battleManager = GameManagers.GetManager<BattleManager>();
        }

        protected override bool ShouldShowHelp()
        {
            // The remaining movement points count those already potentially used. For example, 2
            // points with 2 potentially used leaves 0 and passes.
            if (battleManager.CardsManager != null && battleManager.MovementPoints - battleManager.MovementPointsPotentiallyUsed <= 0)
            {
                var cardsInHand = battleManager.CardsManager.GetCardsInHand();

                if (battleManager.CardsManager.CountCardsInHand() == 0)
                {
                    return false;
                }

                // The help is considered only while the attribute's current value equals its base
                // value.
                if (battleManager.AttributesComponent.GetCurrentValue(GlobalSettings.CardEngine.activeDiscardAttribute) ==
                    battleManager.AttributesComponent.GetBaseValue(GlobalSettings.CardEngine.activeDiscardAttribute))
                {
                    //if any of the card's in hand still have potential targets, return false, otherwise return true
                    foreach (var card in cardsInHand)
                    {
                        // A single card in hand that still has a target is enough to suppress the
                        // help.
                        if (card.HasPotentialTargets())
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }
    }
}
