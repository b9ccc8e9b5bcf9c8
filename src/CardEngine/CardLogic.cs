/*
 * Drives one card object in battle, tying a CardInstance to its on-screen display, its input and
 * the CardsManager. Setup binds the instance and manager, Awake caches components, and Start
 * subscribes to the instance's attribute changes so the summary text and upgrade effect refresh.
 * ChangeStack switches input listeners on only while the owning stack allows playing cards. A
 * press records a grab offset, dragging tracks vertical travel to enter or leave target mode, and
 * release plays the card, sends it to the active discard area or toggles inspection. Summary
 * arguments are always recomputed against the battle preview.
 */
using System.Collections.Generic;
using Battle;
using DG.Tweening;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;
using UnityEngine.Events;

namespace CardEngine
{
    public class CardLogic : MonoBehaviour, IAttributesProvider
    {
        private CardsManager cardsManager;

        [SerializeField] private CardDisplay cardDisplay;

        [SerializeField] private GameObject cardMesh;

        public Canvas cardFrontCanvas;

        private Vector3 selectionOffset;
        private bool isDraggingCard = false;
        /// <summary>
        /// Null while the card belongs to no stack; it decides whether input listeners are
        /// registered and where inspection requests go.
        /// </summary>
        private CardsStack currentStack;

        private SelectableObject selectableObject;

        private AttributesComponent attributesComponent;

        private CardInstance cardInstance;
        public CardDescriptor CardDescriptor => cardInstance.CardDescriptor;
        public bool Exhaust => cardInstance.Exhaust;
        public bool Ephemeral => cardInstance.Ephemeral;
        public bool Patient => cardInstance.Surplus;

        /// <summary>
        /// Also true when the manager reports this card as the dragged one, even if the local flag
        /// is clear.
        /// </summary>
        public bool IsDragged => isDraggingCard || cardsManager.CardBeingDragged == this;
        public bool IsInspected() => currentStack != null && currentStack.CardInspected == this;

        public CardsStack CurrentStack => currentStack;

        public CardDisplay CardDisplay => cardDisplay;

        public CardInstance CardInstance => cardInstance;

        private Collider cardCollider;

        private bool exhausted;

        /// <summary>
        /// Shared by every card and created lazily by the PreviewConfig property.
        /// </summary>
        private static PreviewConfig previewConfig;
        private Tween rotationTween;
        private bool isCursorInActiveDiscardArea;
        private Tween dragZOffsetTween;
        private Vector2 dragCursorOrigin;
        private Vector2 lastDragCursorPos;
        /// <summary>
        /// Captured on the first drag event; an inspected card uses a zero play threshold instead
        /// of the configured drop offset.
        /// </summary>
        private bool cardDraggedWasInspected = false;

        public bool Exhausted => exhausted;

        /// <summary>
        /// Must run before Start and OnDestroy, which dereference cardInstance; the display
        /// callback refreshes the summary arguments whenever the display asks for it.
        /// </summary>
        public void Setup(CardInstance cardInstance, CardsManager cardsManager)
        {
            this.cardInstance = cardInstance;
            attributesComponent = cardInstance.GetComponent<AttributesComponent>();
            this.cardsManager = cardsManager;
            cardDisplay.Setup(cardInstance, () => { UpdateCardSummaryArgs(); });
        }

        private void Awake()
        {
            selectableObject = GetComponent<SelectableObject>();
            // The front canvas is bound to the main camera so the world-space UI renders from the
            // player's view.
            cardFrontCanvas.worldCamera = Camera.main;
            cardCollider = GetComponent<Collider>();
            cardDisplay.onUiEffectComplete.AddListener(OnUiEffectComplete);
        }

        public void SetExhausted()
        {
            exhausted = true;
        }

