/*
 * Base for every on-screen pile of cards: it keeps the ordered card list, gives each card its own
 * holder transform, and lets subclasses place the holders in UpdatePositions. Adding or removing a
 * card only flags a layout, and LateUpdate runs UpdatePositions once per frame, so several changes
 * in one frame cost a single layout. ApplyPosition then moves the holder and tweens the card from
 * where it was into it, or snaps it there when the card was added without animation. It also
 * tracks one inspected card and reports inspection changes through two events.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Pool;
using Random = System.Random;


namespace CardEngine
{
    /**
     * This class is responsible for managing a stack of cards.
     * It is responsible for:
     * - Adding/removing cards from the stack
     * - Updating the position of the cards in the stack
     * - Swapping cards in the stack
     */
    public abstract class CardsStack : MonoBehaviour
    {
        [SerializeField] private Transform cardHolderPrefab;
        [SerializeField]
        private float moveDuration = 0.5f;
        public bool canPlayCards = false;
        [SerializeField] private bool canInspectCards = false;

        /// <summary>
        /// Invoked when a card is inspected on the display.
        /// </summary>
        [NonSerialized]
        public UnityEvent<CardLogic> onCardInspected = new UnityEvent<CardLogic>();

        /// <summary>
        /// Invoked when the inspection of a card must stop on the display.
        /// </summary>
        [NonSerialized]
        public UnityEvent<CardLogic> onCardStopInspection = new UnityEvent<CardLogic>();

        /// <summary>
        /// cards and cardsHolders are parallel: the holder at index i belongs to the card at index
        /// i, and Add and Remove keep both lists in step.
        /// </summary>
        protected readonly List<CardLogic> cards = new();
        private List<Tween> activeTweens = new();

        private bool updatePositions = false;

        public event Action<int> OnCountChanged;
    
        protected CardsManager cardsManager;
        protected readonly List<Transform> cardsHolders = new();
        /// <summary>
        /// Cards listed here are snapped into place on their next layout instead of tweened, and
        /// are then taken off the list.
        /// </summary>
        protected readonly List<CardLogic> forceSetPosition = new List<CardLogic>();
        protected CardLogic cardInspected;
        
        protected abstract void UpdatePositions();

        public void ForceUpdatePositions()
        {
            RequestPositionUpdate();
        }

        protected CardsStack() {}

        public List<CardLogic> Cards => cards;

        public void RequestPositionUpdate()
        {
            updatePositions = true;
        }

        public CardLogic CardInspected => cardInspected;
        
        private void Start()
        {
            // Subclasses such as HandStack read this manager during layout, so layouts rely on
            // Start having run first.
            cardsManager = GameManagers.GetManager<Battle.BattleManager>().CardsManager;
        }

        /// <summary>
        /// Inspect the card (put it in the foreground)
        /// </summary>
        /// <param name="card"></param>
        public void InspectCard(CardLogic card)
        {
            // Passing null clears the current inspection; asking for the card already inspected
            // does nothing, and when canInspectCards is off nothing changes at all.
            if (canInspectCards && cardInspected != card)
            {
                if (cardInspected != null)
                    onCardStopInspection.Invoke(cardInspected);
                if (card != null)
                    onCardInspected.Invoke(card);
                cardInspected = card;
                RequestPositionUpdate();
            }
        }

        /// <summary>
        /// Stop Inspecting the card
        /// </summary>
        public void StopInspectCard(CardLogic card)
        {
            if (cardInspected == card && cardInspected != null)
            {
                onCardStopInspection.Invoke(card);
                cardInspected = null;
                RequestPositionUpdate();
            }
        }

        public void StopInspectOtherCard(CardLogic card)
        {
            // Clears any inspection held by a card other than the given one, the reverse of
            // StopInspectCard.
            if (cardInspected != card && cardInspected != null)
            {
                onCardStopInspection.Invoke(cardInspected);
                cardInspected = null;
                RequestPositionUpdate();
            }
        }

        /// <summary>
        /// Add a card to the stack
        /// </summary>
        /// <param name="card">The card to add to the stack</param>
        /// <param name="moveAnimation">If true, the card will move to the stack with an animation</param>
        public void Add(CardLogic card, bool moveAnimation = true)
        {
            Add(card,-1, moveAnimation);
        }

        public void Add(CardLogic card, int index, bool moveAnimation = true)
        {
            card.ChangeStack(this);
            var cardHolder =GetCardHolder();
            // An index of -1 appends; any other value inserts before that position, so it must lie
            // between 0 and the card count.
            if (index == -1)
            {
                cards.Add(card);
                cardsHolders.Add(cardHolder);
            }
            else
            {
                cards.Insert(index,card);
                cardsHolders.Insert(index,cardHolder);
            } 
            updatePositions = true;
            if (!moveAnimation)
                forceSetPosition.Add(card);
            OnCardAdded(card);
            OnCountChanged?.Invoke(cards.Count);
            card.UpdateHighlight(!canPlayCards);
        }

        /// <summary>
        /// Remove the card from the stack.
        /// </summary>
        /// <param name="card"></param>
        public virtual void Remove(CardLogic card)
        {
            // Removing a card that is not in this stack does nothing.
            if(!cards.Contains(card))
                return;

            card.ChangeStack(null);
      
            StopInspectCard(card);
            // The holder is looked up before the card leaves cards, since the shared index is what
            // pairs them.
            var cardHolder = cardsHolders[cards.IndexOf(card)];
            cardsHolders.Remove(cardHolder);
            cards.Remove(card);
            CancelTweening(card);
            updatePositions = true;
            // Detaching first keeps the card itself from being destroyed along with its holder.
            cardHolder.DetachChildren();
            Destroy(cardHolder.gameObject);
            OnCardRemoved(card);
            OnCountChanged?.Invoke(cards.Count);
        }
        
        protected virtual void OnCardRemoved(CardLogic card) {}
        protected virtual void OnCardAdded(CardLogic card) {}
        
        public void CancelTweening(CardLogic card)
        {
            // Kills all tweens on the card's transform without jumping them to their end values.
            DOTween.Kill(card.transform,false);
        }
        
        /// <summary>
        /// Remove the card from the stack.
        /// </summary>
        /// <param name="index">The index of the card to remove</param>
        public void RemoveAt(int index)
        {
            Remove(cards[index]);
        }

        public void RemoveAll()
        {
            while (cards.Count > 0)
                Remove(cards[0]);
        }

        private Transform GetCardHolder()
        {
            return Instantiate(cardHolderPrefab, transform, false);
        }
        
        protected virtual void LateUpdate()
        {
            if (updatePositions)
            {
                updatePositions = false;
                UpdatePositions();
            }
            // Finished or killed tweens are pruned here, so IsTweening reports only animations
            // that are still running.
            activeTweens.RemoveAll(tween => !tween.IsActive() || tween.IsComplete());
        }
        

        protected void ApplyPosition(CardLogic card, Transform cardHolder, Vector3 localPosition, Vector3 localEulerAngles = default)
        {
            // The card is first parented to the stack with its world pose kept, so moving and
            // turning the holder does not drag it along; reparenting it to the holder then leaves
            // it at its old world pose with a local offset that the tweens below bring to zero.
            card.transform.SetParent(transform,true);
            cardHolder.transform.localPosition = localPosition;
            cardHolder.transform.localEulerAngles = localEulerAngles;
            card.transform.SetParent(cardHolder,true);
            if (!forceSetPosition.Contains(card))
            {
                card.transform.DOKill();
                activeTweens.Add(card.transform.DOLocalMove(Vector3.zero, moveDuration));
                activeTweens.Add(card.transform.DOLocalRotate(Vector3.zero, moveDuration));
                activeTweens.Add(card.transform.DOScale(Vector3.one, moveDuration));
            }
            else
            {
                forceSetPosition.Remove(card);
                card.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                card.transform.localScale = Vector3.one;
            }
        }

        public bool IsTweening()
        {
            // Also true while a layout is pending, since that layout may start new tweens.
            return updatePositions || activeTweens.Count > 0;
        }

        /**
        * Shuffle the cards in the stack
        */
        public void Shuffle(Random randomGenerator)
        {
            Helpers.Collection.Shuffle(cards,randomGenerator);
        }

        private void OnDestroy()
        {
            foreach (var tween in activeTweens)
                tween.Kill();
        }

        /// <summary>
        /// Zero by default; LineStack overrides it to report how far the camera must be for its row
        /// to fit.
        /// </summary>
        public virtual float ComputeMinDistanceFromCamera()
        {
            return 0;
        }
    }
}
