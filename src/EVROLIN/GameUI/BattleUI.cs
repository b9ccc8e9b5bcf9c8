/*
 * Drives the battle screen HUD from BattleManager and CharactersManager events. It covers a single
 * end-turn button whose label and action follow the battle status, the selected character's info
 * panel, the end-of-battle message, the loot popup, the run summary and a slide-up active discard
 * panel. Setup hands in the managers, Awake builds the label caches, and Start subscribes to the
 * events that OnDestroy mostly unsubscribes again. Each Update scans the hand for dragged or
 * inspected cards to decide how far the discard panel shows and whether the end-turn button fades
 * out. The button fade, the panel slide and the highlight pulse are DOTween tweens kept in fields
 * so they can be killed or kept from restarting.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using Helpers.Localization;
using Battle;
using UnityEngine.Localization.Components;
using UnityEngine.Localization;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using EVROLIN.Inventory;
using EVROLIN.Progression;

namespace EVROLIN.GameUI
{
    public class BattleUI : MonoBehaviour
    {
        const string textGroup = "Text";
        const string activeDiscardGroup = "Active Discard";

        UnityEngine.UI.Button endTurnButton;
        [SerializeField]
        CanvasGroup endTurnButtonCanvasGroup;
        /// <summary>
        /// Any object registered here hides the end-turn button while it stays in the set. Because
        /// it is a set, registering the same object twice still takes only one unregister to clear
        /// it.
        /// </summary>
        HashSet<object> endTurnButtonHidders = new HashSet<object>();

        public Canvas deckPosition;
        public Canvas discardPosition;
        public Canvas newCardsPosition;

        public GameObject battleEndMessage;

        public GameObject deployMessage;

        public GameObject runSummary;

        // Used to keep track of the current selection
        public global::GameUI.CharacterInformation selectedCharacterInformation;

        [SerializeField]
        global::GameUI.LootPopup lootPopupPrefab;

        BattleManager battleManager;
        ProgressionManager progressionManager;


        [SerializeField]
        RectTransform activeDiscardGao;
        public RectTransform ActiveDiscardRectTransform => activeDiscardGao;

        [SerializeField]
        Image activeDiscardHighlight;
        /// <summary>
        /// hiddenYPos and displayedYPos are the panel's anchored Y at show ratio 0 and 1;
        /// SetActiveDiscardPosition interpolates between them.
        /// </summary>
        [SerializeField]
        float hiddenYPos;
        [SerializeField]
        float displayedYPos;
        [SerializeField]
        GameObject cantDiscardText;
        [SerializeField]
        GameObject summary;

        public LocalizedString battleWinString;
        public LocalizedString battleLostString;
        public LocalizedString endTurnString;
        public LocalizedString monsterTurnString;
        public LocalizedString nextBattleString;
        public LocalizedString startBattleString;
        public LocalizedString retryString;
        /// <summary>
        /// Label caches are built in Awake from the localized strings above, and
        /// UpdateEndTurnButtonText assigns them straight to the button text.
        /// </summary>
        LocalizedStringCache retryStringCache;
        LocalizedStringCache endTurnStringCache;
        LocalizedStringCache monsterTurnStringCache;
        LocalizedStringCache nextBattleStringCache;
        LocalizedStringCache startBattleStringCache;

        CharactersManager charactersManager;

        /// <summary>
        /// Each tween field is null when nothing is running. The code checks for null so it does
        /// not start a second tween, and clears the field in OnComplete callbacks or after Kill.
        /// </summary>
        Tween activeDiscardTween;
        Tween highlightTween;
        Tween endButtonAlphaTweenFadeIn;
        Tween endButtonAlphaTweenFadeOut;

        /// <summary>
        /// Last ratio applied to the discard panel, from 0 (hidden) to 1 (fully shown); it is also
        /// what the slide-down tween reads as its starting value.
        /// </summary>
        float currentActiveDiscardRatio;

        /// <summary>
        /// Records whether the stats panel was open when the info panel was last hidden, so the
        /// next selection reopens it the same way.
        /// </summary>
        bool showCharacterState;

        global::GameUI.LootPopup lootPopupInstance;

        LocalizeStringEvent runSummaryLocalizeStringEvent;

        LocalizeStringEvent localizedSummary;
        /// <summary>
        /// One dictionary reused as the smart-string argument for every active discard summary.
        /// </summary>
        Dictionary<string, string> summaryArgs = new Dictionary<string, string>();

        /// <summary>
        /// Real time of the last active discard change; Update keeps the panel forced up for 5
        /// seconds after it.
        /// </summary>
        float lastActiveDiscardChangeTime;

        /// <summary>
        /// Start dereferences battleManager and endTurnButton, which are only assigned here, so
        /// Setup has to run before this component's Start. The run summary gets a single argument,
        /// a dictionary of save data and card counts, for its smart string to read.
        /// </summary>
        public void Setup(BattleManager battleManager, EVROLIN.Progression.ProgressionManager progressionManager)
        {
            this.battleManager = battleManager;
            this.progressionManager = progressionManager;

            endTurnButton = endTurnButtonCanvasGroup.GetComponentInChildren<UnityEngine.UI.Button>();
            runSummaryLocalizeStringEvent = runSummary.GetComponentInChildren<LocalizeStringEvent>();

            var args = new Dictionary<string, object>()
            {
                { "perRunSaveData", progressionManager.RunSaveData },
                { "globalSaveData", progressionManager.GlobalSaveData },
                { "totalCardsCount", progressionManager.CardsLootTable.UniqueCardCount },
                { "discoveredCardsCount", progressionManager.GlobalSaveData.GetDiscoveredCardsCount() },
            };

            runSummaryLocalizeStringEvent.StringReference.Arguments = new object[] { args };
        }

        public void RegisterEndTurnButtonHidder(object blocker) => endTurnButtonHidders.Add(blocker);
        public void UnregisterEndTurnButtonHidder(object blocker) => endTurnButtonHidders.Remove(blocker);

        /// <summary>
        /// Single-argument overload used as the setter of the slide-down tween in Update, so
        /// animated positions never request the highlight.
        /// </summary>
        private void SetActiveDiscardPosition(float ratio)
        {
            SetActiveDiscardPosition(ratio, false);
        }
        /// <summary>
        /// Moves the panel by linear interpolation: with hiddenYPos -100 and displayedYPos 50, a
        /// ratio of 0.5 puts it at -25. The position is only written when the ratio differs from
        /// the last one applied.
        /// </summary>
        private void SetActiveDiscardPosition(float showRatio, bool highlight)
        {
            if (currentActiveDiscardRatio != showRatio)
            {
                currentActiveDiscardRatio = showRatio;
                RectTransform rt = activeDiscardGao.GetComponent<RectTransform>();

                var newY = hiddenYPos + (displayedYPos - hiddenYPos) * showRatio;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, newY);
            }

            // The highlight is a looping yoyo tween of alpha toward 1 over 0.5 s. When a step
            // completes with alpha at or below 0.1 (the end of a fade-out, since Start sets alpha
            // to 0), alpha is pinned to 0 and the tween is killed. While the highlight keeps being
            // requested, a new pulse starts as soon as highlightTween is null again.
            if (highlight && highlightTween == null)
            {
                var color = activeDiscardHighlight.color;
                color.a = 1f;
                highlightTween = activeDiscardHighlight.DOColor(color, 0.5f).SetLoops(-1, LoopType.Yoyo).OnStepComplete(() =>
                {
                    if (highlight)
                    {
                        if (activeDiscardHighlight.color.a <= 0.1f)
                        {
                            var color = activeDiscardHighlight.color;
                            color.a = 0;
                            activeDiscardHighlight.color = color;
                            highlightTween?.Kill();
                            highlightTween = null;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// During OnGoing, interactable is what tells the heroes' turn from the monsters' turn, so
        /// callers set interactable before calling this. Any status not listed here leaves the text
        /// unchanged.
        /// </summary>
        void UpdateEndTurnButtonText()
        {
            var buttonText = endTurnButton.GetComponentInChildren<TextMeshProUGUI>();
            if (battleManager.battleStatus == BattleManager.BattleStatus.OnGoing)
            {
                if (endTurnButton.interactable)
                    buttonText.text = endTurnStringCache;
                else
                    buttonText.text = monsterTurnStringCache;
            }
            else if (battleManager.battleStatus == BattleManager.BattleStatus.Won)
            {
                buttonText.text = nextBattleStringCache;
            }
            else if (battleManager.battleStatus == BattleManager.BattleStatus.Lost)
            {
                buttonText.text = retryStringCache;
            }
            else if (battleManager.battleStatus == BattleManager.BattleStatus.Deploy)
            {
                buttonText.text = startBattleStringCache;
            }
        }

        void OnLocaleChange(Locale newLocale)
        {
            UpdateEndTurnButtonText();
        }

        void Awake()
        {
            charactersManager = GameManagers.GetManager<CharactersManager>();

            retryStringCache = new LocalizedStringCache(retryString, null);
            endTurnStringCache = new LocalizedStringCache(endTurnString, null);
            monsterTurnStringCache = new LocalizedStringCache(monsterTurnString, null);
            nextBattleStringCache = new LocalizedStringCache(nextBattleString, null);
            // Only this cache gets a callback, which reruns UpdateEndTurnButtonText; OnDestroy
            // unregisters it.
            startBattleStringCache = new LocalizedStringCache(startBattleString, UpdateEndTurnButtonText);

            // The end message and run summary stay hidden until OnBattleEnd and OnBattleLost show
            // them.
            battleEndMessage.SetActive(false);
            runSummary.SetActive(false);
            cantDiscardText.SetActive(false);
        }

        void Start()
        {
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChange;

            // The button starts clickable only if the current deployment is already valid; the
            // deployment events toggle it afterwards.
            endTurnButton.interactable = battleManager.DeployementValid;
            endTurnButton.onClick.AddListener(OnEndTurnButtonClick);

            battleManager.RegisterOnPhaseStartListener(TurnPhase.HeroesTurn, OnBeginHeroPhase);
            battleManager.RegisterOnPhaseEndListener(TurnPhase.HeroesTurn, OnEndHeroPhase);
            battleManager.onBattleWin.AddListener(OnBattleWin);
            battleManager.onBattleLost.AddListener(OnBattleLost);
            battleManager.onBattleEnd.AddListener(OnBattleEnd);
            battleManager.onDeployementValid.AddListener(OnDeployementValid);
            battleManager.onDeployementInvalid.AddListener(OnDeployementInvalid);

            battleManager.CardsManager.onActiveDiscardChange.AddListener(OnActiveDiscardChange);

            charactersManager.onCharacterSelected.AddListener(OnCharacterSelected);
            charactersManager.onCharacterUnSelected.AddListener(OnCharacterUnselected);

            charactersManager.GetCurrentSelection();

            // Clearing showCharacterState first makes the panel restored here open with the stats
            // panel closed.
            showCharacterState = false;
            RestoreCharacterInformation();

            // The deploy hint shows only while the battle is in Starting; confirming deployment or
            // ending the battle hides it.
            deployMessage.SetActive(battleManager.battleStatus == BattleManager.BattleStatus.Starting);

            localizedSummary = summary.GetComponent<LocalizeStringEvent>();
            // Binds the summary to the current descriptor. OnActiveDiscardChange rebinds it later,
            // and the StringChanged subscription schedules the layout rebuild in Update.
            localizedSummary.StringReference = battleManager.CardsManager.ActiveDiscardDescriptor.summary;
            localizedSummary.StringReference.StringChanged += OnLocalizedStringChanged;

            // The highlight starts fully transparent, which the pulse in SetActiveDiscardPosition
            // relies on to detect the end of its fade-out.
            var color = activeDiscardHighlight.color;
            color.a = 0;
            activeDiscardHighlight.color = color;
            SetActiveDiscardPosition(0);

            UpdateEndTurnButtonText();
        }

        /// <summary>
        /// Carries over the stats-panel state saved when the panel was last hidden, then clears it
        /// so it applies only once.
        /// </summary>
        void OnCharacterSelected(Character character)
        {
            selectedCharacterInformation.gameObject.SetActive(true);
            selectedCharacterInformation.DisplayCharacterInformation(character, true, true, true, showCharacterState, true);
            showCharacterState = false;
        }

        void OnCharacterUnselected(Character character)
        {
            HideCharacterInformation();
        }

        public void HideCharacterInformation()
        {
            // Remembers whether the stats panel was open before clearing the panel with a null
            // character.
            showCharacterState = selectedCharacterInformation.CharacterStatsPanelActive;
            selectedCharacterInformation.DisplayCharacterInformation(null, true, true, true, false, false);
            selectedCharacterInformation.gameObject.SetActive(false);
        }

        public void RestoreCharacterInformation()
        {
            // Shows the current selection if there is one, and leaves showCharacterState as it is.
            var character = charactersManager.GetCurrentSelection();
            if (character != null)
            {
                selectedCharacterInformation.gameObject.SetActive(true);
                selectedCharacterInformation.DisplayCharacterInformation(character, true, true, true, showCharacterState, true);
            }
            else
            {
                selectedCharacterInformation.gameObject.SetActive(false);
            }
        }

        void OnActiveDiscardChange(CardEngine.ActiveDiscardDescriptor activeDiscardDescriptor)
        {
            // The StringChanged handler moves from the old string reference to the new one, so
            // only the current summary schedules layout rebuilds. A null descriptor leaves the old
            // summary text in place but unsubscribed.
            if (localizedSummary)
            {
                localizedSummary.StringReference.StringChanged -= OnLocalizedStringChanged;
                if (activeDiscardDescriptor != null)
                {
                    localizedSummary.StringReference = activeDiscardDescriptor.summary;
                    // The shared summaryArgs dictionary is set as the argument before
                    // PrepareSmartStringArgs receives it, and RefreshString runs afterwards, so
                    // the text is built from whatever that call leaves in the dictionary.
                    localizedSummary.StringReference.Arguments = new object[] { summaryArgs };
                    localizedSummary.StringReference.StringChanged += OnLocalizedStringChanged;

                    activeDiscardDescriptor.PrepareSmartStringArgs(localizedSummary.StringReference, summaryArgs, battleManager.CardsManager);
                    localizedSummary.StringReference.RefreshString();
                }
            }

            // This time is recorded even for a null descriptor, and Update uses it for the
            // 5-second force-stay-up window.
            lastActiveDiscardChangeTime = Time.realtimeSinceStartup;
        }

        void OnDestroy()
        {
            LocalizationSettings.SelectedLocaleChanged -= OnLocaleChange;
            // Undoes the Awake and Start subscriptions. Tweens are killed so their OnComplete
            // callbacks do not run against this destroyed component.
            startBattleStringCache.UnregisterOnContentChangeCallback();
            if (localizedSummary != null)
            {
                localizedSummary.StringReference.StringChanged -= OnLocalizedStringChanged;
            }

            charactersManager.onCharacterSelected.RemoveListener(OnCharacterSelected);
            charactersManager.onCharacterUnSelected.RemoveListener(OnCharacterUnselected);

            battleManager.RemoveOnPhaseStartListener(TurnPhase.HeroesTurn, OnBeginHeroPhase);
            battleManager.RemoveOnPhaseEndListener(TurnPhase.HeroesTurn, OnEndHeroPhase);
            battleManager.onBattleWin.RemoveListener(OnBattleWin);
            battleManager.onBattleLost.RemoveListener(OnBattleLost);
            battleManager.onBattleEnd.RemoveListener(OnBattleEnd);
            battleManager.onDeployementValid.RemoveListener(OnDeployementValid);
            battleManager.onDeployementInvalid.RemoveListener(OnDeployementInvalid);

            endButtonAlphaTweenFadeIn?.Kill(); endButtonAlphaTweenFadeIn = null;
            endButtonAlphaTweenFadeOut?.Kill(); endButtonAlphaTweenFadeOut = null;

            activeDiscardTween?.Kill(); activeDiscardTween = null;
            highlightTween?.Kill(); highlightTween = null;

            // Removing the listener before Cancel keeps OnCloseLootPopup, and its TerminateBattle
            // call, off the teardown path.
            if (lootPopupInstance != null)
            {
                lootPopupInstance.onCloseOrCancel.RemoveListener(OnCloseLootPopup);
                lootPopupInstance.Cancel();
            }
        }

        /// <summary>
        /// The one button has three roles, chosen by battleStatus. It ends the heroes' turn while
        /// OnGoing, confirms deployment during Deploy, and leaves the battle through
        /// TerminateBattle in every other status, such as Won or Lost after OnBattleEnd.
        /// </summary>
        void OnEndTurnButtonClick()
        {
            if (battleManager.battleStatus == BattleManager.BattleStatus.OnGoing)
            {
                battleManager.RequestEndHeroesTurn();
            }
            else if (battleManager.battleStatus == BattleManager.BattleStatus.Deploy)
            {
                battleManager.ConfirmDeployement();
                // The button stays disabled after confirming until OnBeginHeroPhase enables it
                // when the heroes' turn starts.
                endTurnButton.interactable = false;

                if (deployMessage)
                    deployMessage.SetActive(false);
            }
            else
            {
                progressionManager.TerminateBattle();
            }
        }

        void UpdateBattleEndMessage()
        {
            // Only a visible message is updated, and any status other than Won picks the lost
            // string.
            if (battleEndMessage != null && battleEndMessage.activeInHierarchy)
            {
                var localize = battleEndMessage.GetComponentInChildren<LocalizeStringEvent>();
                if (battleManager.battleStatus == BattleManager.BattleStatus.Won)
                    localize.StringReference = battleWinString;
                else
                    localize.StringReference = battleLostString;
            }
        }

        void OnDeployementValid()
        {
            endTurnButton.interactable = true;
            UpdateEndTurnButtonText();
        }

        void OnDeployementInvalid()
        {
            endTurnButton.interactable = false;
            UpdateEndTurnButtonText();
        }

        /// <summary>
        /// Re-enables the button so it can act as next battle or retry, and hides the panels that
        /// belong to the fight.
        /// </summary>
        void OnBattleEnd()
        {
            battleEndMessage.SetActive(true);
            selectedCharacterInformation.gameObject.SetActive(false);
            activeDiscardGao.gameObject.SetActive(false);
            deployMessage.SetActive(false);
            endTurnButton.interactable = true;
            UpdateBattleEndMessage();
            UpdateEndTurnButtonText();
        }

        void OnBattleWin()
        {
            var inventoryManager = GameManagers.GetManager<InventoryManager>();
            var lootParameters = new global::GameUI.LootPopup.Parameters()
            {
                // regenerateLoot rolls the same loot table again with the same inventory manager,
                // so the popup can ask for a new set.
                lootItems = progressionManager.BattleLootTable.GenerateLoot(inventoryManager),
                regenerateLoot = () => progressionManager.BattleLootTable.GenerateLoot(inventoryManager),
            };

            lootPopupInstance = global::GameUI.Popup.CreateAndOpen(lootPopupPrefab, lootParameters);
            // Closing or cancelling the popup ends the battle through OnCloseLootPopup.
            lootPopupInstance.onCloseOrCancel.AddListener(OnCloseLootPopup);
        }

        void OnBattleLost()
        {
            // Refreshing before showing makes the summary read the save data as it stands at the
            // loss.
            runSummaryLocalizeStringEvent.StringReference.RefreshString();
            runSummary.SetActive(true);
        }

        void OnCloseLootPopup(bool cancel)
        {
            // Close and cancel both terminate the battle, since the cancel flag is not read.
            progressionManager.TerminateBattle();
            lootPopupInstance = null;
        }

        void OnBeginHeroPhase()
        {
            endTurnButton.interactable = true;
            UpdateEndTurnButtonText();
        }

        void OnEndHeroPhase()
        {
            endTurnButton.interactable = false;
            UpdateEndTurnButtonText();
        }

        /// <summary>
        /// Layout rebuild countdown. StringChanged sets it to 1, the next Update decrements it to
        /// 0, and the Update after that marks the panel for rebuild and moves it below zero. Since
        /// it starts at 0, the first Update also marks a rebuild.
        /// </summary>
        int recomputeLayout;
        void OnLocalizedStringChanged(string newLocalizedString)
        {
            recomputeLayout = 1;
        }
        /// <summary>
        /// Real time when the current force-stay-up period began, or -1 when none is running.
        /// </summary>
        float forceStayUpTime = -1f;

        void Update()
        {
            float showActiveDiscardRatio = 0f;
            bool dragged = false;
            bool openActiveDiscard = false;
            bool touchesActiveDiscard = false;
            bool locked = false;
            // While any hidder is registered or the cards manager is busy, the hand is not
            // scanned, so dragged stays false and the panel can slide down.
            if (endTurnButtonHidders.Count > 0 || battleManager.CardsManager != null && battleManager.CardsManager.IsBusy())
            {
                touchesActiveDiscard = true;
            }
            else if (battleManager.CardsManager != null)
            {
                foreach (var card in battleManager.CardsManager.GetCardsInHand())
                {
                    if (card.IsDragged || card.IsInspected())
                        touchesActiveDiscard = true;

                    if (card.IsDragged)
                    {
                        dragged = true;
                        float yOffset = card.ComputeDragYOffset();

                        if (yOffset < 0)
                        {
                            // Drag depth as a share of the drop offset, capped at 1. With a drop
                            // offset of -200, a yOffset of -50 gives 0.25 and any yOffset below
                            // -200 gives 1. The deepest dragged card sets the ratio.
                            float ratio = Mathf.Max(yOffset, GlobalSettings.CardEngine.activeDiscardDropOffset) / GlobalSettings.CardEngine.activeDiscardDropOffset;
                            if (ratio > showActiveDiscardRatio)
                                showActiveDiscardRatio = ratio;
                        }

                        if (card.CanUseActiveDiscardArea())
                            openActiveDiscard = true;

                        // Dragging an ephemeral card shows the can't-discard text instead of the
                        // summary and blocks the force-stay-up below.
                        if (card.Ephemeral)
                            locked = true;
                    }
                }
            }

            // The text only toggles while dragging, so the last choice persists after the drag
            // ends.
            if (dragged)
            {
                cantDiscardText.SetActive(locked);
                summary.SetActive(!locked);
            }

            // Hide end turn button if card is active / dragged
            if (battleManager.battleStatus == BattleManager.BattleStatus.Won ||
                (battleManager.CardsManager != null && battleManager.CardsManager.CardInstanceBeingPlayed != null))
            {
                touchesActiveDiscard = true;
            }

            ShowEndTurnButton(!touchesActiveDiscard);

            {
                var timeSinceChangedActiveDiscard = Time.realtimeSinceStartup - lastActiveDiscardChangeTime;
                // The panel is forced up for 5 seconds after an active discard change. This
                // happens only while the active discard attribute differs from its base value and
                // no ephemeral card is being dragged.
                bool forceStayUp = !locked && timeSinceChangedActiveDiscard < 5f && 
                    battleManager.AttributesComponent.GetCurrentValue(GlobalSettings.CardEngine.activeDiscardAttribute) != battleManager.AttributesComponent.GetBaseValue(GlobalSettings.CardEngine.activeDiscardAttribute);

                if (forceStayUp)
                {
                    if (forceStayUpTime < 0f)
                    {
                        forceStayUpTime = Time.realtimeSinceStartup;
                    }
                }
                else
                {
                    forceStayUpTime = -1f;
                }

                // Forced showing ramps in over half a second: a t of 0.25 s gives 0.5. When not
                // forced, the clamped term is 0, which leaves the drag ratio unchanged.
                var t = Time.realtimeSinceStartup - forceStayUpTime;
                showActiveDiscardRatio = Mathf.Max(showActiveDiscardRatio, Mathf.Clamp(forceStayUp ? t * 2f : 0f, 0f, 1f));
            }

            // While dragging or forced, the panel follows the ratio directly and any slide-down is
            // killed. Otherwise a shown panel slides to 0 over one second through the
            // single-argument overload, and the null check keeps a new tween from starting every
            // frame.
            if (dragged || forceStayUpTime >= 0f)
            {
                activeDiscardTween?.Kill();
                activeDiscardTween = null;
                SetActiveDiscardPosition(showActiveDiscardRatio, openActiveDiscard);
            }
            else if (currentActiveDiscardRatio > 0 && activeDiscardTween == null)
            {
                activeDiscardTween = DOTween.To(() => currentActiveDiscardRatio, SetActiveDiscardPosition, 0, 1).OnComplete(() =>
                {
                    activeDiscardTween = null;
                });
            }

            if (recomputeLayout == 0)
            {
                LayoutRebuilder.MarkLayoutForRebuild(activeDiscardGao);
                recomputeLayout = -1;
            }
            else
            {
                --recomputeLayout;
            }
        }

        /// <summary>
        /// Fade time scales with the distance left: from alpha 0.4 a fade-in takes 0.3 s, and a
        /// full fade-out takes 0.5 s. Starting one direction kills the other. The object is
        /// reactivated before fading in because a completed fade-out deactivates it.
        /// </summary>
        void ShowEndTurnButton(bool show)
        {
            if (show)
            {
                endButtonAlphaTweenFadeOut?.Kill(); endButtonAlphaTweenFadeOut = null;

                endTurnButtonCanvasGroup.gameObject.SetActive(true);
                if (endButtonAlphaTweenFadeIn == null && endTurnButtonCanvasGroup.alpha < 1.0f)
                {
                    endButtonAlphaTweenFadeIn = endTurnButtonCanvasGroup.DOFade(1.0f, (1.0f - endTurnButtonCanvasGroup.alpha) * 0.5f).OnComplete(() =>
                    {
                        endButtonAlphaTweenFadeIn = null;
                    });
                }
            }
            else
            {
                endButtonAlphaTweenFadeIn?.Kill(); endButtonAlphaTweenFadeIn = null;

                if (endButtonAlphaTweenFadeOut == null && endTurnButtonCanvasGroup.alpha > 0.0f)
                {
                    endButtonAlphaTweenFadeOut = endTurnButtonCanvasGroup.DOFade(0.0f, endTurnButtonCanvasGroup.alpha * 0.5f).OnComplete(() =>
                    {
                        endButtonAlphaTweenFadeOut = null;
                        endTurnButtonCanvasGroup.gameObject.SetActive(false);
                    });
                }
            }
        }
    }
}