        private void Start()
        {
            // Subscriptions go through the instance's own component; if the cast fails, no
            // attribute change will refresh this card.
            var attributesComponent = this.cardInstance.AttributesComponent as AttributesComponent;
            if (attributesComponent != null)
            {
                attributesComponent.AddCurrentValueChangedListener(GlobalSettings.GameplayAttributes.upgradeLevel, OnCardUpgraded);
                attributesComponent.AddCurrentValueChangedListener(GlobalSettings.GameplayAttributes.exhaust, OnCardAttributesChanged);
                attributesComponent.AddCurrentValueChangedListener(GlobalSettings.GameplayAttributes.ephemeral, OnCardAttributesChanged);
                attributesComponent.AddCurrentValueChangedListener(GlobalSettings.GameplayAttributes.surplus, OnCardAttributesChanged);
                attributesComponent.AddCurrentValueChangedListener(GlobalSettings.GameplayAttributes.fast, OnCardAttributesChanged);
            }

            // Highlight is forced off when the card has no stack or its stack cannot play cards.
            UpdateHighlight(!currentStack || !currentStack.canPlayCards);
        }

        private void OnDestroy()
        {
            // Must remove exactly the subscriptions added in Start; keep the two attribute lists
            // in step.
            var attributesComponent = this.cardInstance.AttributesComponent as AttributesComponent;
            if (attributesComponent != null)
            {   
                attributesComponent.RemoveCurrentValueChangedListener(GlobalSettings.GameplayAttributes.upgradeLevel, OnCardUpgraded);
                attributesComponent.RemoveCurrentValueChangedListener(GlobalSettings.GameplayAttributes.exhaust, OnCardAttributesChanged);
                attributesComponent.RemoveCurrentValueChangedListener(GlobalSettings.GameplayAttributes.ephemeral, OnCardAttributesChanged);
                attributesComponent.RemoveCurrentValueChangedListener(GlobalSettings.GameplayAttributes.surplus, OnCardAttributesChanged);
                attributesComponent.RemoveCurrentValueChangedListener(GlobalSettings.GameplayAttributes.fast, OnCardAttributesChanged);
            }
        }

        public void OnTargetUpdate(TargetList newTargetList)
        {
            UpdateCardSummaryArgs(newTargetList);
        }

#region Dynamic Card Description
        /// <summary>
        /// Exhaust, ephemeral, surplus and fast changes alter the card text, so they refresh it and
        /// play the same upgrade effect.
        /// </summary>
        private void OnCardAttributesChanged(AttributeDescriptor attributeDescriptor)
        {
            UpdateCardSummaryArgs();
            cardDisplay.PlayUpgradeEffect();
        }

        private void OnCardUpgraded(AttributeDescriptor attributeDescriptor)
        {
            UpdateCardSummaryArgs();
            cardDisplay.PlayUpgradeEffect();
        }
#endregion
#region Card Activation/Stack Logic

        /// <summary>
        /// Order matters: listeners come off the old playable stack, any drag in progress is
        /// cancelled through the manager, and listeners go on only if the new stack can play cards,
        /// so they stay registered exactly while the current stack allows play. The summary refresh
        /// runs before currentStack is reassigned.
        /// </summary>
        public void ChangeStack(CardsStack newStack)
        {
            if (currentStack != newStack)
            {
                if (currentStack != null && currentStack.canPlayCards)
                {
                    RemoveListeners();
                }

                // Leaving a stack mid-drag ends target mode and the drag, so the manager is not
                // left holding this card.
                if (isDraggingCard)
                {
                    cardsManager.ExitTargetMode(this);
                    cardsManager.OnEndDragCard(this);
                    isDraggingCard = false;
                }
                if (newStack != null && newStack.canPlayCards)
                {
                    RegisterListeners();
                    UpdateCardSummaryArgs();
                }
                currentStack = newStack;
            }
        }

        /// <summary>
        /// Pairs with RemoveListeners; callers other than ChangeStack must keep both calls
        /// balanced.
        /// </summary>
        public void RegisterListeners()
        {
            selectableObject.onSelect.AddListener(OnCardClicked);
            selectableObject.onDrag.AddListener(OnCardDrag);
            selectableObject.onRelease.AddListener(OnCardRelease);
            cardsManager.CharactersManager.onCharacterSelected.AddListener(OnCharacterSelected);
        }

        public void RemoveListeners()
        {
            selectableObject.onSelect.RemoveListener(OnCardClicked);
            selectableObject.onDrag.RemoveListener(OnCardDrag);
            selectableObject.onRelease.RemoveListener(OnCardRelease);
            cardsManager.CharactersManager.onCharacterSelected.RemoveListener(OnCharacterSelected);
        }

