/*
 * A battle task that finishes only when every condition picked by a flags value is clear: the
 * battle brain is not computing, the cards manager is not busy, and no hero or monster locomotion
 * component reports movement. The predicate is polled each Update frame until it returns false or
 * the token is cancelled.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using EVROLIN;

namespace Battle
{
    public class BattleTaskWaitWhile : BattleTask
    {
        /// <summary>
        /// Bit flags so conditions can be combined: CharactersMovement sets bits 0 and 1, so it
        /// equals 3, and All sets all four bits, so it equals 15.
        /// </summary>
        [Flags]
        public enum WaitWhile
        {
            HeroesMove = 1 << 0,
            MonstersMove = 1 << 1,
            CardsManagerBusy = 1 << 2,
            BattleBrainComputing = 1 << 3,
            CharactersMovement = HeroesMove | MonstersMove,
            All = CharactersMovement | CardsManagerBusy | BattleBrainComputing,
        }

        private WaitWhile waitWhileConditions;

        /// <summary>
        /// Defaults to waiting on every condition. A caller can pass a narrower mask, such as
        /// MonstersMove, to wait only for monster movement.
        /// </summary>
        public BattleTaskWaitWhile(TurnPhase turnPhase, BattleManager battleManager, WaitWhile waitWhile = WaitWhile.All) : base(turnPhase, battleManager)
        {
            waitWhileConditions = waitWhile;
        }

        protected override async UniTask Task(CancellationToken cancellationToken)
        {
            await UniTask.WaitWhile(ShouldWaitFunc, PlayerLoopTiming.Update, cancellationToken);
        }

        private bool HasHeroMoving()
        {
            foreach (var hero in BattleManager.CharactersManager.Heroes)
            {
                // A hero without a locomotion component counts as not moving. The monster loop
                // below applies the same rule.
                if (hero.TryGetComponent<LocomotionComponent>(out var behaviour) && behaviour.IsMoving())
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasMonsterMoving()
        {
            foreach (var monster in BattleManager.CharactersManager.Monsters)
            {
                if (monster.TryGetComponent<LocomotionComponent>(out var behaviour) && behaviour.IsMoving())
                {
                    return true;
                }
            }

            return false;
        }

        private bool ShouldWaitFunc()
        {
            // Each query runs only if its flag is set, because && stops at a false left side. The
            // method returns true at the first selected condition that holds, so later queries are
            // skipped.
            if (waitWhileConditions.HasFlag(WaitWhile.BattleBrainComputing) && BattleManager.BattleBrain.IsComputing())
                return true;

            if (waitWhileConditions.HasFlag(WaitWhile.CardsManagerBusy) && BattleManager.CardsManager.IsBusy())
                return true;

            if (waitWhileConditions.HasFlag(WaitWhile.HeroesMove) && HasHeroMoving())
                return true;

            if (waitWhileConditions.HasFlag(WaitWhile.MonstersMove) && HasMonsterMoving())
                return true;
            
            return false;
        }
    }
}
