/*
 * Shows visual feedback on a character, driven by its gameplay attributes, in two independent
 * ways. Conditional feedbacks re-evaluate a serialized condition whenever one of its attributes
 * changes. While the condition is true they spawn a pooled effect prefab and can tween the
 * animation speed down to 0; when it turns false they ask the effect to remove itself and tween
 * the speed back to 1. Damage-number feedbacks listen to value changes of one attribute and spawn
 * a floating number or label at Position raised by YOffset. OnActivate and OnDeactivate, run on
 * enable and disable, subscribe and unsubscribe all listeners, while the runtime entries built in
 * OnActivate last until destroy.
 */
using System.Collections.Generic;
using DamageNumbersPro;
using DG.Tweening;
using GameplayAttributes;
using Helpers.Localization;
using EVROLIN.DebugGUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

/// <summary>
/// Container of Conditional feedbacks on a character. Shows those screen feedbacks based on Gameplay Attributes of that character
/// </summary>
public class FeedbackComponent : MonoBehaviour, IDrawDebugGUI
{
    /// <summary>
    /// Used as the label of debug tab 0, which DrawDebugGUI maps to DrawDebugConditionalFeedbacks.
    /// </summary>
    private const string conditionalGroup = "Conditional Feedbacks";

    /// <summary>
    /// Pairs a condition over attributes with the feedback shown while that condition holds; its
    /// instances are also the keys of rtFeedbacks.
    /// </summary>
    [System.Serializable]
    private class AttributeFeedback
    {
        public SerializedCondition condition;
        public Feedback feedback;
    }
    /// <summary>
    /// freezeAnimator tweens the animation speed to 0 when the feedback is shown and back to 1 when
    /// it is hidden; stayActiveAfterDeath exempts the feedback from StopFeedbacksOnDeath.
    /// </summary>
    [System.Serializable]
    private class Feedback
    {
        public GameObject fxPrefab;
        public bool freezeAnimator;
        public bool stayActiveAfterDeath;
    }
    
    [SerializeField]
    private List<AttributeFeedback> feedbackList = new();

    protected const string damageNumbersGroup = "Damage Numbers Feedbacks";
    [System.Serializable]
    private class DamageNumberFeedback
    {
        /// <summary>
        /// Chooses whether CallbackContainer subscribes to current-value changes or base-value
        /// changes.
        /// </summary>
        public enum AttributeValueToListen
        {
            CurrentValue,
            BaseValue    
        }
        
        /// <summary>
        /// Bits start at 1 &lt;&lt; 1, so bit 0 is unused; OnGameplayAttributeValueChanged tests
        /// bit n for a ChangeReason whose integer value is n, e.g. value 1 is checked against
        /// ModifierAdded (1 &lt;&lt; 1 = 2).
        /// </summary>
        [System.Flags]
        public enum ChangeReasonToFeedback
        {
            None = 0,
            ModifierAdded = 1 << 1,
            ModifierRemoved = 1 << 2,
            NewBattle = 1 << 3,
            NewTurn = 1 << 4,
            All = ModifierAdded | ModifierRemoved | NewBattle | NewTurn,
        }


        /// <summary>
        /// None adds no text and String uses the raw serialized string; LocalizedString and
        /// AttributeName read from a LocalizedStringCache built in OnActivate.
        /// </summary>
        public enum StringType
        {
            None,
            String,
            LocalizedString,
            AttributeName
        }
        
        public AttributeDescriptor attribute;
        public AttributeValueToListen attributeValueToListen = AttributeValueToListen.CurrentValue;
        public ChangeReasonToFeedback changeReasonFlags = ChangeReasonToFeedback.All;
        [PrefabWithComponentPicker]
        public DamageNumber damageNumber;
        
        /// <summary>
        /// positiveValue and negativeValue drop increases or decreases entirely, while plusSign and
        /// minusSign only decide whether a sign is put into the left text.
        /// </summary>
        public bool positiveValue = true;
        public bool plusSign = true;
        
        public bool negativeValue = true;
        public bool minusSign = true;
        
        public StringType prefixType = StringType.None;
        public string prefixString;
        public UnityEngine.Localization.LocalizedString prefixLocalizedString;
        public bool prefixPercent;
        public bool prefixSpace = true;
        