        private void OnCharacterSelected(Character character)
        {
            UpdateCardSummaryArgs();
        }

        public void ShowFront(bool show)
        {
            cardFrontCanvas.gameObject.SetActive(show);
        }
#endregion
#region Card Appearance/Effects
        /// <summary>
        /// Once a display effect ends, the highlight is recomputed without forcing it off.
        /// </summary>
        private void OnUiEffectComplete()
        {
            UpdateHighlight(false);
        }

        /// <summary>
        /// No highlight when forced off, when this card is the one being played, when the selected
        /// hero cannot use it, or while the display plays an effect. A usable card glows if it has
        /// potential targets, otherwise it is only highlighted.
        /// </summary>
        public void UpdateHighlight(bool forceOff = false)
        {
            bool shouldHighLight = false;
            if (!forceOff && cardsManager.CardInstanceBeingPlayed != this.CardInstance)
            {
                Hero selectedHero = cardsManager.CharactersManager.GetSelectedHero();
                shouldHighLight = CanHeroUseCard(selectedHero);
            }

            if (shouldHighLight && !cardDisplay.IsPlayingEffect())
            {
                cardDisplay.SetHighlightState(HasPotentialTargets() ? CardDisplay.HighLightState.Glowing : CardDisplay.HighLightState.Highlighted);
            }
            else
            {
                cardDisplay.SetHighlightState(CardDisplay.HighLightState.None);
            }
        }

        /// <summary>
        /// Command cards skip the hero checks and pass the hero straight to CanUseCard, even when
        /// no hero is selected; every other category needs a selected hero able to play cards.
        /// </summary>
        private bool CanHeroUseCard(Hero hero)
        {
            if ((cardInstance.CardCategory == CardCategory.CommandCard))
            {
                return cardInstance.CanUseCard(hero, cardsManager.BattleManager);
            }
            if (hero == null)
            {
                return false;
            }
            return hero.CanPlayCards() && cardInstance.CanUseCard(hero, cardsManager.BattleManager);
        }

        public bool CanSelectedHeroUseCard()
        {
            return CanHeroUseCard(cardsManager.CharactersManager.GetSelectedHero());
        }

        public bool HasPotentialTargets()
        {
            var hero = cardsManager.CharactersManager.GetSelectedHero();
            return CanHeroUseCard(hero) && cardInstance.HasPotentialTargets(cardsManager.BattleManager, hero);
        }

        /// <summary>
        /// Created once with battlePhasesToSimulate null and reused for every preview sync.
        /// </summary>
        public static PreviewConfig PreviewConfig {
            get {
                if (previewConfig == null)
                {
                    previewConfig = new PreviewConfig() {battlePhasesToSimulate = null};
                }
                return previewConfig;
            }
        }


        public IAttributesComponent AttributesComponent => attributesComponent;

        /// <summary>
        /// Does nothing before Start has run, without a display or when the battle manager has no
        /// preview. It syncs the preview, then passes the selected hero's mental representation
        /// (null if the selection is not a Hero), the targets mapped into the preview and the
        /// preview's battle manager. Without an explicit list, targets come from the manager.
        /// </summary>
        public void UpdateCardSummaryArgs(TargetList targetList = null)
        {
            if (cardDisplay && didStart && cardsManager.BattleManager.BattlePreview)
            {
                var characters = cardsManager.CharactersManager.GetCurrentSelection();
                cardsManager.BattleManager.BattlePreview.Sync(PreviewConfig);
                var mentalRepresentationBattleManager = cardsManager.BattleManager.BattlePreview.GetComponent<BattleManagerBase>();
                if (targetList == null)
                {
                    targetList = cardsManager.GetTargetList(this);
                }
                cardDisplay.UpdateCardSummaryArgs((characters as Hero)?.MentalRepresentation, targetList?.ConvertTargetListToMentalRepresentation(cardsManager.BattleManager.BattlePreview), mentalRepresentationBattleManager);
            }
        }

#endregion
#region Selection/Drag Logic


