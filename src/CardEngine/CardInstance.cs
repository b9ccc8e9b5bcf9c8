/*
 * Represents one card in a deck as a MonoBehaviour. It holds the card's identity (instance id,
 * deck id, descriptor, instance type) and keeps its changeable state (flags, cost, upgrade level,
 * turns in hand) as modifiers on an attributes component on the same GameObject. Setup or
 * InitializeFromSaveData must run first, because nearly every other member reads that component
 * through the cached field. Playing the card runs three steps in order: triggers before each
 * weapon is used, then the descriptor's play effects, then triggers after each weapon is used. The
 * preview and text-building paths run the same effects through ApplyEffectImmediate with a
 * PreviewContext. User restrictions and allowed targets are kept per instance, and OnDisable
 * clears them along with the identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using EVROLIN;
using Cysharp.Threading.Tasks;
using System.Threading;
using Battle;
using CardEngine.CardEffect;
using CardEngine.CardEffect.Triggers;
using CardEngine.CardTarget;
using DamageNumbersPro;
using GameplayAttributes;
using CardEngine.Debugging;
using Pool = UnityEngine.Pool;
using EVROLIN.DebugGUI;
using EVROLIN.GameUI;
using EVROLIN.Save;
using Unity.Profiling;

namespace CardEngine
{
    /// <summary>
    /// Exposes the card's attributes through IAttributesProvider, so other code can read and modify
    /// the card's attributes the same way it does for other providers.
    /// </summary>
    public class CardInstance : MonoBehaviour, IAttributesProvider
    {

        /// <summary>
        /// Returns the component cached by Setup or InitializeFromSaveData. It is null before
        /// either runs and again after OnDisable, so any attribute-based property read at those
        /// times fails.
        /// </summary>
        public IAttributesComponent AttributesComponent => attributesComponent;

        CardInstanceId cardInstanceId;

        public CardInstanceId CardInstanceId => cardInstanceId;

        DeckID deckId;

        public DeckID DeckId => deckId;

        CardInstanceType type = CardInstanceType.PermanentCard;

        public CardInstanceType Type => type;

        CardDescriptor cardDescriptor;

        public CardDescriptor CardDescriptor => cardDescriptor;

        /// <summary>
        /// Each flag is the current value of its attribute, not a descriptor field. Modifiers added
        /// after setup (for example by SetExhaust) change it while the card is alive.
        /// </summary>
        public bool Exhaust => AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.exhaust);

        public bool Ephemeral => AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.ephemeral);
        public bool Surplus => attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.surplus);
        public bool Fast => attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.fast);

        public bool Signature => attributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.signature);

        /// <summary>
        /// ApplyPropertiesFromDescriptor seeds this with the descriptor's cost, and any later cost
        /// modifiers on the component are reflected here.
        /// </summary>
        public int CardCost => AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.cardCost);

        public CardCategory CardCategory => cardDescriptor.CardCategory;

        GameplayAttributes.AttributesComponent attributesComponent;

        /// <summary>
        /// Lazily created by AddMandatoryUser. When non-empty, only heroes whose OriginalCharacter
        /// is in the set pass CanUseCard. Null or empty means no mandatory restriction.
        /// </summary>
        HashSet<ICharacter> mandatoryUser;
        /// <summary>
        /// Lazily created by AddForbiddenUser. A hero whose OriginalCharacter is listed here is
        /// rejected even if it is also a mandatory user.
        /// </summary>
        HashSet<ICharacter> forbiddenUsers;
        /// <summary>
        /// Passed into every hero CardTargetContext this class creates. It stays null until
        /// AddAllowedTarget is first called.
        /// </summary>
        List<ICharacter> allowedTargets;

        /// <summary>
        /// Set only by RequestStayInHandAfterPlay. It is cleared by ResetStayInHandAfterPlay or
        /// OnDisable, so the request lasts until someone explicitly resets it.
        /// </summary>
        bool stayInHandAfterPlay;
        public bool StayInHandAfterPlay => stayInHandAfterPlay;

        public bool RecenterCardOnPlay => cardDescriptor.RecenterCardOnPlay;

        bool hideRecenteredCardOnPlay;
        public bool HideRecenteredCardOnPlay => hideRecenteredCardOnPlay;

        CardEffectDebugger cardEffectDebugger;

        public IReadOnlyList<ICharacter> AllowedTargets => allowedTargets;

        public void Awake()
        {
            // Every later use goes through a null-conditional, so cards still play normally when
            // no effect debugger manager is registered.
            cardEffectDebugger = GameManagers.TryGetManager<CardEffectDebugger>();
        }

        /// <summary>
        /// Each Set* call adds a new BoolModifier instead of replacing an earlier one. Passing
        /// false therefore stacks another modifier rather than removing the previous true one.
        /// </summary>
        public void SetEphemeral(bool value = true)
        {
            BoolModifier newModifier = new BoolModifier(GlobalSettings.GameplayAttributes.ephemeral, value);
            AttributesComponent.AddModifier(newModifier);
        }

        public void SetSignature(bool value = true)
        {
            BoolModifier newModifier = new BoolModifier(GlobalSettings.GameplayAttributes.signature, value);
            AttributesComponent.AddModifier(newModifier);
        }

        public void SetExhaust(bool value = true)
        {
            BoolModifier newModifier = new BoolModifier(GlobalSettings.GameplayAttributes.exhaust, value);
            AttributesComponent.AddModifier(newModifier);
        }


        /// <summary>
        /// Writes the surplus attribute, the same one read by the Surplus property.
        /// ApplyPropertiesFromDescriptor uses it for the descriptor's Surplus flag.
        /// </summary>
        public void SetPatient(bool value = true)
        {
            BoolModifier newModifier = new BoolModifier(GlobalSettings.GameplayAttributes.surplus, value);
            AttributesComponent.AddModifier(newModifier);
        }

        public void SetFast(bool value = true)
        {
            BoolModifier newModifier = new BoolModifier(GlobalSettings.GameplayAttributes.fast, value);
            AttributesComponent.AddModifier(newModifier);
        }

        public void RequestStayInHandAfterPlay()
        {
            stayInHandAfterPlay = true;
        }

        public void ResetStayInHandAfterPlay()
        {
            stayInHandAfterPlay = false;
        }

        public void RequestHideRecenteredCardOnPlay()
        {
            hideRecenteredCardOnPlay = true;
        }

        public void ResetHideRecenteredCardOnPlay()
        {
            hideRecenteredCardOnPlay = false;
        }

        /// <summary>
        /// Must be called before any attribute-based member. A default instance id is only logged,
        /// and setup still proceeds with it.
        /// </summary>
        public void Setup(DeckID deckId, CardInstanceId cardInstanceId, CardDescriptor cardDescriptor,
            CardInstanceType type)
        {
            if (cardInstanceId == default)
            {
                Debug.LogError("CardInstanceId is not set");
            }

            this.cardInstanceId = cardInstanceId;
            this.cardDescriptor = cardDescriptor;
            this.deckId = deckId;
            this.type = type;
            // Expects the attributes component on the same GameObject. If it is absent the field
            // stays null, and later reads of the flags, cost or level fail or log.
            attributesComponent = GetComponent<GameplayAttributes.AttributesComponent>();
        }

        /// <summary>
        /// Call once after Setup for a freshly created card. Each call adds another set of flag
        /// modifiers and another cost modifier, so calling it twice duplicates them.
        /// </summary>
        public void ApplyPropertiesFromDescriptor()
        {
            if (cardDescriptor.Ephemeral)
            {
                SetEphemeral();
            }

            if (cardDescriptor.Exhaust)
            {
                SetExhaust();
            }

            if (cardDescriptor.Surplus)
            {
                SetPatient();
            }

            if (cardDescriptor.Fast)
            {
                SetFast();
            }

            // The cost comes from the descriptor here. Cards restored from save data skip this
            // method and take their cost from the saved attributes instead.
            IntModifier costModifier = new IntModifier(
                GlobalSettings.GameplayAttributes.cardCost,
                cardDescriptor.CardCost);
            AttributesComponent.AddModifier(costModifier);
        }

        /// <summary>
        /// Appends the upgrade level to the given name. For example, "Strike" becomes "Strike" at
        /// level 0, "Strike+" at level 1 and "Strike+3" at level 3. Levels of 0 or below, including
        /// the 0 returned when the component is missing, get no suffix.
        /// </summary>
        public string GenerateCardNameWithUpgrade(string cardName)
        {
            string upgradeSuffix = "";
            int level = GetUpgradeLevel();
            if (level == 1)
            {
                upgradeSuffix = "+";
            }
            else if (level > 1)
            {
                upgradeSuffix = $"+{level}";
            }

            return cardName + upgradeSuffix;
        }

        /// <summary>
        /// Pairs a modifier reference with the inclusive range of upgrade levels in which that
        /// modifier stays active. With range (2,4), levels 2, 3 and 4 are in range and 1 and 5 are
        /// not.
        /// </summary>
        [Serializable]
        public class UpgradeLevelModifiers
        {
            public bool IsInUpgradeRange(int upgradeLevel)
            {
                return upgradeLevel >= upgradeRange.x && upgradeLevel <= upgradeRange.y;
            }

            public Vector2Int upgradeRange = new Vector2Int(1, 10);
            public ModifierReference modifierID;
        }

        /// <summary>
        /// Records the modifiers OnUpgradeLevelChanged has added, with their ranges, so they can be
        /// removed when the level leaves that range. This list is saved and restored along with the
        /// attributes.
        /// </summary>
        List<UpgradeLevelModifiers> upgradeModifiers = new List<UpgradeLevelModifiers>();

        [Serializable]
        public class SaveData
        {
            public CardInstanceId cardInstanceId;
            public DeckID deckId;
            public CardDescriptorId cardDescriptorId;
            public AttributesSaveData attributesSaveData = new AttributesSaveData();
            public List<UpgradeLevelModifiers> upgradeLevelModifiers = new List<UpgradeLevelModifiers>();
        }

        /// <summary>
        /// Restores the card without calling ApplyPropertiesFromDescriptor. Flags, cost and upgrade
        /// level come only from the saved attribute data. The descriptor is found again from its
        /// saved id.
        /// </summary>
        public void InitializeFromSaveData(SaveData saveData, CardInstanceType cardType)
        {
            this.cardInstanceId = saveData.cardInstanceId;
            deckId = saveData.deckId;
            cardDescriptor = SaveManager.Instance.FindCardDescriptor(saveData.cardDescriptorId);
            type = cardType;
            attributesComponent = GetComponent<GameplayAttributes.AttributesComponent>();
            // OnUpgradeLevelChanged ignores changes reported with ChangeReason.LoadFromSaveData.
            // If loading reports changes that way, the restored upgrade modifiers are not added a
            // second time.
            attributesComponent.InitializeFromSaveData(saveData.attributesSaveData);
            // Assigns the save data's list itself, not a copy. Later upgrade changes therefore
            // edit the same list object that the SaveData holds.
            upgradeModifiers = saveData.upgradeLevelModifiers;
        }

        public void WriteToSaveData(SaveData saveData, bool forceSaveAllModifiers = false)
        {
            saveData.cardInstanceId = CardInstanceId;
            saveData.deckId = DeckId;
            saveData.cardDescriptorId = CardDescriptor.UniqueID;
            // Fetches the component from the GameObject instead of using the cached field, so
            // saving still works after OnDisable has nulled that field.
            if (TryGetComponent<AttributesComponent>(out var attributes))
            {
                attributes.WriteToSaveData(saveData.attributesSaveData, forceSaveAllModifiers);
            }
            else
            {
                Debug.LogError("CardInstance doesn't have an AttributesComponent");
            }

            // Stores a reference to the live list, so the SaveData reflects any later changes to
            // this card's upgrade modifiers until it is serialized.
            saveData.upgradeLevelModifiers = upgradeModifiers;
        }

        /// <summary>
        /// Each call stacks another +1 modifier on the current value of turnsInHand. For example,
        /// three calls add +3 above the base value. The NumberOfBattles lifespan lets the component
        /// expire these modifiers on its own schedule.
        /// </summary>
        public void IncrementTurnsInHand()
        {
            IntModifier newModifier = new IntModifier(
                GlobalSettings.GameplayAttributes.turnsInHand,
                1,
                ValueOperation.Add,
                Modifier.Target.CurrentValue,
                LifeSpan.NumberOfBattles);
            attributesComponent.AddModifier(newModifier);
        }

        public void ResetTurnsInHand()
        {
            // Removes every turnsInHand modifier at once, including all the +1 modifiers stacked
            // by IncrementTurnsInHand.
            attributesComponent.ClearModifiers(GlobalSettings.GameplayAttributes.turnsInHand);
        }

        /// <summary>
        /// Registers the upgrade-level listener only when the component reference is already
        /// assigned. While the field is null, this call is skipped and no listener is added.
        /// </summary>
        void OnEnable()
        {
            attributesComponent?.AddCurrentValueChangedListener<int>(
                GlobalSettings.GameplayAttributes.upgradeLevel,
                OnUpgradeLevelChanged);
        }

        /// <summary>
        /// Clears identity, restrictions, allowed targets, requests and the upgrade modifier list,
        /// so that a re-enabled object keeps none of its previous card's state. The modifiers on
        /// the attributes component itself are not cleared here.
        /// </summary>
        void OnDisable()
        {
            cardInstanceId = new CardInstanceId();
            deckId = new DeckID();
            type = CardInstanceType.PermanentCard;
            mandatoryUser = null;
            forbiddenUsers = null;
            allowedTargets = null;
            hideRecenteredCardOnPlay = false;
            stayInHandAfterPlay = false;
            upgradeModifiers?.Clear();
            if (attributesComponent)
            {
                // Unsubscribes before the reference is dropped, because once the field is null the
                // listener could no longer be removed.
                attributesComponent.RemoveCurrentValueChangedListener<int>(
                    GlobalSettings.GameplayAttributes.upgradeLevel,
                    OnUpgradeLevelChanged);
                attributesComponent = null;
            }
        }

        /// <summary>
        /// Only play effects are asked for prefabs, and only prefabs carrying a PoolablePrefab
        /// component are warmed. The collected list comes from a collection pool and is returned
        /// when the using block ends.
        /// </summary>
        public void WarmUpPools()
        {
            using (Pool::CollectionPool<List<GameObject>, GameObject>.Get(out var gaoReferences))
            {
                foreach (var effect in CardDescriptor.PlayEffects)
                {
                    effect.CollectGaoToWarmUp(gaoReferences);
                }

                foreach (var gao in gaoReferences)
                {
                    if (gao.TryGetComponent<PoolablePrefab>(out _))
                    {
                        GameManagers.GetManager<PrefabPools>().WarmUpPool(gao);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the upgrade modifiers in step with the level. Example: the level goes from 1 to 2.
        /// A stored entry with range (1,1) is removed. A descriptor entry with range (2,10) is not
        /// in range at 1 but is at 2, so its modifiers are added. An entry with range (1,10) covers
        /// both levels and is left alone.
        /// </summary>
        void OnUpgradeLevelChanged(
            AttributeDescriptor attributeDescriptor,
            int oldValue,
            int newValue,
            ChangeReason changeReason)
        {
            if (changeReason != ChangeReason.LoadFromSaveData)
            {
                // The references are gathered first and removed afterwards, because removing from
                // upgradeModifiers while the foreach is iterating it would throw.
                List<ModifierReference> modifiersToRemove = new List<ModifierReference>();
                foreach (UpgradeLevelModifiers upgradeLevelModifiers in upgradeModifiers)
                {
                    if (upgradeLevelModifiers.IsInUpgradeRange(oldValue) &&
                        !upgradeLevelModifiers.IsInUpgradeRange(newValue))
                    {
                        modifiersToRemove.Add(upgradeLevelModifiers.modifierID);
                    }
                }

                foreach (ModifierReference modifierId in modifiersToRemove)
                {
                    attributesComponent.RemoveModifier(modifierId);
                    // Drops every stored entry that shares this reference, so the list no longer
                    // tracks a modifier that is gone.
                    upgradeModifiers.RemoveAll(x => x.modifierID == modifierId);
                }

                // Adds modifiers only when the new level enters a descriptor range it was outside
                // of at the old level. Levels that stay inside a range do not add its modifiers
                // again.
                foreach (CardDescriptor.UpgradeLevelModifiers newUpgradeLevelModifiers in cardDescriptor
                             .UpgradeModifiers)
                {
                    if (!newUpgradeLevelModifiers.IsInUpgradeRange(oldValue) &&
                        newUpgradeLevelModifiers.IsInUpgradeRange(newValue))
                    {
                        foreach (SerializedModifier serializedModifier in newUpgradeLevelModifiers.modifiers)
                        {
                            // Keeps the reference returned by AddModifier, so this exact modifier
                            // can be removed when the level later leaves the range.
                            var modifierIndex = attributesComponent.AddModifier(serializedModifier.Modifier);
                            upgradeModifiers.Add(new UpgradeLevelModifiers()
                            {
                                upgradeRange = newUpgradeLevelModifiers.upgradeRange,
                                modifierID = modifierIndex
                            });
                        }
                    }
                }
            }
        }

        public void ChangeInstanceType(CardInstanceType newType)
        {
            type = newType;
        }

        public void ChangeDeckId(DeckID newDeckId)
        {
            deckId = newDeckId;
        }

        /// <summary>
        /// Returns 0 and logs when the component is missing, so callers still get a usable level
        /// instead of an exception.
        /// </summary>
        public int GetUpgradeLevel()
        {
            if (AttributesComponent != null)
            {
                return AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.upgradeLevel);
            }

            Debug.LogError($"CardInstance {name} (Descriptor: {cardDescriptor.name}) AttributesComponent is null");
            return 0;
        }

        /// <summary>
        /// Static marker shared by all instances, used to time PreviewEffectRange in the profiler.
        /// </summary>
        static readonly ProfilerMarker markerPreviewEffectRange = new ProfilerMarker("CardInstance.PreviewEffectRange");

        /// <summary>
        /// The whole increase is applied or none of it is. Example: at level 2 with a maximum of 3,
        /// an increase of 2 would reach 4 and is rejected entirely, not capped at 3. Only permanent
        /// upgrades are reported to analytics.
        /// </summary>
        public void UpgradeCard(int increaseLevel = 1, LifeSpan lifeSpanType = LifeSpan.Permanent, int lifeSpan = 1)
        {
            if (GetUpgradeLevel() + increaseLevel <= CardDescriptor.MaxUpgradeLevel)
            {
                IntModifier newModifier = new IntModifier(
                    GlobalSettings.GameplayAttributes.upgradeLevel,
                    increaseLevel, ValueOperation.Add,
                    Modifier.Target.CurrentValue,
                    lifeSpanType,
                    lifeSpan);
                AttributesComponent.AddModifier(newModifier);
                if (lifeSpanType == LifeSpan.Permanent)
                {
                    GameManagers.TryGetManager<EVROLIN.Analytics.AnalyticsManager>()?.RecordCardUpgraded(this);
                }
            }
        }

        public bool HasReachMaxUpgradeLevel()
        {
            return GetUpgradeLevel() >= CardDescriptor.MaxUpgradeLevel;
        }

        /// <summary>
        /// Fills the two sets with the weapons each play effect would use to attack or defend.
        /// Because they are sets, a weapon used by several effects is listed once per set.
        /// </summary>
        void CollectWeaponsUsedByCard(HashSet<IWeapon> attackWeapons, HashSet<IWeapon> defendWeapons,
            CardEffectContext effectContext)
        {
            foreach (CardEffectBase effect in CardDescriptor.PlayEffects)
            {
                effect.CollectWeaponsUsed(attackWeapons, defendWeapons, effectContext);
            }
        }

        /// <summary>
        /// Checks each triggered-effect group against the trigger. Each matching group gets its own
        /// context, its effects are awaited one after another, and then the debug context and
        /// effect context are released and recentering is stopped. If an effect throws, the release
        /// calls for that group are skipped, and the exception is logged and rethrown.
        /// </summary>
        public async UniTask ApplyTriggeredEffects(
            CardEffectTriggerBase triggerData,
            BattleManagerBase battleManager,
            bool immediate,
            bool battlePlanEvaluation,
            CancellationToken cancellationToken = default,
            PreviewContext previewContext = null)
        {
            try
            {
                foreach (TriggeredEffects triggeredEffect in CardDescriptor.TriggeredEffects)
                {
                    if (triggeredEffect.IsConditionFullfill(triggerData, battlePlanEvaluation))
                    {
                        // The null argument leaves the card user to be resolved by
                        // CreateCardTriggeredEffectContext. The debug context below reads the user
                        // back from the created context.
                        CardEffectContext effectContext =
                            CardEffectContext.CreateCardTriggeredEffectContext(this, triggerData, null, battleManager,
                                immediate, battlePlanEvaluation);
                        var debugContext = cardEffectDebugger?.CreateDebugContext();
                        debugContext?.SetCardUser(effectContext.CardUser);
                        debugContext?.SetCardDescriptor(CardDescriptor);
                        debugContext?.LogTriggerData(triggerData);
                        effectContext.SetDebugContext(debugContext);
                        foreach (CardEffectBase effect in triggeredEffect.effects)
                        {
                            await effect.ApplyEffect(effectContext, cancellationToken, previewContext);
                        }

                        cardEffectDebugger?.ReleaseDebugContext(effectContext.DebugContext);
                        CardEffectContext.ReleaseContext(effectContext);

                        // We reset recenter card after applying the card effect
                        battleManager.CardsManagerBase.RequestStopRecenterCard(this);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Plays the card for real. Cancellation comes from destroyCancellationToken, so destroying
        /// this object stops the sequence. A cancellation is swallowed without logging, and any
        /// other exception is logged and rethrown.
        /// </summary>
        public async UniTask ApplyEffects(
            CardLogic cardLogic,
            ICharacter cardUser,
            TargetList targets,
            BattleManagerBase battleManager)
        {
            try
            {
                var effectContext = CardEffectContext.CreateHeroContext(
                    cardLogic.CardInstance,
                    battleManager,
                    cardLogic, cardUser, targets,
                    CardDescriptor.CardUser, false);
                var cardEffectDebugContext = cardEffectDebugger?.CreateRootDebugContext();
                cardEffectDebugContext?.SetCardUser(cardUser);
                cardEffectDebugContext?.SetCardDescriptor(CardDescriptor);
                effectContext.SetDebugContext(cardEffectDebugContext);

                // Both sets come from a collection pool and are returned when the using blocks
                // end. Weapons are therefore collected fresh for each play.
                using (Pool::CollectionPool<HashSet<IWeapon>, IWeapon>.Get(out var attackWeapons))
                using (Pool::CollectionPool<HashSet<IWeapon>, IWeapon>.Get(out var defendWeapons))
                {
                    CollectWeaponsUsedByCard(attackWeapons, defendWeapons, effectContext);
                    // The order matters. Before-use triggers fire for every collected weapon
                    // before any play effect runs, and after-use triggers fire only after all play
                    // effects have finished.
                    await ApplyOnBeforeWeaponUsedEffects(effectContext, attackWeapons, defendWeapons,
                        destroyCancellationToken);
                    foreach (CardEffectBase effect in CardDescriptor.PlayEffects)
                    {
                        await effect.ApplyEffect(effectContext, destroyCancellationToken);
                    }

                    await ApplyOnAfterWeaponUsedEffects(effectContext, attackWeapons, defendWeapons,
                        destroyCancellationToken);
                    // The contexts are released only on normal completion. If the sequence is
                    // cancelled or throws, these calls are skipped.
                    cardEffectDebugger?.ReleaseRootDebugContext(cardEffectDebugContext);
                    CardEffectContext.ReleaseContext(effectContext);
                }
            }
            catch (OperationCanceledException)
            {
                // No need to log
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Fills the card text's arguments. Target arguments go into args first, then four
        /// persistent variables are added to the localized string. Play effects, triggered-effect
        /// groups and metadata providers then run immediately against a PreviewContext that carries
        /// both args and localizedString, so each of them can add its own values.
        /// </summary>
        public void PrepareSmartStringArgs(UnityEngine.Localization.LocalizedString localizedString,
            Dictionary<string, string> args, ICharacter cardUser,
            TargetList targets, BattleManagerBase battleManager)
        {
            var context = CardEffectContext.CreateHeroContext(this, battleManager, cardUser, targets,
                CardDescriptor.CardUser, true);
            var cardTargetContext = CardTargetContext.CreateFromCardEffectContext(context);
            CardDescriptor.CardTarget.PrepareSmartStringArgs(args, cardTargetContext);
            CardTargetContext.ReleaseContext(cardTargetContext);
            // True only when the context has a user and that user passes both the instance
            // restrictions and the descriptor's user check.
            localizedString.Add("hasCardUser",
                new UnityEngine.Localization.SmartFormat.PersistentVariables.BoolVariable()
                    { Value = context.CardUser != null && CanUseCard(cardUser, battleManager) });
            localizedString.Add("hasBattleManager",
                new UnityEngine.Localization.SmartFormat.PersistentVariables.BoolVariable()
                    { Value = context.BattleManager != null });
            localizedString.Add("hasTargets",
                new UnityEngine.Localization.SmartFormat.PersistentVariables.BoolVariable()
                    { Value = context.HasTargets() });
            localizedString.Add("upgradeLevel",
                new UnityEngine.Localization.SmartFormat.PersistentVariables.IntVariable()
                    { Value = GetUpgradeLevel() });
            var effectPreviewContext = new PreviewContext(true, false, null, args, localizedString);

            foreach (var playEffect in CardDescriptor.PlayEffects)
            {
                playEffect.ApplyEffectImmediate(context, effectPreviewContext);
            }

            foreach (var triggeredEffect in CardDescriptor.TriggeredEffects)
            {
                // No real trigger event exists while building text, so each group gets empty
                // trigger data. Its effects run without checking IsConditionFullfill, so every
                // group contributes its arguments.
                var triggerData = triggeredEffect.CreateEmptyTriggerData();
                var prepareContext =
                    CardEffectContext.CreateCardTriggeredEffectContext(this, triggerData, null, battleManager, true, false);
                // Reuses the root context's debug context, so preview logging for triggered groups
                // goes to the same place as for play effects.
                prepareContext.SetDebugContext(context.DebugContext);
                foreach (var playEffect in triggeredEffect.effects)
                {
                    playEffect.ApplyEffectImmediate(prepareContext, effectPreviewContext);
                }

                CardEffectContext.ReleaseContext(prepareContext);
            }

            context.CleanForMetadataProvider();
            foreach (var metaDataProvider in CardDescriptor.MetaDataProviders)
            {
                metaDataProvider.PrepareSmartStringArgs(context, effectPreviewContext);
            }

            CardEffectContext.ReleaseContext(context);
        }

        /// <summary>
        /// Prefers the prompt of the requested targeting step and falls back to the target's
        /// general multi-target prompt. Returns null when neither exists.
        /// </summary>
        public UnityEngine.Localization.LocalizedString GenerateMultiTargetSelectionPrompt(ICharacter cardUser,
            BattleManagerBase battleManager, int targetingStepIndex = 0)
        {
            var args = new Dictionary<string, string>();
            var targetContext = CardTargetContext.CreateHeroContext(this, cardUser, cardDescriptor.CardUser,
                battleManager, allowedTargets);
            CardDescriptor.CardTarget.PrepareSmartStringArgs(args, targetContext);
            CardTargetContext.ReleaseContext(targetContext);

            UnityEngine.Localization.LocalizedString prompt;
            TargetingStep step = cardDescriptor.CardTarget.GetTargetingStep(targetingStepIndex);
            if (step.prompt != null && !step.prompt.IsEmpty)
            {
                prompt = step.prompt;
            }
            else
            {
                prompt = CardDescriptor.CardTarget.GetMultiTargetSelectionPrompt();
            }

            if (prompt != null)
            {
                // Builds a new LocalizedString pointing at the same table entry, so setting
                // Arguments does not change the prompt asset held by the step or target. The args
                // dictionary becomes the only format argument.
                var customArgLocalizedString = new UnityEngine.Localization.LocalizedString(prompt.TableReference,
                    prompt.TableEntryReference);
                customArgLocalizedString.Arguments = new List<object> { args };
                return customArgLocalizedString;
            }

            return null;
        }

        /// <summary>
        /// Runs each play effect immediately with a PreviewContext that holds the EffectPreview. It
        /// returns whatever navigation nodes the effects add to effectRange, and the list starts
        /// empty on every call.
        /// </summary>
        public EffectPreview PreviewEffectRange(CardLogic cardLogic, ICharacter cardUser,
            TargetList targets, BattleManagerBase battleManager)
        {
            using (markerPreviewEffectRange.Auto())
            {
                var effectPreview = new EffectPreview()
                {
                    effectRange = new List<EVROLIN.Navigation.NavigationNode>()
                };

                var context = CardEffectContext.CreateHeroContext(cardLogic.CardInstance, battleManager, cardLogic,
                    cardUser, targets, CardDescriptor.CardUser, true);
                var previewContext = new PreviewContext(false, true, effectPreview);

                foreach (var playEffect in CardDescriptor.PlayEffects)
                {
                    playEffect.ApplyEffectImmediate(context, previewContext);
                }

                CardEffectContext.ReleaseContext(context);

                return effectPreview;
            }
        }

        /// <summary>
        /// For each weapon, a pooled OnBeforeWeaponUsed trigger is initialized with the weapon, the
        /// card user and true for attack or false for defend. The battle manager applies matching
        /// triggered effects, and the trigger goes back to the pool. All attack weapons are
        /// processed before any defend weapon.
        /// </summary>
        private async UniTask ApplyOnBeforeWeaponUsedEffects(CardEffectContext effectContext,
            IEnumerable<IWeapon> attackWeapons, IEnumerable<IWeapon> defendWeapons, CancellationToken cancellationToken)
        {
            foreach (IWeapon weapon in attackWeapons)
            {
                // The trigger is released only after the awaited call returns. If that call throws
                // or is cancelled, this trigger is not returned to the pool.
                var triggerData = TriggerPool.Acquire<OnBeforeWeaponUsed>().Init(weapon, effectContext.CardUser, true);
                await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext,
                    cancellationToken: cancellationToken);
                TriggerPool.Release(triggerData);
            }

            foreach (IWeapon weapon in defendWeapons)
            {
                var triggerData =
                    TriggerPool.Acquire<OnBeforeWeaponUsed>().Init(weapon, effectContext.CardUser, false);
                await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext,
                    cancellationToken: cancellationToken);
                TriggerPool.Release(triggerData);
            }
        }

        /// <summary>
        /// Mirrors the before-use pass with OnAfterWeaponUsed triggers, again handling attack
        /// weapons first and then defend weapons.
        /// </summary>
        private async UniTask ApplyOnAfterWeaponUsedEffects(CardEffectContext effectContext,
            IEnumerable<IWeapon> attackWeapons,
            IEnumerable<IWeapon> defendWeapons, CancellationToken cancellationToken)
        {
            foreach (IWeapon weapon in attackWeapons)
            {
                var triggerData = TriggerPool.Acquire<OnAfterWeaponUsed>().Init(weapon, effectContext.CardUser, true);
                await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext,
                    cancellationToken: cancellationToken);
                TriggerPool.Release(triggerData);
            }

            foreach (IWeapon weapon in defendWeapons)
            {
                var triggerData = TriggerPool.Acquire<OnAfterWeaponUsed>().Init(weapon, effectContext.CardUser, false);
                await effectContext.BattleManager.ApplyTriggeredEffects(triggerData, effectContext,
                    cancellationToken: cancellationToken);
                TriggerPool.Release(triggerData);
            }
        }

        /// <summary>
        /// Gathers help entries in a fixed order. The descriptor's extra entries come first (nulls
        /// skipped), then keyword entries for the active flags, then the card-category entry, then
        /// entries from play effects and metadata providers. A keyword entry is added only when its
        /// global setting is non-null.
        /// </summary>
        public void CollectHelpData(HelpDataCollection helpDatas)
        {
            foreach (var helpData in CardDescriptor.AdditionalHelpData)
            {
                if (helpData != null)
                {
                    helpDatas.Add(helpData);
                }
            }

            // Reads the current attribute values, so a flag granted by a modifier during play also
            // shows its help entry.
            if (Exhaust && GlobalSettings.HelpSettings.exhaust != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.exhaust);
            }

            if (Ephemeral && GlobalSettings.HelpSettings.ephemeral != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.ephemeral);
            }

            if (Surplus && GlobalSettings.HelpSettings.surplus != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.surplus);
            }

            if (Fast && GlobalSettings.HelpSettings.fast != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.fast);
            }

            if (CardCategory == CardCategory.CommandCard && GlobalSettings.HelpSettings.commandCards != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.commandCards);
            }

            if (CardCategory == CardCategory.MantraCard && GlobalSettings.HelpSettings.mantraCards != null)
            {
                helpDatas.Add(GlobalSettings.HelpSettings.mantraCards);
            }

            foreach (var effect in CardDescriptor.PlayEffects)
            {
                effect.CollectHelpData(helpDatas);
            }

            foreach (var metaDataProvider in CardDescriptor.MetaDataProviders)
            {
                metaDataProvider.CollectHelpData(helpDatas);
            }
        }

        public HeroWeapon.CategoryFlags GetWeaponFilter()
        {
            return cardDescriptor.CardUser.GetWeaponFilter();
        }

        /// <summary>
        /// Membership is later tested against hero.OriginalCharacter. The added user only matches a
        /// hero whose OriginalCharacter is this same object.
        /// </summary>
        public void AddMandatoryUser(ICharacter user)
        {
            if (mandatoryUser == null)
            {
                mandatoryUser = new HashSet<EVROLIN.ICharacter>();
            }

            mandatoryUser.Add(user);
        }

        public void AddForbiddenUser(ICharacter user)
        {
            if (forbiddenUsers == null)
            {
                forbiddenUsers = new HashSet<EVROLIN.ICharacter>();
            }

            forbiddenUsers.Add(user);
        }

        /// <summary>
        /// True only when some restriction exists and at least one hero still passes it. For
        /// example, if every hero is forbidden, this returns false, as does a card with no
        /// restrictions.
        /// </summary>
        public bool HasUserRestriction()
        {
            return (mandatoryUser != null && mandatoryUser.Count > 0 || forbiddenUsers != null && forbiddenUsers.Count > 0) &&
                   GetValidUsers().Count > 0;
        }

        /// <summary>
        /// Uses only the instance's mandatory and forbidden sets. It checks neither the
        /// descriptor's user rules nor weapon requirements.
        /// </summary>
        public List<Character> GetValidUsers()
        {
            List<Character> validUsers = new List<Character>();
            foreach (var hero in GameManagers.GetManager<CharactersManager>().Heroes)
            {
                if (CanUseCard(hero))
                {
                    validUsers.Add(hero);
                }
            }

            return validUsers;
        }

        /// <summary>
        /// Duplicates are not filtered. The same character can appear more than once in the list
        /// passed to target contexts.
        /// </summary>
        public void AddAllowedTarget(ICharacter user)
        {
            if (allowedTargets == null)
            {
                allowedTargets = new List<ICharacter>();
            }

            allowedTargets.Add(user);
        }

        /// <summary>
        /// Hero cards whose descriptor has a weapon filter also require the hero to carry a
        /// matching weapon. Other categories, or cards with a None filter, skip this check. No
        /// battle state is consulted.
        /// </summary>
        public bool IsPotentiallyPlayableBy(ICharacter hero)
        {
            if (CardCategory == CardCategory.HeroCard &&
                cardDescriptor.CardUser.GetWeaponFilter() != HeroWeapon.CategoryFlags.None)
            {
                if (!hero.HasAnyWeaponOf(cardDescriptor.CardUser.GetWeaponFilter()))
                {
                    return false;
                }
            }

            return CanUseCard(hero);
        }

        /// <summary>
        /// The instance restrictions are checked first, and the descriptor's battle-aware user
        /// check runs only if they pass.
        /// </summary>
        public bool CanUseCard(ICharacter hero, BattleManagerBase battleManager)
        {
            if (!CanUseCard(hero))
            {
                return false;
            }

            return cardDescriptor.CardUser.CanUseCard(hero, battleManager);
        }

        /// <summary>
        /// Example: with mandatory = {A} and forbidden = {B}, hero A passes, hero B fails the
        /// mandatory check, and hero C fails it too. An empty mandatory set imposes nothing.
        /// </summary>
        bool CanUseCard(ICharacter hero)
        {
            if (mandatoryUser != null && mandatoryUser.Count > 0 && !mandatoryUser.Contains(hero.OriginalCharacter))
            {
                return false;
            }

            if (forbiddenUsers != null && forbiddenUsers.Contains(hero.OriginalCharacter))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the descriptor's target unless an override is passed. The target context is built
        /// with the allowed targets and released before returning.
        /// </summary>
        public TargetCandidates GetPotentialTarget(BattleManagerBase battleManager, Character cardUser,
            CardTargetBase cardTarget = null)
        {
            if (cardTarget == null)
            {
                cardTarget = CardDescriptor.CardTarget;
            }

            var cardTargetContext =
                CardTargetContext.CreateHeroContext(this, cardUser, cardDescriptor.CardUser, battleManager,
                    allowedTargets);

            var candidates = cardTarget.GetPotentialTargets(cardTargetContext);

            CardTargetContext.ReleaseContext(cardTargetContext);

            return candidates;
        }

        /// <summary>
        /// Always uses the descriptor's own target definition; unlike the other target queries, it
        /// takes no override.
        /// </summary>
        public bool HasPotentialTargets(BattleManagerBase battleManager, Character cardUser)
        {
            var cardTargetContext =
                CardTargetContext.CreateHeroContext(this, cardUser, cardDescriptor.CardUser, battleManager,
                    allowedTargets);

            bool result = CardDescriptor.CardTarget.HasEnoughPotentialTargets(cardTargetContext);

            CardTargetContext.ReleaseContext(cardTargetContext);

            return result;
        }

        /// <summary>
        /// Adds characters into the caller's list through the target definition. The context is
        /// created and released around that single call.
        /// </summary>
        public void GetAllPotentialTargetCharacters(BattleManagerBase battleManager,
            Character cardUser, List<ICharacter> potentialTargets, CardTargetBase cardTarget = null)
        {
            if (cardTarget == null)
            {
                cardTarget = CardDescriptor.CardTarget;
            }

            var cardTargetContext =
                CardTargetContext.CreateHeroContext(this, cardUser, cardDescriptor.CardUser, battleManager,
                    allowedTargets);
            cardTarget.GetAllPotentialTargetCharacters(cardTargetContext, potentialTargets);

            CardTargetContext.ReleaseContext(cardTargetContext);
        }

        /// <summary>
        /// Draws the card's debug view with IMGUI. The Upgrade button appears only below the
        /// maximum level and calls UpgradeCard with its defaults, so each click is a permanent +1
        /// that is also reported to analytics.
        /// </summary>
        public void DebugDrawCard()
        {
            EVROLIN.DebugGUI.Helpers.BeginIndent(18.0f);
            EVROLIN.DebugGUI.Helpers.LabelField("CardId", $"{CardInstanceId.Id}");
            EVROLIN.DebugGUI.Helpers.LabelField("DeckId", $"{DeckId.Id}");
            var currentType = Type;
            EVROLIN.DebugGUI.Helpers.LabelField("Card type", currentType);
            EVROLIN.DebugGUI.Helpers.LabelField("Card Descriptor", CardDescriptor.name);

            if (!HasReachMaxUpgradeLevel() && GUILayout.Button("Upgrade"))
            {
                UpgradeCard();
            }

            GUILayout.BeginVertical("box");
            GUILayout.Label("Card Attributes:");
            EVROLIN.DebugGUI.Helpers.BeginIndent(18.0f);
            // Indent and box calls are paired on every path, because the End calls run whether or
            // not the component is found.
            if (TryGetComponent<AttributesComponent>(out var attributes))
            {
                attributes.DrawDebugGUI();
            }

            EVROLIN.DebugGUI.Helpers.EndIndent();
            GUILayout.EndVertical();
            EVROLIN.DebugGUI.Helpers.EndIndent();
        }

        /// <summary>
        /// Only play effects are inspected. A card whose attacks come solely from triggered effects
        /// returns false.
        /// </summary>
        public bool IsAttackCard()
        {
            foreach (var cardEffect in CardDescriptor.PlayEffects)
            {
                if (cardEffect.IsAttackEffect())
                {
                    return true;
                }
            }

            return false;
        }
    }
}