        public StringType suffixType = StringType.None;
        public string suffixString;
        public bool suffixPercent;
        public bool suffixSpace = true;
        public UnityEngine.Localization.LocalizedString suffixLocalizedString;
        
        /// <summary>
        /// Built in OnActivate only while still null, so they are kept across later activations.
        /// </summary>
        public LocalizedStringCache prefixStringCache;
        public LocalizedStringCache suffixStringCache;
    }

    /// <summary>
    /// Runtime state for one AttributeFeedback: gameObject and feedbackController are set once the
    /// pooled effect spawns and are cleared when the effect is asked to destroy itself.
    /// </summary>
    private class AttributeFeedbackRt
    {
        public AttributeFeedback attributeFeedback;
        public GameObject gameObject;
        public FeedbackControllerBase feedbackController;
    }
    
    [SerializeField]
    private List<DamageNumberFeedback> damageNumberFeedbacks = new ();
    
    protected AttributesComponent attributesComponent;
    private Animator animator;
    private Animancer.AnimancerComponent animancerComponent;
    
    private IPrefabPools prefabPools;
    /// <summary>
    /// One runtime entry per serialized feedback, created on the first activation and reused on
    /// later ones.
    /// </summary>
    private readonly Dictionary<AttributeFeedback, AttributeFeedbackRt> rtFeedbacks = new();
    /// <summary>
    /// Reverse index from each attribute to the runtime entries whose condition reads it; the
    /// HashSet keeps repeated activations from adding the same entry twice.
    /// </summary>
    private readonly Dictionary<AttributeDescriptor, HashSet<AttributeFeedbackRt>> feedbacksPerAttributes = new();
    
    /// <summary>
    /// Damage-number subscriptions of the current activation; OnDeactivate unregisters them and
    /// clears the list.
    /// </summary>
    private readonly List<ICallbackContainer> registeredCallbacks = new List<ICallbackContainer>();
    
    /// <summary>
    /// Only one speed tween runs at a time, because each new freeze or unfreeze kills the previous
    /// tween first.
    /// </summary>
    private Tween animatorTween;

    /// <summary>
    /// Entries waiting for their prefab pool to warm up; removing an entry from this set cancels
    /// its spawn, because the warm-up callback checks membership.
    /// </summary>
    private HashSet<AttributeFeedbackRt> pendingFeedbacks = new();
    /// <summary>
    /// Subclasses override these to scale spawned effects and lift them to the character's height;
    /// by default feedbacks appear 2 units above Position.
    /// </summary>
    virtual protected float FeedbackScale => 1;
    virtual protected float YOffset => 2;
    virtual protected Vector3 Position => transform.position;

    
    /// <summary>
    /// Reused to assemble prefix and suffix text, so no builder is allocated per damage number.
    /// </summary>
    readonly System.Text.StringBuilder stringBuilder = new ();
    
    /// <summary>
    /// Looks up the pool manager and the components once; Animancer and the Animator are searched
    /// in children, the attributes component only on this object.
    /// </summary>
    virtual protected void Awake()
    {
        prefabPools = GameManagers.GetManager<PrefabPools>();
        animator = GetComponentInChildren<Animator>();
        animancerComponent = GetComponentInChildren<Animancer.AnimancerComponent>();
        attributesComponent = GetComponent<AttributesComponent>();
    }
    
    private void OnEnable()
    {
        OnActivate();
    }

    private void OnDisable()
    {
        OnDeactivate();
    }
    