        /// <summary>
        /// Keeps the object's current depth from the camera: if it sits 10 units away on screen z,
        /// the cursor is projected onto the plane 10 units in front of the camera.
        /// </summary>
        private Vector3 GetWorldPos(GameObject gao, Vector3 cursorPos)
        {
            float distance = Camera.main.WorldToScreenPoint(gao.transform.position).z;
            return Camera.main.ScreenToWorldPoint(cursorPos + new Vector3(0, 0, distance));
        }

        /// <summary>
        /// While the manager is busy a press toggles inspection instead of starting a drag;
        /// otherwise it stores the offset from the cursor's world point to the card so the card
        /// does not snap onto the cursor.
        /// </summary>
        private void OnCardClicked(Vector2 cursorPos, Vector3 hitPos, GameObject gao)
        {
            if (cardsManager.IsBusy())
            {
                if (IsInspected())
                {
                    currentStack.StopInspectCard(this);
                }
                else
                {
                    currentStack.InspectCard(this);
                }
            }
            else
            {
                isDraggingCard = false;
                selectionOffset = gao.transform.position - GetWorldPos(gao, cursorPos);
            }
        }

        /// <summary>
        /// Compute card offset on Y, in normalized space where clamped values are -1 (fully bottom) or 1 (fully top)
        /// </summary>
        /// <returns>The Y offset between the first cursor position and last one</returns>
        public float ComputeDragYOffset()
        {
            // Example: origin y 200, last y 740, screen height 1080 gives 540 / 1080 = 0.5; upward
            // travel is positive.
            return Mathf.Clamp((lastDragCursorPos.y - dragCursorOrigin.y) / Screen.height, -1, 1);
        }

        public bool CanUseActiveDiscardArea()
        {
            // Ephemeral cards can never be dropped into the active discard area.
            return isCursorInActiveDiscardArea && ComputeDragYOffset() < GlobalSettings.CardEngine.activeDiscardDropOffset && !Ephemeral;
        }
        /// <summary>
        /// Ignored entirely while the manager is busy.
        /// </summary>
        private void OnCardDrag(Vector2 cursorPos, Vector2 dragOffset, GameObject gao)
        {
            if (cardsManager.IsBusy())
            {
            }
            else
            {
                // Rechecked on every drag event, so release uses the position of the last drag
                // event.
                isCursorInActiveDiscardArea = RectTransformUtility.RectangleContainsScreenPoint(cardsManager.BattleManager.BattleUI.ActiveDiscardRectTransform, cursorPos);

                lastDragCursorPos = cursorPos;
                // The first drag event records the origin, ends any inspection on this and other
                // cards and tells the manager the drag began.
                if (!isDraggingCard)
                {
                    dragCursorOrigin = cursorPos;
                    cardDraggedWasInspected = IsInspected();
                    isDraggingCard = true;
                    if (currentStack)
                    {
                        if (cardDraggedWasInspected)
                        {
                            currentStack.StopInspectCard(this);
                        }
                        currentStack.StopInspectOtherCard(this);
                    }
                    cardsManager.OnBeginDragCard(this);
                }

                // When the manager does not let the card follow the cursor, the card instead eases
                // to local z -0.5 over one second; the null check starts only one such tween per
                // drag.
                if (cardsManager.ShouldDragCard(this))
                {
                    gao.transform.position = GetWorldPos(gao, cursorPos - dragOffset) + selectionOffset;
                }
                else if (dragZOffsetTween == null)
                {
                    var pos = gao.transform.localPosition;
                    pos.z = -0.5f;
                    dragZOffsetTween ??= transform.DOLocalMove(pos, 1);
                }

                var dragDeltaNormalizedY = ComputeDragYOffset();

                // The neutral zone gives hysteresis: with threshold 0.2 and zone 0.05, target mode
                // starts above 0.25 and ends below 0.15, so small jitter near the line does not
                // toggle it.
                float ySelectionThreshold = cardDraggedWasInspected ? 0.0f : GlobalSettings.CardEngine.playCardDropOffset;

                if (cardsManager.IsInTargetMode(this))
                {
                    if (dragDeltaNormalizedY < ySelectionThreshold - GlobalSettings.CardEngine.playCardNeutralZone)
                    {
                        cardsManager.ExitTargetMode(this);
                        if (rotationTween != null)
                        {
                            // Rewinds the straightening rotation, then kills and clears the tween
                            // once the rewind finishes.
                            rotationTween.SmoothRewind();
                            rotationTween.OnComplete(() =>
                            {
                                rotationTween.Kill();
                                rotationTween = null;
                            });
                        }
                    }
                    else
                    {
                        cardsManager.UpdateCursorPos(this, cursorPos, true);
                    }
                }
                else if (dragDeltaNormalizedY > ySelectionThreshold + GlobalSettings.CardEngine.playCardNeutralZone)
                {
                    // Entering target mode also needs a free manager and the heroes' turn phase.
                    if (CanSelectedHeroUseCard() && !cardsManager.IsBusy() && cardsManager.BattleManager.IsInPhase(TurnPhase.HeroesTurn))
                    {
                        cardsManager.EnterTargetMode(this, cardsManager.CharactersManager.GetSelectedHero());
                        var eulerAngles = transform.rotation.eulerAngles;
                        eulerAngles.z = 0;
                        // Auto-kill is off so the tween survives completion and can still be
                        // rewound when the card is pulled back down.
                        rotationTween = transform.DORotate(eulerAngles, 0.5f).SetAutoKill(false);
                    }
                }
            }
        }

