/*
 * Carries the state a card effect needs while it runs: card, user, targets, weapon, flags, extra
 * weapon damage and two black boards of named float values. One black board is shared and the
 * other is kept per target. Instances are pooled: every Create factory takes one from a static
 * pool and runs Initialize, which resets the per-use state, and ReleaseContext returns it for
 * later reuse. The factories differ in which of card, user, targets and weapon they fill and in
 * the extra expression variables they register. Effects write intermediate numbers into the black
 * boards and expressions read them back. A missing value throws BlackBoardValueNotFoundException,
 * which some effects catch when only building preview text.
 */
using System;
using System.Collections.Generic;
using CardEngine.CardEffect.Triggers;
using GameplayAttributes;
using Helpers;
using EVROLIN;
using UnityEngine;
using UnityEngine.UI;

namespace CardEngine.CardEffect
{
    /// <summary>
    /// This class should be view as a bag containing all the data needed for card effect.
    /// </summary>
    public class CardEffectContext : CardEffectContextBase
    {
        public CardLogic cardLogic;
        public TargetList targets;
        /// <summary>
        /// Mirrors the factory argument; the card-modifier effect skips its work when this is set.
        /// </summary>
        public bool immediate;
        public bool battlePlanEvaluation;
        /// <summary>
        /// Reset to 0 on each Initialize.
        /// </summary>
        public int extraWeaponDamage;
        /// <summary>
        /// Extra damage accumulated per character by AddExtraDamage; cleared on each Initialize.
        /// </summary>
        public Dictionary<ICharacter, int> targetExtraWeaponDamage = new Dictionary<ICharacter, int>();
        /// <summary>
        /// Cleared on each Initialize.
        /// </summary>
        public HashSet<ICharacter> characterDamaged = new HashSet<ICharacter>();
        /// <summary>
        /// Created lazily on first write and cleared, not dropped, on reuse, so a pooled instance
        /// keeps its dictionary.
        /// </summary>
        private Dictionary<string, float> blackBoard;
        /// <summary>
        /// Per-target values keyed by Target; like blackBoard, it stays null until the first write.
        /// </summary>
        private Dictionary<Target, Dictionary<string, float>> targetBlackBoard;

        /// <summary>
        /// Private, so instances come only from the factories, through the pool.
        /// </summary>
        private CardEffectContext()
        {
            
        }

        public static CardEffectContext CreateHeroContext(CardInstance cardInstance, Battle.BattleManagerBase battleManager, CardLogic cardLogic, ICharacter cardUser, TargetList targets, CardUser.CardUserBase cardUserInfo, bool immediate)
        {
            var result = RetrieveFromPool();
            // The weapon filter and the used weapon come from cardUserInfo, which is dereferenced
            // and so must be non-null.
            result.Initialize(cardInstance: cardInstance, battleManager: battleManager, cardLogic: cardLogic, cardUser: cardUser, targets: targets, weaponFilter: cardUserInfo.GetWeaponFilter(), weapon: cardUserInfo.GetWeaponUsed(cardUser), immediate: immediate, false);
            return result;
        }

        public static CardEffectContext CreateHeroContext(CardInstance cardInstance, Battle.BattleManagerBase battleManager, ICharacter cardUser, TargetList targets, CardUser.CardUserBase cardUserInfo, bool immediate)
        {
            var result = RetrieveFromPool();
            // Same as the overload above, but without card logic.
            result.Initialize(cardInstance: cardInstance, battleManager: battleManager, cardLogic: null, cardUser: cardUser, targets: targets, weaponFilter: cardUserInfo.GetWeaponFilter(), weapon: cardUserInfo.GetWeaponUsed(cardUser), immediate: immediate, false);
            return result;
        }

        public static CardEffectContext CreateCardTriggeredEffectContext(CardInstance cardInstance, CardEffectTriggerBase triggerData, CardLogic cardLogic, Battle.BattleManagerBase battleManager, bool immediate, bool battlePlanEvaluation)
        {
            var result = RetrieveFromPool();
            result.Initialize(cardInstance: cardInstance, battleManager: battleManager, cardLogic: cardLogic, cardUser: null, targets: null, weaponFilter: HeroWeapon.CategoryFlags.None, weapon: null, immediate: immediate, battlePlanEvaluation: battlePlanEvaluation);
            // Registers the trigger under its runtime type so expressions can read members
            // specific to that trigger class.
            result.AddAdditionalExpressionVariables("TriggerData", triggerData.GetType(), triggerData);
            return result;
        }