    /// <summary>
    /// Builds the runtime entries and the attribute index and evaluates each condition once right
    /// away. It then registers one current-value listener per attribute and subscribes every
    /// damage-number feedback with a callback typed to its kind of attribute.
    /// </summary>
    virtual protected void OnActivate()
    {
        foreach (var attributeFeedback in feedbackList)
        {
            if (!rtFeedbacks.TryGetValue(attributeFeedback, out var rtFeedback))
            {
                rtFeedback = new AttributeFeedbackRt()
                {
                    attributeFeedback = attributeFeedback
                };
                rtFeedbacks[attributeFeedback] = rtFeedback;
            }

            foreach (var attributeDescriptor in attributeFeedback.condition.Attributes)
            {
                if (!feedbacksPerAttributes.TryGetValue(attributeDescriptor, out var feedbackSet))
                {
                    feedbackSet = new HashSet<AttributeFeedbackRt>();
                    feedbacksPerAttributes[attributeDescriptor] = feedbackSet;
                }

                feedbackSet.Add(rtFeedback);
            }
            // Call initial update, because the attributes might already be set by default
            UpdateAttributeFeedback(rtFeedback);
        }
        // One listener per distinct attribute is enough, since OnGameplayAttributeChanged
        // re-evaluates every entry indexed under that attribute.
        foreach (var attributeDescriptor in feedbacksPerAttributes.Keys)
        {
            attributesComponent.AddCurrentValueChangedListener(attributeDescriptor, OnGameplayAttributeChanged);
        }

        foreach (DamageNumberFeedback damageNumberFeedback in damageNumberFeedbacks)
        {
            // The lambdas below capture this local, so each callback reports to its own feedback.
            DamageNumberFeedback feedback = damageNumberFeedback;
            
            if (feedback.attribute is IntAttribute intAttribute)
            {
                var callbacks = new CallbackContainer<int>(feedback);

                callbacks.Register(attributesComponent, intAttribute, (attribute, previousValue, newValue, reason) =>
                {
                    // The reported value is the difference between the two values, e.g. a change
                    // from 10 to 7 gives -3.
                    OnGameplayAttributeValueChanged(feedback, newValue - previousValue, reason);
                });

                registeredCallbacks.Add(callbacks);
            }
            else if (feedback.attribute is FloatAttribute floatAttribute)
            {
                var callbacks = new CallbackContainer<float>(feedback);

                callbacks.Register(attributesComponent, floatAttribute, (attribute, previousValue, newValue, reason) =>
                {
                    OnGameplayAttributeValueChanged(feedback, newValue - previousValue, reason);
                });

                registeredCallbacks.Add(callbacks);
            }
            else if (feedback.attribute is DamageTypeAttribute damageTypeAttribute)
            {
                var callbacks = new CallbackContainer<EVROLIN.DamageType>(feedback);
                
                callbacks.Register(attributesComponent, damageTypeAttribute, (attribute, previousValue, newValue, reason) =>
                {
                    OnBitFieldAttributeValueChanged(feedback, previousValue, newValue, reason);
                });

                registeredCallbacks.Add(callbacks);
            }
            else
            {
                // An unsupported attribute kind gets no subscription, and because of the continue
                // it gets no string caches either.
                Debug.LogError($"Attribute Type not supported : {feedback.attribute.GetType()}");
                continue;
            }
            
            // A cache is only created while still null, so a second activation keeps the one built
            // the first time.
            if (feedback.prefixType == DamageNumberFeedback.StringType.LocalizedString)
            {
                DamageNumberFeedback rtFeedback = feedback;
                if (rtFeedback.prefixStringCache == null)
                {
                    rtFeedback.prefixStringCache = new LocalizedStringCache(feedback.prefixLocalizedString);
                }
            }
            else if (feedback.prefixType == DamageNumberFeedback.StringType.AttributeName)
            {
                DamageNumberFeedback rtFeedback = feedback;
                if (rtFeedback.prefixStringCache == null)
                {
                    // AttributeName uses the attribute's own localized name as the text.
                    rtFeedback.prefixStringCache = new LocalizedStringCache(feedback.attribute.attributeName);
                }
            }
            
            if (feedback.suffixType == DamageNumberFeedback.StringType.LocalizedString)
            {
                DamageNumberFeedback rtFeedback = feedback;
                if (rtFeedback.suffixStringCache == null)
                {
                    rtFeedback.suffixStringCache = new LocalizedStringCache(feedback.suffixLocalizedString);
                }
            }
            else if (feedback.suffixType == DamageNumberFeedback.StringType.AttributeName)
            {
                DamageNumberFeedback rtFeedback = feedback;
                if (rtFeedback.suffixStringCache == null)
                {
                    rtFeedback.suffixStringCache = new LocalizedStringCache(feedback.attribute.attributeName);
                }
            }
        }
    }

