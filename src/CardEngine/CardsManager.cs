/*
 * Runs the battle's card piles. It creates a card object for each card instance and moves cards
 * between the hand, draw deck, discard pile, showcase stack and selection stack as they are drawn,
 * played, discarded, exhausted or offered in a selection popup. Setup must be called before Start,
 * which builds the deck from the list and random generator Setup stored. Playing a card, using an
 * active discard and exhausting the decks of dead non-main heroes all share the single currentTask
 * slot, so only one of them runs at a time. Exhausted cards are queued when their effect ends and
 * destroyed on a later Update, but never while they are still the card being played.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Battle;
using CardEngine.CardEffect;
using CardEngine.CardEffect.Triggers;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameplayAttributes;
using Helpers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using Random = System.Random;

namespace CardEngine
{
    public class CardsManager : CardsManagerBase
    {
        [SerializeField]
        CardsStack hand;

        [SerializeField]
        CardsStack deck;

        [SerializeField]
        CardsStack discardPile;

        [SerializeField]
        CardsShowcaseStack newCardStack;

        [SerializeField]
        CardsSelectionStack cardsSelectionStack;

        [SerializeField]
        GameUI.CardsSelectionStackPopup cardsSelectionStackPopup;

        /// <summary>
        /// Used as the screen-space depth when a new card is spawned, and as the minimum depth when
        /// Update places the deck, discard and showcase stacks in front of the camera.
        /// </summary>
        [SerializeField]
        float deckDistanceFromCamera = 15.0f; //We need to make sure that the camera is far enough from the stack to catch stacks that are across the screen

        [SerializeField]
        CardLogic cardPrefab; // The card prefab to instantiate for cards in the deck

        [SerializeField, Layer]
        int cardsLayer;

        /// <summary>
        /// Stored by Setup and read once in Start, where each entry becomes a card object in the
        /// draw deck.
        /// </summary>
        List<CardInstance> startingDeck;

        /// <summary>
        /// Every card object AddCard creates is appended here and nothing removes entries.
        /// OnDestroy destroys whatever is still alive and skips entries Unity already reports as
        /// null.
        /// </summary>
        private List<CardLogic> instantiatedCards = new();

        /// <summary>
        /// Filled by the exhaust effect's completion callback, read by IsPendingForExhaust and
        /// drained by Update. Being a set, queueing the same card twice adds one entry.
        /// </summary>
        private readonly HashSet<CardLogic> cardsToDestroyNextUpdate = new();

        [System.NonSerialized]
        public UnityEvent<CardDescriptor> onPlayedCard = new();

        /// <summary>
        /// The bool is the turnDraw flag passed to AddCardToHand.
        /// </summary>
        [System.NonSerialized]
        public UnityEvent<CardLogic, bool> onDrawCard = new();

        [System.NonSerialized]
        public UnityEvent<CardLogic, DiscardType> onDiscardCard = new();

        [System.NonSerialized]
        public UnityEvent<CardLogic> onExhaustCard = new();

        [System.NonSerialized]
        public UnityEvent<CardLogic> onExitTargetMode = new();

        [System.NonSerialized]
        public UnityEvent<CardLogic> onEnterTargetMode = new();

        [System.NonSerialized]
        public UnityEvent<CardLogic> onBeginDragCard = new();

        [System.NonSerialized]
        public UnityEvent<CardLogic> onEndDragCard = new();

        /// <summary>
        /// Raised only by ChangeActiveDiscardDescriptor, and only when the descriptor reference
        /// actually changes.
        /// </summary>
        [System.NonSerialized]
        public UnityEvent<ActiveDiscardDescriptor> onActiveDiscardChange = new();

        /// <summary>
        /// Raised by OnActiveDiscardUsed with the current descriptor and the descriptor of the
        /// discarded card.
        /// </summary>
        [System.NonSerialized]
        public UnityEvent<ActiveDiscardDescriptor, CardDescriptor> onActiveDiscardUsed = new();

        private CharactersManager charactersManager;
        public CharactersManager CharactersManager => charactersManager;

        /// <summary>
        /// Update reads the x and y of these canvases' transforms as screen coordinates and
        /// projects them into the world to place the deck, discard pile and showcase stack.
        /// </summary>
        Canvas deckCanvas;
        Canvas discardCanvas;
        Canvas newCardsCanvas;

        private BattleManager battleManager;
        public BattleManager BattleManager => battleManager;

        private CardLogic cardBeingDragged;
        private TargetMode targetMode;
        /// <summary>
        /// One generator, passed in by Setup, drives the deck shuffle, random deck insertion
        /// indices and random picks from the discard pile. A given seed reproduces results only if
        /// these calls happen in the same order.
        /// </summary>
        private Random randomGenerator;

        private EVROLIN.DamagePropagationManager damagePropagationManager;

        /// <summary>
        /// Deck ids of dead non-main heroes whose cards must be exhausted. While it is non-empty,
        /// IsBusy returns true and Update tries to start ExhaustPendingDecks.
        /// </summary>
        private List<DeckID> pendingsDecksToExhaust = new List<DeckID>();
        /// <summary>
        /// The single task slot shared by card play, active discard and pending-deck exhaustion. It
        /// starts completed so the first TryPlayCard is not rejected. While it is Pending, new
        /// plays and active discards are refused.
        /// </summary>
        private UniTask currentTask = UniTask.CompletedTask;
        private ActiveDiscardDescriptor activeDiscardDescriptor = null;
        public ActiveDiscardDescriptor ActiveDiscardDescriptor => activeDiscardDescriptor;

        /// <summary>
        /// Compares references, so passing the instance already held raises nothing. Null is
        /// accepted and is announced like any other change.
        /// </summary>
        public void ChangeActiveDiscardDescriptor(ActiveDiscardDescriptor activeDiscardDescriptor)
        {
            if (this.activeDiscardDescriptor != activeDiscardDescriptor)
            {
                this.activeDiscardDescriptor = activeDiscardDescriptor;
                onActiveDiscardChange.Invoke(activeDiscardDescriptor);
            }
        }

        /// <summary>
        /// Announces the use with the current descriptor and adds 1 to the ActiveDiscardUsage
        /// tracking counter.
        /// </summary>
        public void OnActiveDiscardUsed(CardDescriptor cardDescriptor)
        {
            onActiveDiscardUsed.Invoke(activeDiscardDescriptor, cardDescriptor);
            GameManagers.GetManager<TrackingManager>().IncrementTrackingValue(TrackingManager.TrackingKeys.ActiveDiscardUsage, 1);
        }
        
        /// <summary>
        /// Stores the collaborators Start and Update depend on and hooks the hand's inspection
        /// events. activeDiscardDescriptor starts null, so a non-null descriptor passed here raises
        /// onActiveDiscardChange once. Calling Setup again would add the listeners a second time.
        /// </summary>
        public void Setup(Random randomGenerator, List<CardInstance> cardList, CharactersManager charactersManager, BattleManager battleManager,
            ActiveDiscardDescriptor activeDiscardDescriptor, Canvas deckCanvas, Canvas discardCanvas, Canvas newCardsStackCanvas)
        {
            startingDeck = cardList;
            this.charactersManager = charactersManager;
            this.deckCanvas = deckCanvas;
            this.newCardsCanvas = newCardsStackCanvas;
            this.discardCanvas = discardCanvas;
            this.battleManager = battleManager;
            this.randomGenerator = randomGenerator;
            this.charactersManager.onCharacterUnRegistered.AddListener(OnCharacterUnRegistered);
            this.targetMode = new TargetMode();

            hand.onCardInspected.AddListener(OnCardInspected);
            hand.onCardStopInspection.AddListener(OnCardStopInspection);
            ChangeActiveDiscardDescriptor(activeDiscardDescriptor);
        }

        private void OnCharacterUnRegistered(EVROLIN.Character character)
        {
            // A hero's deck is queued only when the hero is dead and not the main hero. Nothing
            // filters duplicates, so the same deck id can be queued twice.
            if (character is Hero hero && hero.LifeComponent.IsDead() && hero.GetHeroType() != Hero.HeroType.Main)
            {
                pendingsDecksToExhaust.Add(hero.DeckID);
            }
        }

        private void OnCardInspected(CardLogic cardLogic)
        {
            // Inspecting a card previews its targeting only when a hero is selected, nothing is
            // busy and that hero can use the card. TargetMode is entered directly, so unlike
            // EnterTargetMode no end-turn hider is registered and onEnterTargetMode is not raised.
            // The help button is shown in every case.
            if (charactersManager.GetSelectedHero() && !IsBusy() && cardLogic.CanSelectedHeroUseCard())
            {
                targetMode.EnterTargetMode(cardLogic, charactersManager.GetSelectedHero());
            };
            cardLogic.CardDisplay.ShowHelpButton(true);
        }

        private void OnCardStopInspection(CardLogic cardLogic)
        {
            // Leaves the preview entered by OnCardInspected without raising onExitTargetMode, then
            // asks the selected hero, if any, to recompute its flood fills.
            targetMode.ExitTargetMode(cardLogic);
            if (charactersManager.GetSelectedHero() != null)
                charactersManager.GetSelectedHero().RequestFloodFillsRecompute();
            cardLogic.CardDisplay.ShowHelpButton(false);
        }

        /// <summary>
        /// Null whenever no card is being played.
        /// </summary>
        public override CardInstance CardInstanceBeingPlayed => cardBeingPlayed != null ? cardBeingPlayed.CardInstance : null;
        public CardLogic CardBeingDragged => cardBeingDragged;
        private CardLogic cardBeingPlayed;
        private CardLogic cardBeingActiveDiscarded;
        /// <summary>
        /// The card the hand is asked to show centered. RequestRecenterCard sets it, and so does
        /// SetCardBeingPlayed for cards with RecenterCardOnPlay; it is cleared only by
        /// RequestStopRecenterCard with the same instance.
        /// </summary>
        private CardInstance cardToRecenter;
        public CardInstance CardToRecenter => cardToRecenter;

        public Vector3 GetDiscardPilePosition()
        {
            return discardPile.transform.position;
        }

        public bool IsBusy()
        {
            // True while a card is being played, an active discard is running or dead heroes'
            // decks still wait to be exhausted.
            return cardBeingPlayed != null || cardBeingActiveDiscarded != null || pendingsDecksToExhaust.Count > 0;
        }

        public override void RequestRecenterCard(CardInstance cardInstance)
        {
            // A null request is ignored. Otherwise it replaces any previous recentered card and
            // asks the hand to recompute positions.
            if (cardInstance!=null)
            {
                cardToRecenter = cardInstance;
                hand.RequestPositionUpdate();
            }
        }

        public override void RequestStopRecenterCard(CardInstance cardInstance)
        {
            // Only the currently recentered instance can clear it, so stopping some other card
            // changes nothing and triggers no hand update.
            if (cardToRecenter == cardInstance)
            {
                cardToRecenter = null;
                hand.RequestPositionUpdate();
            }
        }

        private void SetCardBeingPlayed(CardLogic card)
        {
            // Only one card can be in play. A second call while one is set logs an error and keeps
            // the first. The recenter field is set here without a hand position update;
            // EnterMultiTargetsMode calls RequestRecenterCard right after for that.
            if (card != null && cardBeingPlayed == null)
            {
                cardBeingPlayed = card;
                if (card.CardInstance.RecenterCardOnPlay)
                {
                    cardToRecenter = card.CardInstance;
                }
            }
            else
            {
                Debug.LogError("You are trying to play a card when another card is already being played");
            }
        }

        private void ClearCardBeingPlayed(CardLogic card)
        {
            // The caller must pass the same card that was set. Clearing also drops the recenter
            // request, but only if that card is the one recentered.
            if (card != null && cardBeingPlayed == card)
            {
                cardBeingPlayed = null;
                RequestStopRecenterCard(card.CardInstance);
            }
            else
            {
                Debug.LogError("You card is not the one being played at the moment");
            }
        }

        public void SetCardBeingActiveDiscarded(CardLogic card)
        {
            // Same one-at-a-time rule as SetCardBeingPlayed. While set, IsBusy returns true.
            if (card != null && cardBeingActiveDiscarded == null)
            {
                cardBeingActiveDiscarded = card;
            }
            else
            {
                Debug.LogError("You are trying to discard a card when another card is already being discarded");
            }
        }

        public void ClearCardBeingActiveDiscarded(CardLogic card)
        {
            // Clears only when the same card is passed; any other card logs an error and leaves
            // the field set.
            if (card != null && cardBeingActiveDiscarded == card)
            {
                cardBeingActiveDiscarded = null;
            }
            else
            {
                Debug.LogError("You card is not the one being discarded at the moment");
            }
        }

        private void Awake()
        {
            // Fetched in Awake because PlayCardTask polls it to wait until propagated damage has
            // finished.
            damagePropagationManager = GameManagers.GetManager<EVROLIN.DamagePropagationManager>();
        }

        private void Start()
        {
            // Each starting card is inserted at a random deck index by AddCard, then the whole
            // deck is shuffled once more.
            foreach (CardInstance card in startingDeck)
            {
                AddCard(card, CardDestination.Deck);
            }

            deck.Shuffle(randomGenerator);

            charactersManager.onCharacterSelected.AddListener(OnCharacterSelected);
            battleManager.RegisterOnPhaseStartListener(TurnPhase.HeroesTurn, OnHeroPhaseStart);
            battleManager.onBattleEnd.AddListener(OnBattleEnd);

            foreach (var hero in charactersManager.Heroes)
            {
                // Heroes without a LocomotionComponent get no listener. The others refresh the
                // hand display whenever they finish following a path.
                if (hero.TryGetComponent<EVROLIN.LocomotionComponent>(out var locomotionComponent))
                {
                    locomotionComponent.onFollowPathComplete.AddListener(gao => { UpdateCardsDisplay(); });
                }
            }
        }

        private void OnDestroy()
        {
            // Destroys every card object still alive, then detaches the listeners that Start added
            // by method reference.
            foreach (var card in instantiatedCards)
            {
                if (card != null)
                    Destroy(card.gameObject);
            }

            battleManager.RemoveOnPhaseStartListener(TurnPhase.HeroesTurn, OnHeroPhaseStart);
            battleManager.onBattleEnd.RemoveListener(OnBattleEnd);
            charactersManager.onCharacterSelected.RemoveListener(OnCharacterSelected);
        }

        private void OnHeroPhaseStart()
        {
            UpdateCardsDisplay();
        }

        private void OnCharacterSelected(EVROLIN.Character character)
        {
            UpdateCardsDisplay();
        }

        /// <summary>
        /// The card is first added to the given deck through DecksManager, so it belongs to that
        /// deck beyond this battle's piles, and only then gets a card object.
        /// </summary>
        public override CardInstance AddCard(DeckID deckID, CardDescriptor cardDescriptor, CardDestination destination, CardInstanceType cardType = CardInstanceType.PermanentCard, bool playAppearanceEffect = false, bool showcaseCard = true, bool moveAnimation = false)
        {
            var decksManager = GameManagers.GetManager<DecksManager>();
            var cardInstance = decksManager.AddCardToDeck(deckID, cardDescriptor, cardType);
            AddCard(cardInstance, destination, playAppearanceEffect, showcaseCard, moveAnimation);
            return cardInstance;
        }

        /// <summary>
        /// Same as AddCard, but DecksManager creates the new instance as a copy of an existing card
        /// instance.
        /// </summary>
        public override CardInstance AddCardCopy(DeckID deckID, CardInstance originalCardInstance, CardDestination destination, CardInstanceType cardType = CardInstanceType.PermanentCard, bool playAppearanceEffect = false, bool showcaseCard = true, bool moveAnimation = false)
        {
            var decksManager = GameManagers.GetManager<DecksManager>();
            var cardInstance = decksManager.AddCardCopyToDeck(deckID, originalCardInstance, cardType);
            AddCard(cardInstance, destination, playAppearanceEffect, showcaseCard, moveAnimation);
            return cardInstance;
        }

        /// <summary>
        /// Spawns the card object at the screen centre at deckDistanceFromCamera depth, facing the
        /// camera, and puts it on the cards layer. It then routes the card: the showcase path is
        /// taken only when both showcaseCard and playAppearanceEffect are true. A card bound for a
        /// full hand goes to the discard pile on either path. The appearance effect plays whenever
        /// playAppearanceEffect is true, even when showcaseCard is false.
        /// </summary>
        private void AddCard(CardInstance cardInstance, CardDestination destination, bool playAppearanceEffect = false, bool showcaseCard = true, bool moveAnimation = false)
        {
            // Instantiate a new card and get its CardLogic component
            var cardPosition = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width / 2, Screen.height / 2, deckDistanceFromCamera));
            var cardObject = Instantiate(cardPrefab, cardPosition, Camera.main.transform.rotation);


            instantiatedCards.Add(cardObject);

            cardObject.gameObject.layer = cardsLayer;
            // Set the properties of the card
            cardObject.Setup(cardInstance, this);
            
            if(showcaseCard && playAppearanceEffect)
            {
                switch (destination)
                {
                    case CardDestination.Deck:
                        // The showcase stack receives its final destination along with a fresh
                        // value from the shared generator.
                        newCardStack.Add(cardObject, deck, moveAnimation, randomGenerator.Next());
                        break;
                    case CardDestination.Hand:
                        newCardStack.Add(cardObject, IsHandFull() ? discardPile : hand, moveAnimation);
                        break;
                    case CardDestination.Discard:
                        newCardStack.Add(cardObject, discardPile, moveAnimation);
                        break;
                }
            }
            else
            {
                switch (destination)
                {
                    case CardDestination.Deck:
                        // Without a showcase, a deck card is inserted at an index that
                        // Helpers.Random.RandomRange picks between 0 and the current deck count.
                        deck.Add(cardObject, Helpers.Random.RandomRange(randomGenerator, 0, deck.Cards.Count), moveAnimation);
                        break;
                    case CardDestination.Hand:
                        if (IsHandFull()) 
                        { 
                            // An overflow card still passes through the showcase stack, with a one
                            // second delay, so the player sees it go to the discard pile.
                            newCardStack.Add(cardObject, discardPile, moveAnimation, 0, delay: 1f); 
                        } 
                        else 
                        {
                            hand.Add(cardObject, moveAnimation);
                        }
                        break;
                    case CardDestination.Discard:
                        discardPile.Add(cardObject, moveAnimation);
                        break;
                }
            }

            if (playAppearanceEffect)
            {
                cardObject.PlayAppearanceEffect();
            }
        }

        public bool IsPendingForExhaust(CardLogic card)
        {
            // True from the moment the exhaust effect finishes until Update destroys the card
            // object.
            if (cardsToDestroyNextUpdate.Contains(card))
            {
                return true;
            }
            return false;
        }

        public async UniTask ExhaustPendingDecks(CancellationToken cancellationToken = default)
        {
            // For each queued deck id, matching cards are first collected from the hand, discard
            // and deck and exhausted afterwards, because ExhaustCard removes cards from those
            // stacks and must not run while they are being enumerated. An empty deck id matches
            // every card.
            foreach (var deckId in pendingsDecksToExhaust)
            {
                // The list is borrowed from Unity's collection pool and returned when the using
                // block ends.
                using (UnityEngine.Pool.CollectionPool<List<CardInstance>, CardInstance>.Get(out var cardsToExhaust))
                {
                    // The enumerators skip cards already flagged exhausted, so a card exhausted
                    // earlier is not collected again.
                    foreach (var card in EnumerateCardInHands())
                    {
                        if (deckId.IsEmpty() || card.DeckId == deckId)
                        {
                            cardsToExhaust.Add(card);
                        }
                    }

                    foreach (var card in EnumerateCardInDiscard())
                    {
                        if (deckId.IsEmpty() || card.DeckId == deckId)
                        {
                            cardsToExhaust.Add(card);
                        }
                    }

                    foreach (var card in EnumerateCardInDeck())
                    {
                        if (deckId.IsEmpty() || card.DeckId == deckId)
                        {
                            cardsToExhaust.Add(card);
                        }
                    }

                    foreach (var card in cardsToExhaust)
                    {
                        // Each card is exhausted with the showcase, one at a time. The
                        // cancellation token reaches only the wait that follows, not ExhaustCard.
                        await ExhaustCard(card, true);
                        // Waits until the deck, discard and hand stop tweening before the next
                        // card, so the exhaust animations play in sequence.
                        await UniTask.WaitWhile(() => IsTweening(), cancellationToken: cancellationToken);
                    }
                }
            }

            // The queue is cleared only after every deck is processed, which keeps IsBusy true for
            // the whole run.
            pendingsDecksToExhaust.Clear();
        }

        void Update()
        {
            // The deck's world position is recomputed every frame from its canvas. The depth is
            // the larger of deckDistanceFromCamera and the stack's own minimum, and the transform
            // is written only when it is more than 0.01 units away.
            var targetPosition = Camera.main.ScreenToWorldPoint(new Vector3(deckCanvas.transform.position.x, deckCanvas.transform.position.y, Mathf.Max(deckDistanceFromCamera, deck.ComputeMinDistanceFromCamera())));
            if (Vector3.Distance(deck.transform.position, targetPosition) > 0.01f)
            {
                deck.transform.position = targetPosition;
            }

            targetPosition = Camera.main.ScreenToWorldPoint(new Vector3(discardCanvas.transform.position.x, discardCanvas.transform.position.y, Mathf.Max(deckDistanceFromCamera, discardPile.ComputeMinDistanceFromCamera())));
            if (Vector3.Distance(discardPile.transform.position, targetPosition) > 0.01f)
            {
                discardPile.transform.position = targetPosition;
            }

            targetPosition = Camera.main.ScreenToWorldPoint(new Vector3(newCardsCanvas.transform.position.x, newCardsCanvas.transform.position.y, Mathf.Max(deckDistanceFromCamera, newCardStack.ComputeMinDistanceFromCamera())));
            if (Vector3.Distance(newCardStack.transform.position, targetPosition) > 0.01f)
            {
                newCardStack.transform.position = targetPosition;
            }

            // Exhaustion starts only when the task slot is free and the monsters are not taking
            // their turn. Storing the task in currentTask makes TryPlayCard refuse plays while it
            // runs.
            if (pendingsDecksToExhaust.Count > 0 && currentTask.Status != UniTaskStatus.Pending && !battleManager.IsInPhase(TurnPhase.MonstersTurn))
            {
                currentTask = ExhaustPendingDecks();
            }

            // Cards are collected first because the set cannot be changed while it is enumerated.
            // The card still being played is skipped and stays queued. For example, with three
            // queued cards, one of them in play, two are destroyed and removed and the third waits
            // for a later frame.
            if (cardsToDestroyNextUpdate.Count > 0)
            {
                var destroyedCards = new List<CardLogic>();
                foreach (var card in cardsToDestroyNextUpdate)
                {
                    if (cardBeingPlayed != card)
                    {
                        destroyedCards.Add(card);
                    }
                }
                foreach (var destroyedCard in destroyedCards)
                {
                    Destroy(destroyedCard.gameObject);
                }

                // When every queued card was destroyed, the whole set is cleared instead of
                // removing the entries one by one.
                if (destroyedCards.Count == cardsToDestroyNextUpdate.Count)
                {
                    cardsToDestroyNextUpdate.Clear();
                }
                else
                {
                    foreach (var destroyedCard in destroyedCards)
                    {
                        cardsToDestroyNextUpdate.Remove(destroyedCard);
                    }
                }
            }

            // Targeting is advanced every frame after the stacks have been positioned.
            targetMode.Update();
        }

        private void UpdateCardsDisplay()
        {
            // Clears each hand card's highlight and summary arguments. It runs after hero phase
            // start, character selection, path completion, discards, plays and selection moves.
            foreach (var card in hand.Cards)
            {
                card.UpdateHighlight(false);
                card.UpdateCardSummaryArgs(null);
            }
        }

        /// <summary>
        /// Overload used for draws that carry the turnDraw flag. It applies no card, deck-only or
        /// predicate filter.
        /// </summary>
        public async UniTask DrawCards(int cardToDraw = 1, DeckID deckID = default, bool turnDraw = false, System.Action<CardInstance> onCardDrawn = null, CancellationToken cancellationToken = default)
        {
            await DrawCardTask(cardToDraw, deckID, onCardDrawn, turnDraw, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Overload used by effects. It can require a specific card descriptor, forbid drawing from
        /// or reshuffling the discard pile, or filter cards with a predicate, and its draws are
        /// never turn draws.
        /// </summary>
        public override async UniTask DrawCards(int cardToDraw = 1, DeckID deckID = default, CardDescriptor drawSpecificCard = null, bool drawOnlyFromDrawStack = false, System.Action<CardInstance> onCardDrawn = null, CancellationToken cancellationToken = default, System.Predicate<CardInstance> filter = null)
        {
            await DrawCardTask(cardToDraw, deckID, onCardDrawn: onCardDrawn, turnDraw: false, drawSpecificCard: drawSpecificCard, drawOnlyFromDrawStack: drawOnlyFromDrawStack, cancellationToken: cancellationToken, filter: filter);
        }

        private void OnBattleEnd()
        {
            // Disable the hand, deck, and discard pile when the battle ends
            hand.gameObject.SetActive(false);
            deck.gameObject.SetActive(false);
            discardPile.gameObject.SetActive(false);
            newCardStack.gameObject.SetActive(false);
        }

        /// <summary>
        /// The showcase stack is not included, so cards it is still animating do not count.
        /// </summary>
        public bool IsTweening() => deck.IsTweening() || discardPile.IsTweening() || hand.IsTweening();

        /// <summary>
        /// Draws up to cardToDraw cards, one per loop pass, and stops early when no card qualifies.
        /// For example, asking for 3 with 1 card in the deck and 4 in the discard: the first is
        /// drawn, the deck is empty, the discard is shuffled into the deck, and after the deck
        /// tween ends the other 2 are drawn. A card that lands in a full hand still uses up one
        /// draw, but fires no trigger and no callback.
        /// </summary>
        private async UniTask DrawCardTask(int cardToDraw, DeckID deckID, System.Action<CardInstance> onCardDrawn, bool turnDraw, CardDescriptor drawSpecificCard = null, bool drawOnlyFromDrawStack = false, CancellationToken cancellationToken = default, System.Predicate<CardInstance> filter = null)
        {
            // Set right after a reshuffle so the next pass waits for the deck's own tween.
            // Otherwise only discard and hand tweens make the loop wait.
            bool waitDeckTweening = false;
            while (cardToDraw > 0)
            {
                // Checked on every pass, so cancelling stops further draws with an exception.
                cancellationToken.ThrowIfCancellationRequested();

                if ((waitDeckTweening && deck.IsTweening()) || discardPile.IsTweening() || hand.IsTweening())
                {
                    await UniTask.Yield(cancellationToken);
                }
                else
                {
                    waitDeckTweening = false;
                    // An empty deck is refilled from the discard pile unless drawing is limited to
                    // the draw stack. If there is nothing to shuffle, drawing stops.
                    if (deck.Cards.Count <= 0)
                    {
                        if (!drawOnlyFromDrawStack && ShuffleDiscardPile())
                        {
                            waitDeckTweening = true;
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }

                    CardLogic card = null;
                    // With a deck id, descriptor or predicate, the first matching card in deck
                    // order is taken. If none matches and the discard pile is allowed, a random
                    // matching discard card is taken directly, without reshuffling.
                    if (deckID.IsSet() || drawSpecificCard != null || filter != null)
                    {
                        foreach (var candidate in deck.Cards)
                        {
                            if ((deckID.IsSet() && candidate.CardInstance.DeckId != deckID)
                                || (drawSpecificCard != null && candidate.CardInstance.CardDescriptor != drawSpecificCard)
                                || (filter != null && !filter(candidate.CardInstance)))
                            {
                                continue;
                            }

                            card = candidate;
                            deck.Remove(card);
                            break;
                        }

                        if (card == null && !drawOnlyFromDrawStack)
                        {
                            // will be more computationnaly expensive but if we take the last (null stuff) then next time it will be super expensive again
                            // so, we are actually picking a random one of those we can use
                            foreach (var candidate in Helpers.Random.RandomItems(randomGenerator, discardPile.Cards))
                            {
                                if ((deckID.IsSet() && candidate.CardInstance.DeckId != deckID)
                                    || (drawSpecificCard != null && candidate.CardInstance.CardDescriptor != drawSpecificCard)
                                    || (filter != null && !filter(candidate.CardInstance)))
                                {
                                    continue;
                                }

                                card = candidate;
                                discardPile.Remove(card);
                                break;
                            }
                        }

                    }
                    else
                    {
                        // An unfiltered draw takes the card at index 0 of the deck.
                        card = deck.Cards[0];
                        deck.Remove(card);
                    }


                    // A null card means nothing matched the filters. cardToDraw is set to 0 so the
                    // loop ends instead of spinning.
                    if (card != null)
                    {
                        // AddCardToHand returns false when the hand was full and the card went to
                        // the discard pile instead.
                        if (AddCardToHand(card, turnDraw))
                        {
                            // Then apply the effect of drawing the card
                            var triggerData = TriggerPool.Acquire<OnDrawCard>().Init(card.CardInstance, turnDraw);
                            // The OnDrawCard trigger comes from a pool and is released after its
                            // effects finish. onDrawCard has already been raised by then, inside
                            // AddCardToHand.
                            await battleManager.ApplyTriggeredEffects(triggerData, false, false, cancellationToken: cancellationToken);
                            TriggerPool.Release(triggerData);

                            onCardDrawn?.Invoke(card.CardInstance);
                        }

                        cardToDraw--;
                        card = null;
                    }
                    else
                    {
                        cardToDraw = 0;
                    }
                }
            }
        }

        public void SendToDiscardPile(CardInstance cardInstance)
        {
            // Searches every stack, removes the card from wherever it is and appends it to the
            // discard pile. An unknown instance only logs an error.
            var card = FindCardLogic(cardInstance.CardInstanceId);
            if (card != null)
            {
                card.CurrentStack.Remove(card);
                discardPile.Add(card);
            }
            else
            {
                Debug.LogError("Card logic not found for card instance " + cardInstance.CardInstanceId);
            }
        }

        public bool AddCardToHand(CardInstance cardInstance, bool turnDraw = false)
        {
            // Resolves the card object across every stack first and returns false with an error if
            // none is found.
            var card = FindCardLogic(cardInstance.CardInstanceId);
            if(card == null)
            {
                Debug.LogError("Card logic not found for card instance " + cardInstance.CardInstanceId);
                return false;
            }

            return AddCardToHand(card, turnDraw);
        }

        public bool AddCardToHand(CardLogic cardLogic, bool turnDraw = false)
        {
            // Detaches the card from its current stack first, so it can come from the deck,
            // discard or selection stack.
            if(cardLogic.CurrentStack != null)
            {
                cardLogic.CurrentStack.Remove(cardLogic);
            }
            // With a full hand the card travels through the showcase stack to the discard pile,
            // animated and after one second, and the method returns false. Otherwise it is
            // appended at the end of the hand, its turns-in-hand counter goes up, its pools are
            // warmed and onDrawCard fires.
            if (IsHandFull())
            {
                newCardStack.Add(cardLogic, discardPile, true, 0, 1f);
                return false;
            }
            else
            {
                hand.Add(cardLogic, hand.Cards.Count);
                cardLogic.CardInstance.IncrementTurnsInHand();
                cardLogic.CardInstance.WarmUpPools();
                onDrawCard.Invoke(cardLogic, turnDraw);
                return true;
            }
        }

        public void EnterTargetMode(CardLogic cardLogic, Hero cardUser)
        {
            // Unlike the inspection preview, this registers the TargetMode instance as a hider of
            // the end-turn button; ExitTargetMode unregisters it.
            battleManager.BattleUI.RegisterEndTurnButtonHidder(targetMode);
            targetMode.EnterTargetMode(cardLogic, cardUser);
            onEnterTargetMode.Invoke(cardLogic);
        }

        public void EnterMultiTargetsMode(CardLogic cardLogic, System.Action onAllTargetsSelected, System.Action onSelectionCancelled)
        {
            // The card counts as being played, so IsBusy stays true, until one of the two
            // callbacks runs. Each callback clears that state before calling the caller's action,
            // so the action can start a new play.
            SetCardBeingPlayed(cardLogic);
            RequestRecenterCard(cardLogic.CardInstance);
            targetMode.EnterMultiTargetsMode(
                cardLogic,
                () =>
                {
                    ClearCardBeingPlayed(cardLogic);
                    onAllTargetsSelected?.Invoke();
                },
                () =>
                {
                    ClearCardBeingPlayed(cardLogic);
                    onSelectionCancelled?.Invoke();
                });
        }

        public void ExitTargetMode(CardLogic cardLogic)
        {
            // The end-turn hider is unregistered, flood fills recomputed and the event raised only
            // if TargetMode reports that this card actually left target mode.
            if (targetMode.ExitTargetMode(cardLogic))
            {
                battleManager.BattleUI.UnregisterEndTurnButtonHidder(targetMode);
                if (charactersManager.GetSelectedHero() != null)
                    charactersManager.GetSelectedHero().RequestFloodFillsRecompute();

                onExitTargetMode.Invoke(cardLogic);
            }
        }

        public bool IsInTargetMode(CardLogic cardLogic)
        {
            return targetMode.IsCardInTargetMode(cardLogic);
        }

        public bool ShouldDragCard(CardLogic cardLogic)
        {
            // A card outside target mode can always be dragged. Inside it, TargetMode decides.
            return !targetMode.IsCardInTargetMode(cardLogic) || targetMode.ShouldDragCard();
        }

        public bool ShouldEnterMultiTargetsMode(CardLogic cardLogic)
        {
            return !targetMode.IsCardInTargetMode(cardLogic) || targetMode.ShouldEnterMultiTargetsMode();
        }

        /// <summary>
        /// Null whenever the card is not the one in target mode.
        /// </summary>
        public TargetList GetTargetList(CardLogic cardLogic)
        {
            if (targetMode.IsCardInTargetMode(cardLogic))
            {
                return targetMode.GetTargetList();
            }
            return null;
        }

        public bool HasEnoughTarget(CardLogic cardLogic)
        {
            // False for any card not in target mode. This is why TryPlayCard only succeeds for the
            // card currently targeting.
            return targetMode.IsCardInTargetMode(cardLogic) && targetMode.HasEnoughTarget();
        }

        public void UpdateCursorPos(CardLogic cardLogic, Vector2 cursorPos, bool isDragging)
        {
            if (targetMode.IsCardInTargetMode(cardLogic))
            {
                targetMode.UpdateCursorPos(cursorPos, isDragging);
            }
        }

        /// <summary>
        /// Lazy iterators over the live stacks that skip exhausted cards. Moving cards between
        /// stacks while one is being enumerated is unsafe, so callers such as ExhaustPendingDecks
        /// collect the cards first.
        /// </summary>
        public override IEnumerable<CardInstance> EnumerateCardInHands()
        {
            foreach (var card in hand.Cards)
            {
                if(!card.Exhausted)
                    yield return card.CardInstance;
            }
        }

        public override IEnumerable<CardInstance> EnumerateCardInDeck()
        {
            foreach (var card in deck.Cards)
            {
                if (!card.Exhausted)
                    yield return card.CardInstance;
            }
        }

        public override IEnumerable<CardInstance> EnumerateCardInDiscard()
        {
            foreach (var card in discardPile.Cards)
            {
                if (!card.Exhausted)
                    yield return card.CardInstance;
            }
        }

        public List<CardLogic> GetCardsInHand()
        {
            return hand.Cards;
        }

        public List<CardLogic> GetCardsInDiscardPile()
        {
            return discardPile.Cards;
        }

        public List<CardLogic> GetCardsInDeck()
        {
            return deck.Cards;
        }


        public override async UniTask DiscardCard(CardInstance cardInstance, DiscardType discardType, CancellationToken cancellationToken = default)
        {
            // The turns-in-hand counter is reset even when the card is not in the hand. A card
            // missing from the hand is then left alone.
            cardInstance.ResetTurnsInHand();
            int handIndex = hand.Cards.FindIndex(c => c.CardInstance == cardInstance);

            if (handIndex >= 0)
                await DiscardCard(handIndex, discardType, cancellationToken);
        }

        async UniTask DiscardCard(int cardIndex, DiscardType discardType, CancellationToken cancellationToken = default)
        {
            CardLogic card = hand.Cards[cardIndex];

            // Ephemeral cards are exhausted instead of going to any pile, and no discard trigger
            // fires for them.
            if (card.Ephemeral)
            {
                await ExhaustCard(card.CardInstance, cancellationToken: cancellationToken);
            }
            else
            {
                // The discard trigger runs before the card leaves the hand, so its effects still
                // see the card there. The event and the removal follow.
                var triggerData = TriggerPool.Acquire<OnDiscardCard>().Init(card.CardInstance, discardType);
                await battleManager.ApplyTriggeredEffects(triggerData, false, false, cancellationToken: cancellationToken);
                TriggerPool.Release(triggerData);

                onDiscardCard.Invoke(card, discardType);
                hand.Remove(card);

                // Then we add it to the discard pile if it is not fast, in which case we shuffle it into the deck
                if (card.CardInstance.Fast && discardType == DiscardType.Played)
                    deck.Add(card, Helpers.Random.RandomRange(randomGenerator, 0, deck.Cards.Count), true);
                else
                    discardPile.Add(card, true);
            }
            
            UpdateCardsDisplay();
        }

        /// <summary>
        /// The card is flagged exhausted at once, so the enumerators skip it, while the exhaust
        /// trigger runs without waiting for the visual effect. When the effect completes, the
        /// callback raises onExhaustCard, queues the card for destruction and removes it from any
        /// stack. With showcaseExhaust, the card is first moved to the showcase stack with no
        /// onward destination. The instance must resolve to a card object in one of the stacks.
        /// </summary>
        public override async UniTask ExhaustCard(CardInstance cardInstance, bool showcaseExhaust = false, CancellationToken cancellationToken = default)
        {
            var cardLogic = FindCardLogic(cardInstance.CardInstanceId);
            if (showcaseExhaust)
            {
                cardLogic.CurrentStack.Remove(cardLogic);
                newCardStack.Add(cardLogic, null, true);

            }
            cardLogic.SetExhausted();
            cardLogic.PlayExhaustEffect(() =>
            {
                onExhaustCard.Invoke(cardLogic);
                cardsToDestroyNextUpdate.Add(cardLogic);
                
                if (cardLogic.CurrentStack != null)
                {
                    cardLogic.CurrentStack.Remove(cardLogic);
                }
            });
            
            var triggerData = TriggerPool.Acquire<OnExhaustCard>().Init(cardLogic.CardInstance);
            await battleManager.ApplyTriggeredEffects(triggerData, false, false, cancellationToken: cancellationToken);
            TriggerPool.Release(triggerData);
        }

        private CardLogic FindCardLogicInStack(CardsStack cardsStack, CardInstanceId cardInstanceId)
        {
            foreach (var card in cardsStack.Cards)
            {
                if (card.CardInstance.CardInstanceId == cardInstanceId)
                {
                    return card;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the hand, deck, discard, showcase and selection stacks in that order and
        /// returns the first match, or null.
        /// </summary>
        private CardLogic FindCardLogic(CardInstanceId cardInstanceId)
        {
            var card = FindCardLogicInStack(hand, cardInstanceId);
            if (card == null)
            {
                card = FindCardLogicInStack(deck, cardInstanceId);
            }
            if (card == null)
            {
                card = FindCardLogicInStack(discardPile, cardInstanceId);
            }
            if (card == null)
            {
                card = FindCardLogicInStack(newCardStack, cardInstanceId);
            }
            if (card == null)
            {
                card = FindCardLogicInStack(cardsSelectionStack, cardInstanceId);
            }
            return card;
        }

        public void OnPlayedCard(CardLogic card, Hero selectedHero, TargetList targetList)
        {
            // Refreshes the hand display and then announces the played card's descriptor.
            UpdateCardsDisplay();
            onPlayedCard.Invoke(card.CardDescriptor);
        }

        /// <summary>
        /// Raises the event only. Target mode state is left unchanged.
        /// </summary>
        public void OnExitTargetMode(CardLogic card)
        {
            onExitTargetMode.Invoke(card);
        }

        public void OnEnterTargetMode(CardLogic card)
        {
            onEnterTargetMode.Invoke(card);
        }

        public void OnBeginDragCard(CardLogic card)
        {
            // Only one card can be dragged at a time. onBeginDragCard is raised even when the drag
            // is refused with an error.
            if (cardBeingDragged != null)
            {
                Debug.LogError("You are trying to drag a card when another card is already being dragged");
            }
            else
            {
                cardBeingDragged = card;
            }

            onBeginDragCard.Invoke(card);
        }

        public void OnEndDragCard(CardLogic card)
        {
            // Clears the drag only for the card being dragged. onEndDragCard is raised in either
            // case.
            if (cardBeingDragged != null && card == cardBeingDragged)
            {
                cardBeingDragged = null;
            }
            else
            {
                Debug.LogError("You are trying to drop a card that is not the one being dragged");
            }

            onEndDragCard.Invoke(card);
        }

        /// <summary>
        /// Shuffles the discard pile in place, then moves its cards one by one from index 0 into
        /// the deck. Returns false, changing nothing, when the pile is empty.
        /// </summary>
        public override bool ShuffleDiscardPile()
        {
            if (discardPile.Cards.Count > 0)
            {
                discardPile.Shuffle(randomGenerator);
                while (discardPile.Cards.Count > 0)
                {
                    var discardCard = discardPile.Cards[0];
                    discardPile.Remove(discardPile.Cards[0]);
                    deck.Add(discardCard);
                }
                return true;
            }
            return false;
        }

        private bool IsAnybodyMoving()
        {
            // Characters without a LocomotionComponent count as not moving.
            foreach (var character in CharactersManager.Characters)
            {
                if (character.TryGetComponent<EVROLIN.LocomotionComponent>(out var locomotion))
                {
                    if (locomotion.IsMoving())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the play only when the task slot is free, the card is in target mode with enough
        /// targets, the selected hero can use it and no character is moving. It returns true once
        /// the task has started, not when the play finishes. The task is tied to this component's
        /// destroyCancellationToken.
        /// </summary>
        public bool TryPlayCard(CardLogic cardLogic)
        {
            if (currentTask.Status != UniTaskStatus.Pending)
            {
                if (HasEnoughTarget(cardLogic) && cardLogic.CanSelectedHeroUseCard() && !IsAnybodyMoving())
                {
                    currentTask = PlayCardTask(CharactersManager.GetSelectedHero(), cardLogic, destroyCancellationToken);

                    return true;
                }
            }
            else
            {
                Debug.LogError($"Trying to play a card task is already running. {currentTask}");
            }
            return false;
        }

        public void TriggerActiveDiscardEffects(CardLogic cardLogic)
        {
            // Refused with an error while a play, active discard or pending exhaustion task is
            // running.
            if (currentTask.Status != UniTaskStatus.Pending)
            {
                currentTask = TriggerActiveDiscardEffectsTask(cardLogic, destroyCancellationToken);
            }
            else
            {
                Debug.LogError($"Trying to use active discard a card while another card task is already running. {currentTask}");
            }
        }

        private async UniTask TriggerActiveDiscardEffectsTask(CardLogic cardLogic, CancellationToken cancellationToken)
        {
            // The card is marked as being active-discarded for the duration of the effects, which
            // keeps IsBusy true, and the usage is tracked only after the effects complete.
            SetCardBeingActiveDiscarded(cardLogic);
            await ActiveDiscardDescriptor.ApplyEffects(cardLogic, BattleManager, this, cancellationToken);
            OnActiveDiscardUsed(cardLogic.CardDescriptor);
            ClearCardBeingActiveDiscarded(cardLogic);
        }

        /// <summary>
        /// Runs a whole card play as the currentTask. It marks the card in play, applies its
        /// effects, waits for propagated damage and movement, records progression, clears the
        /// temporary damage multiplier after an attack, returns the card to the hand or moves it
        /// on, then announces the play and frees the slot.
        /// </summary>
        private async UniTask PlayCardTask(Hero selectedHero, CardLogic cardLogic, CancellationToken cancellationToken)
        {
            SetCardBeingPlayed(cardLogic);

            cardLogic.RemoveListeners();
            var cardInstance = cardLogic.CardInstance;
            cardLogic.CardDisplay.SetHighlightState(CardDisplay.HighLightState.None);

            // TryPlayCard only starts this task for a card in target mode, so GetTargetList
            // returns the live list here, and a new TargetList is built from it before the effects
            // run.
            TargetList targetList = new TargetList(GetTargetList(cardLogic));

            if(cardInstance.CardCategory == CardCategory.HeroCard)
            {
                selectedHero.OnBeforePlayCard(cardLogic);
            }

            foreach  (var target in targetList.targets)
            {
                target.character?.OnTargetedByCard(cardLogic);
            }

            // After the effects, the play waits until no damage is propagating and no character is
            // moving. If the card was exhausted during its effects, it also waits for the card
            // display's effect to end.
            await cardInstance.ApplyEffects(cardLogic, selectedHero, targetList, BattleManager);
            //Wait for all propagation damage to be dealt
            await UniTask.WaitWhile(() =>
            {
                if (damagePropagationManager.IsPropagatingDamage())
                {
                    return true;
                }
                //Wait for all characters to finish moving
                foreach (var character in CharactersManager.Characters)
                {
                    if (character.IsMoving())
                    {
                        return true;
                    }
                }
                return false;
            }, cancellationToken: cancellationToken);
            if (cardLogic.Exhausted)
            {
                await UniTask.WaitWhile(() => cardLogic.CardDisplay.IsPlayingEffect(), cancellationToken: cancellationToken);
            }

            GameManagers.GetManager<EVROLIN.Progression.ProgressionManager>().GlobalSaveData.AddToUsedCards(cardInstance.CardDescriptor);
            GameManagers.GetManager<EVROLIN.Progression.ProgressionManager>().GlobalSaveData.AddToDiscoveredCards(cardInstance.CardDescriptor);

            // Check whether a weak attack was played
            // Remove the debuff a card was played
            if (selectedHero != null && cardInstance.IsAttackCard())
            {
                // After any attack card, a positive temporaryDamageMultiplier is cancelled by a
                // one-turn debuff that adds its negative. For example, a value of 2 gets a
                // modifier of -2 on the current value.
                int temporaryDamageMultiplier = selectedHero.AttributesComponent.GetCurrentValue<int>(GlobalSettings.GameplayAttributes.temporaryDamageMultiplier);
                if (temporaryDamageMultiplier > 0)
                {
                    var removeModifier = new IntModifier(GlobalSettings.GameplayAttributes.temporaryDamageMultiplier, -temporaryDamageMultiplier,
                        ValueOperation.Add, Modifier.Target.CurrentValue, LifeSpan.NumberOfTurns, 1, Modifier.Category.Debuff);
                    selectedHero.AttributesComponent.AddModifier(removeModifier);
                }
            }

            if (cardInstance.CardCategory == CardCategory.HeroCard)
            {
                selectedHero.OnPlayedCard(cardLogic);
            }

            // A card that stays in hand gets its listeners back, the hand is repositioned and the
            // stay flag is reset for the next play. An exhausted card never stays.
            if (cardInstance.StayInHandAfterPlay && !cardLogic.Exhausted)
            {
                cardLogic.RegisterListeners();
                hand.RequestPositionUpdate();
                cardInstance.ResetStayInHandAfterPlay();
            }
            else
            {
                // Any hand tween on the card is cancelled before it leaves the hand.
                hand.CancelTweening(cardLogic);

                if (cardInstance.Exhaust)
                {
                    await ExhaustCard(cardInstance, cancellationToken: cancellationToken);
                }
                else
                {
                    if (!cardInstance.Ephemeral)
                    {
                        // Non-ephemeral cards shrink to zero over 0.25 seconds and are teleported
                        // to the discard pile position before DiscardCard moves them. Ephemeral
                        // cards skip this because DiscardCard exhausts them.
                        var scaleTween = cardLogic.transform.DOScale(0f, 0.25f).SetAutoKill(false);
                        if (scaleTween.IsActive())
                        {
                            await scaleTween.AsyncWaitForCompletion();
                        }
                        cardLogic.transform.position = GetDiscardPilePosition();
                    }
                    await DiscardCard(cardInstance, DiscardType.Played, cancellationToken);
                }

                // Waits for any card display effect still running, such as an exhaust, before the
                // play is announced.
                if (cardLogic.CardDisplay.IsPlayingEffect())
                {
                    await UniTask.WaitUntil(() => { return !cardLogic.CardDisplay.IsPlayingEffect(); }, cancellationToken: cancellationToken);
                }
            }

            // The card is announced and released from the busy state only after it has reached its
            // final pile. The hero is then snapped to a grid cell if it has a LocomotionComponent.
            OnPlayedCard(cardLogic, selectedHero, targetList);
            ClearCardBeingPlayed(cardLogic);
            if (selectedHero.TryGetComponent<EVROLIN.LocomotionComponent>(out var locomotion))
            {
                locomotion.SnapToCell(default);
            }
        }

        /// <summary>
        /// Moves each found card into the selection stack and remembers the stack it came from,
        /// then opens the popup and registers it as an end-turn hider. When the popup closes
        /// without cancelling, the cards are split into selected and unselected, the requested ones
        /// are restored, the callback runs and character information returns. A cancelled close
        /// only unregisters the hider.
        /// </summary>
        public override void RequestCardsSelection(List<CardInstance> cards, int minCount, int maxCount, LocalizedString description, System.Action<List<CardInstance>, List<CardInstance>> onSelectionDone = null, bool restoreSelectedCardsStack = true, bool restoreUnselectedCardsStack = true)
        {
            battleManager.BattleUI.HideCharacterInformation();
            cardsSelectionStack.SetMaxSelectableCards(maxCount);

            var cardsOriginalStacks = new Dictionary<CardLogic, CardsStack>();

            foreach (var cardInstance in cards)
            {
                var card = FindCardLogic(cardInstance.CardInstanceId);
                if (card != null)
                {
                    cardsOriginalStacks[card] = card.CurrentStack;
                    card.CurrentStack.Remove(card);
                    cardsSelectionStack.Add(card, true);
                    UpdateCardsDisplay();
                }
                else
                {
                    Debug.LogError("Card not found in hand when trying to move it to the card selection stack");
                }
            }

            GameUI.Popup cardSelectionPopup = null;
            var param = new GameUI.CardsSelectionStackPopup.Parameters()
            {
                cardsSelectionStack = cardsSelectionStack,
                minSelectableCards = minCount,
                maxSelectableCards = maxCount,
                description = description,
                onHideCardSelection = (hide) =>
                {
                    // Hiding the selection also hides the recentered card being played and
                    // restores character information. Showing it reverses both, and the hand then
                    // recomputes its positions either way.
                    if (hide)
                    {
                        if (CardInstanceBeingPlayed != null)
                        {
                            CardInstanceBeingPlayed.RequestHideRecenteredCardOnPlay();
                        }
                        battleManager.BattleUI.RestoreCharacterInformation();
                    }
                    else
                    {
                        if (CardInstanceBeingPlayed != null)
                        {
                            CardInstanceBeingPlayed.ResetHideRecenteredCardOnPlay();
                        }
                        battleManager.BattleUI.HideCharacterInformation();

                    }

                    hand.ForceUpdatePositions();
                }
            };

            cardSelectionPopup = GameUI.Popup.CreateAndOpen(cardsSelectionStackPopup, param);
            battleManager.BattleUI.RegisterEndTurnButtonHidder(cardSelectionPopup);
            cardSelectionPopup.onCloseOrCancel.AddListener((cancelled) =>
            {
                if (!cancelled)
                {
                    var selectedCards = new List<CardInstance>();
                    var unSelectedCards = new List<CardInstance>();
                    foreach (var card in cardsSelectionStack.Cards)
                    {
                        if (cardsSelectionStack.SelectedCards.Exists(cardLogic => cardLogic == card))
                        {
                            selectedCards.Add(card.CardInstance);
                        }
                        else
                        {
                           unSelectedCards.Add(card.CardInstance);
                        }
                    }

                    // Every restored card goes back to the original stack of the card at index 0
                    // of the selection stack. Cards whose restore flag is false are taken out of
                    // the selection stack and not placed anywhere.
                    if (restoreSelectedCardsStack || restoreUnselectedCardsStack)
                    {
                        int deckInsertIndex = 0;
                        var originalStack = cardsOriginalStacks[cardsSelectionStack.Cards[0]];
                        while (cardsSelectionStack.Cards.Count > 0)
                        {
                            // For the discard pile, cards are taken from the end of the selection.
                            // For any other stack, they are taken from the front. Cards returning
                            // to the deck are inserted at indices 0, 1, 2 and so on, so with
                            // selection A, B, C the deck begins with A, B, C.
                            var card = cardsSelectionStack.Cards[originalStack == discardPile ? cardsSelectionStack.Cards.Count - 1 : 0];
                            cardsSelectionStack.Remove(card);
                            bool selected = cardsSelectionStack.SelectedCards.Contains(card);
                            if ((selected && restoreSelectedCardsStack) || (!selected && restoreUnselectedCardsStack))
                            {
                                if (originalStack == deck)
                                {
                                    originalStack.Add(card, deckInsertIndex);
                                    deckInsertIndex++;
                                }
                                else
                                {
                                    originalStack.Add(card);
                                }
                            }
                        }
                    }

                    onSelectionDone?.Invoke(selectedCards, unSelectedCards);
                    battleManager.BattleUI.RestoreCharacterInformation();
                }
                battleManager.BattleUI.UnregisterEndTurnButtonHidder(cardSelectionPopup);
            });
        }
    }
}