        public static CardEffectContext CreateCharacterTriggeredEffectContext(ICharacter cardUser, CardEffectTriggerBase triggerData, Battle.BattleManagerBase battleManager, bool immediate, bool battlePlanEvaluation)
        {
            var result = RetrieveFromPool();
            result.Initialize(cardInstance: null, battleManager: battleManager, cardLogic: null, cardUser: cardUser, targets: null, weaponFilter: HeroWeapon.CategoryFlags.None, weapon: null, immediate: immediate, battlePlanEvaluation: battlePlanEvaluation);
            result.AddAdditionalExpressionVariables("TriggerData", triggerData.GetType(), triggerData);
            // Self is the character here, while the weapon variant below binds Self to the weapon
            // and Owner to its wielder.
            result.AddAdditionalExpressionVariables("Self", cardUser);
            return result;
        }

        public static CardEffectContext CreateWeaponTriggeredEffectContext(IWeapon weapon, ICharacter owner, CardEffectTriggerBase triggerData, Battle.BattleManagerBase battleManager, bool immediate, bool battlePlanEvaluation)
        {
            var result = RetrieveFromPool();
            result.Initialize(cardInstance: null, battleManager: battleManager, cardLogic: null, cardUser: owner, targets: null, weaponFilter: HeroWeapon.CategoryFlags.None, weapon: weapon, immediate: immediate, battlePlanEvaluation: battlePlanEvaluation);
            result.AddAdditionalExpressionVariables("TriggerData", triggerData.GetType(), triggerData);
            result.AddAdditionalExpressionVariables("Self", weapon);
            result.AddAdditionalExpressionVariables("Owner", owner);
            return result;
        }

        public static CardEffectContext CreateActiveDiscardContext(Battle.BattleManagerBase battleManager, CardLogic cardLogic, TargetList targets, bool immediate)
        {
            var result = RetrieveFromPool();
            // cardLogic is dereferenced, so it must be non-null. The card instance is taken from
            // it, and there is no card user.
            result.Initialize(cardInstance: cardLogic.CardInstance, battleManager: battleManager, cardLogic:cardLogic, cardUser: null, targets: targets, weaponFilter: HeroWeapon.CategoryFlags.None, weapon: null, immediate: immediate, battlePlanEvaluation: false);
            return result;
        }

        public static CardEffectContext CreateActiveDiscardContext(Battle.BattleManagerBase battleManager, TargetList targets, bool immediate)
        {
            var result = RetrieveFromPool();
            result.Initialize(cardInstance: null, battleManager: battleManager, cardLogic: null, cardUser: null, targets: targets, weaponFilter: HeroWeapon.CategoryFlags.None, weapon: null, immediate: immediate, battlePlanEvaluation: false);
            return result;
        }

        public static CardEffectContext CreateWeaponContext(IWeapon weapon, ICharacter weaponUser, CardLogic cardLogic, bool immediate = false)
        {
            var result = RetrieveFromPool();
            // No battle manager is set, and a null cardLogic leaves the card instance null as
            // well.
            result.Initialize(cardInstance: cardLogic ? cardLogic.CardInstance : null, battleManager: null, cardLogic: cardLogic, cardUser: weaponUser, targets: null, weaponFilter: HeroWeapon.CategoryFlags.None, weapon: weapon, immediate: immediate, battlePlanEvaluation: false);
            return result;
        }