    /// <summary>
    /// Clearing pendingFeedbacks first makes any warm-up callback that finishes after disable skip
    /// its spawn; the runtime entries and the attribute index stay for the next OnActivate.
    /// </summary>
    virtual protected void OnDeactivate()
    {
        pendingFeedbacks.Clear();

        foreach (var attributeDescriptor in feedbacksPerAttributes.Keys)
        {
            attributesComponent.RemoveCurrentValueChangedListener(attributeDescriptor, OnGameplayAttributeChanged);
        }
        
        foreach (var registeredCallback in registeredCallbacks)
        {
            registeredCallback.UnRegister();
        }
        
        registeredCallbacks.Clear();
    }
    
    private void OnDestroy()
    {
        // Stops a running speed tween so it no longer writes to the animation components.
        animatorTween?.Kill();
        
        foreach (var rtFeedback in rtFeedbacks.Values)
        {
            Destroy(rtFeedback.gameObject);
        }
    }

    /// <summary>
    /// Forces every entry off unless its feedback has stayActiveAfterDeath, which also tweens the
    /// speed back to 1 for freezing feedbacks; a later attribute change re-evaluates the condition
    /// and can show them again.
    /// </summary>
    protected void StopFeedbacksOnDeath()
    {
        foreach (var feedback in rtFeedbacks.Values)
        {
            if (!feedback.attributeFeedback.feedback.stayActiveAfterDeath)
            {
                UpdateAttributeFeedback(feedback, false);
            }
        }
    }
    
    /// <summary>
    /// Evaluates the entry's condition against the attributes component and passes the result to
    /// the two-argument overload.
    /// </summary>
    private void UpdateAttributeFeedback(AttributeFeedbackRt feedbackRt)
    {
        bool conditionResult = feedbackRt.attributeFeedback.condition.IsTrue(attributesComponent);

        // set even if already set manually for debug gui
        UpdateAttributeFeedback(feedbackRt, conditionResult);
    }

    /// <summary>
    /// Shows or hides one entry. When true and no effect exists yet, the entry is marked pending
    /// and spawned once its pool is warm; when false, a spawned effect is asked to destroy itself
    /// and a pending spawn is cancelled. Freezing feedbacks start a speed tween in both branches,
    /// even when the state did not change.
    /// </summary>
    private void UpdateAttributeFeedback(AttributeFeedbackRt feedbackRt, bool conditionResult)
    {
        if (conditionResult)
        {
            // spawn even if already pending
            if (feedbackRt.attributeFeedback.feedback.fxPrefab
                && feedbackRt.gameObject == null)
            {
                // If this runs twice before the pool is warm, the first callback spawns the effect
                // and removes the entry, so the second callback finds it missing and spawns
                // nothing.
                pendingFeedbacks.Add(feedbackRt);
                prefabPools.WarmUpPool(feedbackRt.attributeFeedback.feedback.fxPrefab, prefab =>
                {
                    if (pendingFeedbacks.Contains(feedbackRt))
                    {
                        feedbackRt.gameObject = prefabPools.GetFromPool(feedbackRt.attributeFeedback.feedback.fxPrefab);
                        feedbackRt.feedbackController = feedbackRt.gameObject.GetComponent<FeedbackControllerBase>();
                        // Passes this character, YOffset and FeedbackScale, so the controller can
                        // parent itself to the character or follow it, and size itself.
                        feedbackRt.feedbackController.Setup(this.gameObject, YOffset, FeedbackScale); // Setup character particles to this character
                        feedbackRt.gameObject.SetActive(true);
                        
                        pendingFeedbacks.Remove(feedbackRt);
                    }
                });
            }

            if (feedbackRt.attributeFeedback.feedback.freezeAnimator)
            {
                animatorTween?.Kill();
                // The getter reads the speed from Animancer's graph, else from the Animator, else
                // assumes 1; the tween takes it to 0 over 2.5 seconds and writes to Animancer if
                // present, else to the Animator.
                animatorTween = DOTween.To(() =>
                        {
                            if (animancerComponent != null && animancerComponent.Graph != null)
                            {
                                return animancerComponent.Graph.Speed;
                            }
                            if (animator != null)
                            {
                                return animator.speed;
                            }
                            return 1;
                        },
                        speed =>
                        {
                            if (animancerComponent)
                            {
                                animancerComponent.Graph.Speed = speed;
                            }
                            else if (animator)
                            {
                                animator.speed = speed;
                            }
                        },
                        0,
                        2.5f);
            }
        }
        else
        {
            // spawned and active
            if (feedbackRt.attributeFeedback.feedback.fxPrefab
                && feedbackRt.gameObject != null)
            {
                // The controller decides how the effect ends; the references are dropped right
                // away so the next true result spawns a fresh effect.
                feedbackRt.feedbackController.RequestDestroy();

                feedbackRt.gameObject = null;
                feedbackRt.feedbackController = null;
            }
            
            // Cancels a spawn that is still waiting for pool warm-up.
            pendingFeedbacks.Remove(feedbackRt);
            
            if (feedbackRt.attributeFeedback.feedback.freezeAnimator)
            {
                animatorTween?.Kill();
                // Uses the same getter and setter as the freeze, but tweens back to normal speed 1
                // over 2 seconds.
                animatorTween = DOTween.To(() =>
                    {
                        if (animancerComponent != null && animancerComponent.Graph != null)
                        {
                            return animancerComponent.Graph.Speed;
                        }
                        if (animator != null)
                        {
                            return animator.speed;
                        }
                        return 1;
                    }, speed =>
                    {
                        if (animancerComponent)
                        {
                            animancerComponent.Graph.Speed = speed;
                        }
                        else if (animator)
                        {
                            animator.speed = speed;
                        }
                    }, 1,
                    2);
            }
        }
    }
    /// <summary>
    /// Called for any attribute indexed in feedbacksPerAttributes; re-evaluates every entry whose
    /// condition reads that attribute.
    /// </summary>
    private void OnGameplayAttributeChanged(AttributeDescriptor attribute)
    {
        foreach (var feedbackRt in feedbacksPerAttributes[attribute])
        {
            UpdateAttributeFeedback(feedbackRt);
        }
    }
    
