/*
 * Defines the shared character contract used by battle code: status queries as extension methods,
 * and an interface whose default methods pick weapons, compute weapon stats, find free neighbour
 * cells and run trigger-driven card effects. The queries combine the life component with blocking
 * attributes. The weapon helpers give the right hand priority for attack and the left hand for
 * defence. ApplyTriggeredEffects walks the character's own triggered effect groups first and then
 * each hand's weapon, awaiting every effect in sequence.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Battle;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using GameplayAttributes;
using EVROLIN.Navigation;
using UnityEngine;

namespace EVROLIN
{
    /// <summary>
    /// Extension methods let callers ask action and targeting questions of any ICharacter without
    /// the interface implementing them.
    /// </summary>
    public static class CharacterExtension
    {
        public static bool CanPlayCards(this ICharacter character)
        {
            // Both conditions must hold: a dead character cannot act, and a living one is still
            // stopped while its blockAction attribute is true.
            return !character.LifeComponent.IsDead() &&
                   !character.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.blockAction);
        }

        public static bool CanMove(this ICharacter character)
        {
            // Same rule as CanPlayCards but gated by blockMovement, so a character can be allowed
            // to play cards while unable to move.
            return !character.LifeComponent.IsDead() &&
                   !character.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.blockMovement);
        }

        public static bool IsTargetable(this ICharacter character)
        {
            // notTargetable wins regardless of where the character stands.
            if (character.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.notTargetable))
            {
                return false;
            }

            // Stealth alone does not hide the character; it only does so while its current cell
            // carries the Hideout flag. Life is not checked here, so a dead character can still
            // count as targetable.
            if (character.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.stealthy)
                && character.NavigationAnchor.CurrentCell.HasFlag(CellFlags.Hideout))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Members such as transform, name, gameObject and the GetComponent family have the same
    /// signatures as Unity's component members, so a MonoBehaviour implementing this interface can
    /// satisfy them with its inherited members.
    /// </summary>
    public interface ICharacter : IAttributesProvider, IAdditionalVariableInfo
    {
        bool TryGetComponent<T>(out T component);
        T GetComponent<T>();
        T[] GetComponentsInChildren<T>();
        T GetComponentInChildren<T>();
        bool MatchFilter(CharacterFilter filter, MatchingPolicy matchingPolicy = MatchingPolicy.Any);
        
        Character OriginalCharacter { get; }
        NavigationAnchorComponentBase NavigationAnchor { get; }
        NavigationContext NavigationContext { get; }
        BaseLifeComponent LifeComponent { get; }
        LocomotionStyle LocomotionStyle { get; }
        
        /// <summary>
        /// Default properties built on MatchFilter and LifeComponent; implementers get them without
        /// writing any code.
        /// </summary>
        bool IsHero => MatchFilter(CharacterFilter.Hero);
        bool IsAlive => !LifeComponent.IsDead();
        List<CardEngine.MonsterCardDescriptor> GetActionList();

        /// <summary>
        /// Move to a immediate neighboor of the destination.
        /// </summary>
        /// <param name="destination">Could be a free cell (for example when position initialization or by an effect), a current NavigationAnchor cell or a NavigationAnchor's blocking cell.</param>
        /// <param name="targetRotation"></param>
        /// <param name="searchSpace"></param>
        /// <param name="forceRun">Decide if we want to move with PlacementMode.Run and a NavigationDistance.VisibleCells</param>
        /// <param name="path">Out Path if provided</param>
        /// <returns>Returns the wanted navigation distance to reach destination.</returns>
        int MoveTo(NavigationNode destination, Quaternion? targetRotation = default(Quaternion?), List<NavigationNode> searchSpace = null, bool forceRun = false,
            List<NavigationNode> path = null);

        #region Actually move to another NavigationAnchors

        /// <summary>
        /// Allow to move to another character. Probably "the" destination for ally characters is their blocking cell for example
        /// but for sleeping one for example it might be something else...
        /// </summary>
        /// <param name="destination">Could be a blocking cell </param>
        /// <param name="closestNode"></param>
        /// <param name="searchSpace"></param>
        /// <param name="forceRun">Decide if we want to move with PlacementMode.Run and a NavigationDistance.VisibleCells</param>
        /// <returns></returns>
        int MoveToNavigationAnchor(NavigationAnchorComponentBase destinationAnchor, out NavigationNode closestNode, List<NavigationNode> searchSpace = null, bool forceRun = false);
        #endregion
        
        void OnTargetedByCard(CardEngine.CardLogic card);
        void OnPositionChangedByCard();
        
        AnimationFsm.AnimationStateMachineControllerBase FsmController { get; }
        
        Transform transform { get; }
        string name { get; }
        GameObject gameObject { get; }
        bool HasAnyWeaponOf(HeroWeapon.CategoryFlags weapons);

        IWeapon LeftHandWeapon { get; }
        IWeapon RightHandWeapon { get; }

        #region Card Effects
        IEnumerable<CardEngine.CardEffect.CharacterTriggeredEffects> EnumerateTriggeredEffects();
        CardEngine.Debugging.CardEffectDebugger CardEffectDebugger { get; }
        #endregion

        #region AdditionalVariablesInfo Interface
        /// <summary>
        /// Empty default implementations of the IAdditionalVariableInfo members: targeting requests
        /// are ignored and no preview representation is exposed.
        /// </summary>
        public void SetTargeted(bool targeted)
        {
        }
        public PreviewCharacter MentalRepresentation => null;
        #endregion
        #region Weapon
        /// <summary>
        /// Damage values come from the attack-preferred weapon and fall back to 0 when no hand
        /// holds a weapon matching the category flags.
        /// </summary>
        public int GetWeaponDamage(HeroWeapon.CategoryFlags weapons)
        {
            var weapon = GetAttackWeapon(weapons);
            return weapon == null ? 0 : weapon.GetDamage();
        }

        public int GetWeaponMagicDamage(HeroWeapon.CategoryFlags weapons)
        {
            var weapon = GetAttackWeapon(weapons);
            return weapon == null ? 0 : weapon.GetMagicDamage();
        }

        /// <summary>
        /// Protection uses the defend-preferred weapon, so with matching weapons in both hands the
        /// left one protects while the right one deals damage.
        /// </summary>
        public int GetWeaponProtection(HeroWeapon.CategoryFlags weapons)
        {
            var weapon = GetDefendWeapon(weapons);
            return weapon == null ? 0 : weapon.GetProtection();
        }

        // Return weapons depending on who owns them
        public IWeapon GetAttackWeapon(HeroWeapon.CategoryFlags weapons)
        {
            // The right hand is checked first for attack; the left hand is used only when the
            // right is empty or does not match the filter.
            if (RightHandWeapon != null && RightHandWeapon.MatchFilter(weapons)) {
                return RightHandWeapon;
            }

            if (LeftHandWeapon != null && LeftHandWeapon.MatchFilter(weapons)) {
                return LeftHandWeapon;
            }

            return null;
        }
        
        public IWeapon GetDefendWeapon(HeroWeapon.CategoryFlags weapons)
        {
            // Mirror order of GetAttackWeapon: the left hand has priority for defence.
            if (LeftHandWeapon != null && LeftHandWeapon.MatchFilter(weapons)) {
                return LeftHandWeapon;
            }

            if (RightHandWeapon != null && RightHandWeapon.MatchFilter(weapons)) {
                return RightHandWeapon;
            }

            return null;
        }
        #endregion

        #region Moving
        /// <summary>
        /// Find the most appropriate neighboor to reach the destination.
        /// </summary>
        int MoveToCharacter(ICharacter destination, out NavigationNode closestNode, List<NavigationNode> searchSpace = null, bool forceRun = false)
        {
            // Delegates to MoveToNavigationAnchor with the target's anchor, so the returned
            // distance and closest node come entirely from that method.
            return MoveToNavigationAnchor(destination.NavigationAnchor, out closestNode, searchSpace, forceRun);
        }
        

        /// <summary>
        /// Check the neighboors of the Navigation Anchor's blocking cells to find one that can actually be reach and that 
        /// is the most appropriate regarding the target's location.
        /// </summary>
        NavigationNode FindClosestUnblockedNeighboor(NavigationNode cell)
        {
            // Starting from an invalid node and the maximum distance makes the first unblocked
            // neighbour win; if every neighbour is blocked by an anchor, NavigationNode.invalid is
            // returned.
            NavigationNode closest = NavigationNode.invalid;
            int minDistance = Int32.MaxValue;
            for (int i = 0; i < cell.GetNeighboorsCount(); i++)
            {
                var other = cell.GetNeighboor(i);
                if (false == other.IsBlockedByAnAnchor())
                {
                    // Distance is measured from this character's current cell, not from the target
                    // cell, so the chosen neighbour is the one nearest the mover. The strict
                    // less-than keeps the earliest neighbour on ties; for example, distances 3, 2,
                    // 2 select the second neighbour.
                    int distance =
                        Mathf.RoundToInt(NavigationAnchor.CurrentCell.ComputeManhatanDistanceFromOtherCell(other));
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        closest = other;
                    }
                }
            }

            return closest;
        }
        #endregion

        async UniTask ApplyTriggeredEffects(CardEngine.CardEffect.Triggers.CardEffectTriggerBase triggerData,
            Battle.BattleManagerBase battleManager, bool immediate, bool battlePlanEvaluation,
            CancellationToken cancellationToken, CardEngine.CardEffect.PreviewContext previewContext)
        {
            // Cancellation ends the whole sequence quietly, leaving the remaining effects and
            // weapons unapplied. Any other exception is logged and rethrown to the awaiting
            // caller.
            try {
                foreach (var characterTriggeredEffects in EnumerateTriggeredEffects())
                {
                    // Only effect groups whose condition holds for this trigger and this character
                    // run, and each one gets a fresh context built from the trigger data.
                    if (characterTriggeredEffects.IsConditionFullfill(triggerData, battlePlanEvaluation, this))
                    {

                        var effectContext = CardEngine.CardEffect.CardEffectContext.CreateCharacterTriggeredEffectContext(
                            this, triggerData, battleManager,
                            immediate, battlePlanEvaluation);
                        // The debug context is optional; the null-conditional calls let effects
                        // run unchanged when no debugger is attached.
                        CardEngine.Debugging.CardEffectDebugContext debugContext = CardEffectDebugger?.CreateDebugContext();
                        debugContext?.SetCardUser(effectContext.CardUser);
                        debugContext?.LogTriggerData(triggerData);
                        effectContext.SetDebugContext(debugContext);
                        // Effects are awaited one after another in list order, so a later effect
                        // sees the state left by the earlier ones.
                        foreach (var effect in characterTriggeredEffects.effects)
                        {
                            // Forcing execution of all effects.
                            await effect.ApplyEffect(effectContext, cancellationToken, previewContext);
                        }

                        // The debug context and effect context are released only after every
                        // effect in the group has finished, since the effects use them throughout.
                        CardEffectDebugger?.ReleaseDebugContext(effectContext.DebugContext);
                        CardEngine.CardEffect.CardEffectContext.ReleaseContext(effectContext);
                    }
                }

                // Weapons run after the character's own effects, left hand before right, and each
                // receives the same trigger data and flags.
                if (LeftHandWeapon != null)
                {
                    await LeftHandWeapon.ApplyTriggeredEffects(triggerData, battleManager, immediate, battlePlanEvaluation,
                        previewContext, cancellationToken);
                }

                if (RightHandWeapon != null)
                {
                    await RightHandWeapon.ApplyTriggeredEffects(triggerData, battleManager, immediate, battlePlanEvaluation,
                        previewContext, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore
            }
            catch (Exception exc)
            {
                Debug.LogException(exc);
                throw;
            }
            
        }
    }
}