        public static CardEffectContext CreateMonsterContext(ICharacter cardUser, CardUser.CardUserBase cardUserInfo, Battle.BattleManagerBase battleManager, TargetList targets, bool immediate = false, bool battlePlanEvaluation = false)
        {
            var result = RetrieveFromPool();
            // A character matching the Monster filter uses its right-hand weapon; any other user
            // gets the weapon reported by cardUserInfo.
            var characterWeaponFilter = (cardUser.MatchFilter(CharacterFilter.Monster) ? cardUser.RightHandWeapon : cardUserInfo.GetWeaponUsed(cardUser));
            result.Initialize(cardInstance: null, battleManager: battleManager, cardLogic: null, cardUser: cardUser, targets:targets, weaponFilter: cardUserInfo.GetWeaponFilter(), weapon: characterWeaponFilter, immediate: immediate, battlePlanEvaluation: battlePlanEvaluation);
            return result;
        }

        /// <summary>
        /// Puts the context back for reuse. The caller must stop using it, since the next factory
        /// call may hand the same instance out with new data.
        /// </summary>
        public static void ReleaseContext(CardEffectContext context)
        {
            contextsPool.Add(context);
        }

        /// <summary>
        /// Shared by all factories; it grows with each release and shrinks with each retrieval.
        /// </summary>
        static readonly List<CardEffectContext> contextsPool = new List<CardEffectContext>();

        /// <summary>
        /// Reuses a pooled instance when one is available, otherwise constructs a new one; either
        /// way Initialize must run before use.
        /// </summary>
        static CardEffectContext RetrieveFromPool()
        {
            if (contextsPool.Count > 0)
            {
                return contextsPool.PopLast();
            }
            else
            {
                return new CardEffectContext();
            }
        }

        void Initialize(
            CardInstance cardInstance,
            Battle.BattleManagerBase battleManager,
            CardLogic cardLogic,
            ICharacter cardUser,
            TargetList targets,
            HeroWeapon.CategoryFlags weaponFilter,
            IWeapon weapon,
            bool immediate,
            bool battlePlanEvaluation)
        {
            // Resets the base fields first, then the fields of this class. Since instances are
            // reused, every per-use field must be set or cleared here or values carry over from
            // the previous use.
            base.Initialize(cardInstance, battleManager, cardUser, weaponFilter, weapon);
            this.targets = targets;
            this.cardLogic = cardLogic;
            this.immediate = immediate;
            this.battlePlanEvaluation = battlePlanEvaluation;
            this.extraWeaponDamage = 0;
            blackBoard?.Clear();
            targetBlackBoard?.Clear();
            characterDamaged.Clear();
            targetExtraWeaponDamage?.Clear();
        }

        /// <summary>
        /// Drops the targets and empties both black boards on top of the base cleanup; other fields
        /// are kept.
        /// </summary>
        public override void CleanForMetadataProvider()
        {
            base.CleanForMetadataProvider();
            this.targets = null;
            this.blackBoard?.Clear();
            this.targetBlackBoard?.Clear();
        }

        public CardEffectContext Clone()
        {
            // MemberwiseClone is shallow: the clone shares the black boards, the damage dictionary
            // and the damaged set with the original. It only receives its own TargetList, built
            // from the original's.
            var result = (CardEffectContext) MemberwiseClone();
            result.targets = new TargetList(this.targets);
            return result;
        }

        public CardEffectContext CloneWithSingleTarget(Target target)
        {
            // Shallow copy as in Clone, but the target list holds only the given target.
            var result = (CardEffectContext) MemberwiseClone();
            if (target != null)
            {
                result.targets = new TargetList(target);
                // True only when the given target was among the original targets; a target outside
                // the original list gives false.
                result.primaryTargetContext = (targets != null) && targets.HasTarget(target);
            }
            else
            {
                // A null target yields an empty list and marks the clone as not a primary-target
                // context.
                result.targets = new TargetList();
                result.primaryTargetContext = false;
            }
            return result;
        }

        /// <summary>
        /// Null when the context has no card instance.
        /// </summary>
        public GameplayAttributes.IReadOnlyAttributesComponent CardAttributes => CardInstance ? CardInstance.AttributesComponent : null;

        /// <summary>
        /// Accumulates rather than replaces: adding 2 then 3 for the same character stores 5. A
        /// null character is ignored.
        /// </summary>
        public void AddExtraDamage(ICharacter target, int damage)
        {
            if (target != null)
            {
                if (this.targetExtraWeaponDamage.ContainsKey(target))
                {
                    this.targetExtraWeaponDamage[target] += damage;
                }
                else
                {
                    this.targetExtraWeaponDamage.Add(target, damage);
                }
            }
        }