    /// <summary>
    /// Spawns one label per flag that was set or cleared. Example: previous 0b0101 and new 0b0110
    /// give added 0b0010 and removed 0b0001, so two labels, signed + and - if the sign options
    /// allow. changeReasonFlags, positiveValue and negativeValue are not consulted here.
    /// </summary>
    private void OnBitFieldAttributeValueChanged<T>(DamageNumberFeedback feedback, T previousValue, T newValue, ChangeReason reason) where T : System.Enum
    {
        if (feedback.attribute is BitfieldAttribute<T> bitfieldAttribute)
        {
            // The enum values are boxed and cast to int for the bit arithmetic, then converted
            // back to T.
            T addedFlags = (T) System.Enum.ToObject(typeof(T), (int) (object) newValue & ~(int) (object) previousValue);
            T removedFlags = (T) System.Enum.ToObject(typeof(T), (int) (object) previousValue & ~(int) (object) newValue);
            
            //# if type is bitmask, iterate trough each valid change
            for (int i = 1; i != 0; i <<= 1)
            {
                // i starts at 1 and shifts left until the bit leaves the 32-bit int and i becomes
                // 0, so each of the 32 bit positions is checked once.
                T flag = BitfieldAttribute<T>.FromInt32(i);
                
                if (addedFlags.HasFlag(flag) ||
                    removedFlags.HasFlag(flag))
                {
                    // A flag with no localizer or no localized name produces no label.
                    string name = bitfieldAttribute.GetValueLocalizer()?.GetLocalizedValue(flag);
                    if (name != null)
                    {
                        // Spawned with value 1, but the number is hidden and only the left text
                        // with the flag name is shown.
                        var valueToSpawn = feedback.damageNumber.Spawn (this.Position + Vector3.up * this.YOffset, 1);
                        
                        valueToSpawn.enableNumber = false;
                        valueToSpawn.enableRightText = false;
                        valueToSpawn.enableLeftText = true;
                        
                        if (feedback.plusSign && addedFlags.HasFlag(flag))
                        {
                            valueToSpawn.leftText = $"+{name}";
                        }
                        else if (feedback.minusSign && removedFlags.HasFlag(flag))
                        {
                            valueToSpawn.leftText = $"-{name}";
                        }
                        else
                        {
                            valueToSpawn.leftText = name;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Filters by change reason and by direction, builds the left text from prefix and sign and the
    /// right text from the suffix, then spawns the absolute value above the character.
    /// </summary>
    private void OnGameplayAttributeValueChanged(DamageNumberFeedback feedback, float value, ChangeReason changeReason)
    {
        if (feedback.changeReasonFlags.HasFlag((DamageNumberFeedback.ChangeReasonToFeedback) (1 << (int) changeReason)) == false)
        {
            return;
        }

        // A zero change passes both filters and gets no sign, so it spawns 0 with only the prefix
        // text, if any.
        if (value > 0 && !feedback.positiveValue)
        {
            return;
        }
        
        if (value < 0 && !feedback.negativeValue)
        {
            return;
        }

        string sign = null;
        
        if (feedback.plusSign 
            && value > 0)
        {
            sign = "+";
        }
        else if (feedback.minusSign 
                 && value < 0)
        {
            sign = "-";
        }
        
        string prefixString = null;
        string suffixString = null;
        
        // Left text is built when there is a sign or a prefix, in this order: prefix, optional %,
        // optional space, sign. Example: prefix String "Crit" with prefixSpace and a change of -3
        // gives "Crit -" beside the number 3.
        if (sign != null || feedback.prefixType != DamageNumberFeedback.StringType.None)
        {
            stringBuilder.Clear();
            
            if (feedback.prefixType != DamageNumberFeedback.StringType.None)
            {
                string prefixFormat;

                if (feedback.prefixType == DamageNumberFeedback.StringType.String)
                {
                    prefixFormat = feedback.prefixString;
                }
                else
                {
                    // The cache converts implicitly to string; a null result skips the prefix, but
                    // the sign is still appended.
                    prefixFormat = feedback.prefixStringCache;
                }

                if (prefixFormat != null)
                {
                    stringBuilder.Append(prefixFormat);
                    if (feedback.prefixPercent)
                    {
                        stringBuilder.Append("%");
                    }

                    if (feedback.prefixSpace)
                    {
                        stringBuilder.Append(" ");
                    }
                }
            }
            
            if (sign != null)
            {
                stringBuilder.Append(sign);
            }

            // Can be an empty string when the prefix resolves to null and there is no sign, and
            // that still enables the left text.
            prefixString = stringBuilder.ToString();
        }
        
        if (feedback.suffixType != DamageNumberFeedback.StringType.None)
        {
            stringBuilder.Clear();

            string suffixFormat;
            if (feedback.suffixType == DamageNumberFeedback.StringType.String)
            {
                suffixFormat = feedback.suffixString;
            }
            else
            {
                suffixFormat = feedback.suffixStringCache;
            }
            
            // Suffix order is %, then space, then the text, e.g. suffixPercent and suffixSpace
            // with "Armor" give "% Armor".
            if (feedback.suffixPercent)
            {
                stringBuilder.Append("%");
            }

            if (feedback.suffixSpace)
            {
                stringBuilder.Append(" ");
            }
                
            stringBuilder.Append(suffixFormat);
            
            suffixString = stringBuilder.ToString();
        }
        
        // Mathf.Abs keeps the shown number positive, so the direction appears only in the sign
        // text.
        var valueToSpawn = feedback.damageNumber.Spawn (this.Position + Vector3.up * this.YOffset, Mathf.Abs(value));
        valueToSpawn.enableLeftText = prefixString != null;
        valueToSpawn.leftText = prefixString;

        valueToSpawn.enableRightText = suffixString != null;
        valueToSpawn.rightText = suffixString;
    }

    /// <summary>
    /// Spawns a damage number supplied by the caller at the same height as attribute-driven ones,
    /// using the Spawn overload without a value.
    /// </summary>
    public void SpawnDamageNumber(DamageNumber damageNumber)
    {
        damageNumber.Spawn (this.Position + Vector3.up * this.YOffset);
    }

    #region Debug GUI

    /// <summary>
    /// Entries switched on from the debug GUI; created on first use and never serialized.
    /// </summary>
    [System.NonSerialized] private HashSet<AttributeFeedbackRt> activeDebugFeedbacks;
    [System.NonSerialized] private string damageNumberTestValue = "10";

    public string GetDebugGUIName()
    {
        return "Feedback Component";
    }

    /// <summary>
    /// The order here must match the tab indices checked in DrawDebugGUI.
    /// </summary>
    private static string[] tabNames = { conditionalGroup, damageNumbersGroup };    
    private int selectedTab = 0;

    public void DrawDebugGUI()
    {
        selectedTab = GUILayout.Toolbar(selectedTab, tabNames);
        
        if (selectedTab == 0)
        {
            DrawDebugConditionalFeedbacks();
        }
        else if (selectedTab == 1)
        {
            DrawDebugDamageNumbersFeedbacks();
        }
    }
    
    /// <summary>
    /// Replays each damage-number feedback as if its attribute changed by the typed amount with
    /// reason ModifierAdded, so every filter still applies; the text goes through float.Parse and
    /// must be a valid number.
    /// </summary>
    void DrawDebugDamageNumbersFeedbacks()
    {
        GUILayout.BeginHorizontal();
        
        GUILayout.Label("Test Value:");
        damageNumberTestValue = GUILayout.TextField(damageNumberTestValue);
        
        GUILayout.EndHorizontal();
        
        foreach (var feedback in damageNumberFeedbacks)
        {
            if (GUILayout.Button($"Spawn {feedback.attribute.name} Damage Number"))
            {
                OnGameplayAttributeValueChanged(feedback, float.Parse(damageNumberTestValue), ChangeReason.ModifierAdded);
            }
        }
    }

    void DrawDebugConditionalFeedbacks()
    {
        foreach (var feedback in feedbackList)
        {
            // Indexing assumes OnActivate has already created a runtime entry for every serialized
            // feedback.
            AttributeFeedbackRt rtFeedback = rtFeedbacks[feedback];
            
            // The toggle reflects only what was switched on here, not whether the condition
            // currently holds.
            bool isActive = activeDebugFeedbacks != null && activeDebugFeedbacks.Contains(rtFeedback);
            var newValue = GUILayout.Toggle(isActive, feedback.feedback.fxPrefab.name);
            
            if (newValue != isActive)
            {
                // Skips the condition; the next change of a related attribute re-evaluates it and
                // can overwrite this state.
                UpdateAttributeFeedback(rtFeedback, newValue);
                
                if (newValue)
                {
                    activeDebugFeedbacks ??= new();
                    activeDebugFeedbacks.Add(rtFeedback);
                }
                else
                {
                    activeDebugFeedbacks.Remove(rtFeedback);
                }
            }
        }
    }

    #endregion
    
    // Poor way to hide the structure of a type but express that we' can use it without knowing it
    private interface ICallbackContainer
    {
        /// <summary>
        /// Lets registeredCallbacks hold the int, float and damage-type containers in one list.
        /// </summary>
        public void UnRegister();
    }
    
    /// <summary>
    /// Keeps the exact delegate and listener kind used to subscribe, so UnRegister removes the same
    /// delegate from the same event; the choice of current or base value is copied from the
    /// feedback at construction.
    /// </summary>
    private class CallbackContainer<T> : ICallbackContainer
    {
        private DamageNumberFeedback.AttributeValueToListen attributeValueToListen;
        
        private AttributeDescriptor attributeDescriptor;
        private AttributesComponent attributesComponent;
        private UnityAction<AttributeDescriptor, T, T, ChangeReason> callback;

        public CallbackContainer(DamageNumberFeedback feedback)
        {
            attributeValueToListen = feedback.attributeValueToListen;
        }
        
        public void Register(AttributesComponent attributesComponent, AttributeDescriptor attributeDescriptor, UnityAction<AttributeDescriptor, T, T, ChangeReason> callback)
        {
            this.attributesComponent = attributesComponent;
            this.attributeDescriptor = attributeDescriptor;
            this.callback = callback;
            
            if (attributeValueToListen == DamageNumberFeedback.AttributeValueToListen.CurrentValue)
            {
                attributesComponent.AddCurrentValueChangedListener<T>(attributeDescriptor,callback);
            }
            else
            {
                attributesComponent.AddBaseValueChangedListener<T>(attributeDescriptor,callback);
            }
        }
        
        public void UnRegister()
        {
            if (attributeValueToListen == DamageNumberFeedback.AttributeValueToListen.CurrentValue)
            {
                attributesComponent.RemoveCurrentValueChangedListener<T>(attributeDescriptor, callback);
            }
            else
            {
                attributesComponent.RemoveBaseValueChangedListener<T>(attributeDescriptor, callback);
            }

            callback = null;
        }
    }
}