        private void OnCardRelease(GameObject gao)
        {
            if (cardsManager.IsBusy())
            {
            }
            else
            {
                // References are dropped so the next drag can create fresh tweens.
                dragZOffsetTween = null;
                rotationTween = null;
                if (isDraggingCard)
                {
                    if (cardsManager.IsInTargetMode(this))
                    {
                        if (cardsManager.ShouldEnterMultiTargetsMode(this))
                        {
                            if (!cardsManager.IsBusy())
                            {
                                // Confirming the extra targets plays the card and leaves target
                                // mode; cancelling only leaves target mode.
                                cardsManager.EnterMultiTargetsMode(this, () =>
                                {
                                    cardsManager.TryPlayCard(this);
                                    cardsManager.ExitTargetMode(this);
                                }, () => { cardsManager.ExitTargetMode(this); });
                            }
                        }
                        else
                        {
                            // The preview is synced before playing, and target mode is exited
                            // whether or not the play happened.
                            cardsManager.BattleManager.BattlePreview.Sync(PreviewConfig);
                            if (!cardsManager.IsBusy())
                            {
                                cardsManager.TryPlayCard(this);
                            }

                            cardsManager.ExitTargetMode(this);
                        }
                    }
                    else if (CanUseActiveDiscardArea() && cardsManager.BattleManager.IsInPhase(TurnPhase.HeroesTurn))
                    {
                        cardsManager.TriggerActiveDiscardEffects(this);
                    }

                    // Rechecked because ChangeStack, if reached during the calls above, already
                    // ends the drag and clears the flag.
                    if (isDraggingCard)
                    {
                        cardsManager.OnEndDragCard(this);
                    }
                }

                if (currentStack)
                {
                    // A release without a drag is a click and toggles inspection; after a drag the
                    // card stops being inspected, and the stack lays its cards out again either
                    // way.
                    if (!isDraggingCard)
                    {
                        if (IsInspected())
                        {
                            currentStack.StopInspectCard(this);
                        }
                        else
                        {
                            currentStack.InspectCard(this);
                        }
                    }
                    else
                    {
                        currentStack.StopInspectCard(this);
                    }
                    currentStack.RequestPositionUpdate();
                }

                isDraggingCard = false;
                isCursorInActiveDiscardArea = false;
            }
        }
#endregion

#region Card Appearance/Effects

        public void PlayExhaustEffect(System.Action onComplete = null)
        {
            // The mesh is hidden and the collider disabled so the card can no longer be picked
            // while the exhaust effect plays; onComplete is handed to the display.
            cardMesh.SetActive(false);
            cardCollider.enabled = false;
            cardDisplay.PlayExhaustEffect(onComplete);
        }

        public void PlayAppearanceEffect()
        {
            // The mesh stays hidden and the highlight cleared until the display's appearance
            // effect completes.
            cardMesh.SetActive(false);
            cardDisplay.SetHighlightState(CardDisplay.HighLightState.None);
            cardDisplay.PlayAppearanceEffect(() =>
            {
                cardMesh.SetActive(true);
            });
        }
#endregion  
    }
}