        public bool HasTargets()
        {
            // False for both a null and an empty target list.
            return targets != null && targets.Count > 0;
        }

        /// <summary>
        /// Overwrites an existing value of the same name; writing 4 then 7 under one name leaves 7.
        /// </summary>
        public void AddValueToBlackBoard(string valueName, float value)
        {
            this.blackBoard = this.blackBoard ?? new Dictionary<string, float>();
            if (this.blackBoard.ContainsKey(valueName))
            {
                this.blackBoard[valueName] = value;
            }
            else
            {
                this.blackBoard.Add(valueName, value);
            }
        }

        /// <summary>
        /// Re-syncs each character target's cell with the cell the character currently stands on;
        /// targets without a character keep their stored cell.
        /// </summary>
        public void UpdateTargetCells()
        {
            if (this.targets != null)
            {
                foreach (var target in this.targets.targets)
                {
                    if (target.character != null && target.character.NavigationAnchor.CurrentCell != target.cell)
                    {
                        target.cell = target.character.NavigationAnchor.CurrentCell;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the outer dictionary and the target's inner dictionary on demand, then sets or
        /// overwrites the named value for that target only.
        /// </summary>
        public void AddValueToTargetBlackBoard(Target target, string valueName, float value)
        {
            this.targetBlackBoard = this.targetBlackBoard ?? new Dictionary<Target, Dictionary<string, float>>();
            Dictionary<string, float> entry;
            if (this.targetBlackBoard.ContainsKey(target))
            {
                entry = this.targetBlackBoard[target];
            }
            else
            {
                entry = new Dictionary<string, float>();
                this.targetBlackBoard.Add(target, entry);
            }
            if (entry.ContainsKey(valueName))
            {
                entry[valueName] = value;
            }
            else
            {
                entry.Add(valueName, value);
            }
        }

        public class BlackBoardValueNotFoundException : Exception
        {
            public BlackBoardValueNotFoundException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Throws BlackBoardValueNotFoundException when the board was never written or lacks the
        /// name; the exception message lists the names present.
        /// </summary>
        public override float GetValueFromBlackBoard(string valueName)
        {
            if (this.blackBoard != null && this.blackBoard.TryGetValue(valueName, out var value))
            {
                return value;
            }
            ThrowBlackBoardException(this.blackBoard, valueName);
            // unreachable
            return 0.0f;
        }

        public override float GetValueFromTargetBlackBoard(Target target, string valueName)
        {
            // A known target that lacks the name reports that target's names; an unknown target
            // reports the targets known to the board.
            if (this.targetBlackBoard != null && this.targetBlackBoard.TryGetValue(target, out var entry))
            {
                if (entry != null && entry.TryGetValue(valueName, out var value))
                {
                    return value;
                }
                else
                {
                    ThrowBlackBoardException(entry, valueName);
                    // unreachable
                    return 0.0f;
                }
            }
            else
            {
                ThrowBlackBoardException(this.targetBlackBoard, target);
                // unreachable
                return 0.0f;
            }
        }

        /// <summary>
        /// Always throws, so its float return type never yields a value.
        /// </summary>
        private static float ThrowBlackBoardException<T, U, W>(Dictionary<T, U> blackBoard, W keyNotFound)
        {
            string keysString = null;
            // Builds the key list as "[a,b,c]" from each key's ToString; a null or empty
            // dictionary leaves keysString null.
            if (blackBoard != null && blackBoard.Count > 0)
            {
                keysString = "[";
                bool first = true;
                foreach (var key in blackBoard.Keys)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        keysString += ",";
                    }
                    keysString += key?.ToString();
                }

                keysString += "]";
            }
            var knownKeysString = "The black board is empty";
            if (keysString != null)
            {
                knownKeysString = $"Known values are {keysString}";
            }
            // E.g. a missing "damage" with keys bonus and heal gives "'damage' is not present in
            // the black board. Known values are [bonus,heal]".
            throw new BlackBoardValueNotFoundException($"'{keyNotFound}' is not present in the black board. {knownKeysString}");
        }
    }
}
