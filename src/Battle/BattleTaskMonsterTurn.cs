using System.Threading;
using CardEngine.CardEffect;
using CardEngine.CardEffect.Triggers;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using EVROLIN;
using UnityEngine;

namespace Battle
{
    /// <summary>
    /// Plays each monster's turn in the BattleBrain play order. Turns may overlap unless a move
    /// could change positions a later monster depends on. The task ends only when every monster is
    /// idle.
    /// </summary>
    public class BattleTaskMonsterTurn : BattleTask
    {
        private Monster currentEnemyToUpdate;
        /// <summary>
        /// Set only while one monster's turn is being processed. It is null between monsters and
        /// outside the loop.
        /// </summary>
        public Monster CurrentEnemy => currentEnemyToUpdate;


        public BattleTaskMonsterTurn(TurnPhase turnPhase, BattleManager battleManager) : base(turnPhase, battleManager)
        {
        }

        private void ResetCurrentEnemy()
        {
            currentEnemyToUpdate = null;
        }

        /// <summary>
        /// Check if the monster can do a side effect like moving, that introduce positional dependency to the monster after it
        /// </summary>
        bool HasSideEffect(Monster monster)
        {
            return monster.NextAction != null;
        }

        /// <summary>
        /// Lets the next monster start while the current one is still animating, but not while a
        /// pending move could shift positions.
        /// </summary>
        bool CanProcessToNextMonster(Monster currentMonster, Monster nextMonster)
        {
            bool CanProcessToNextMonsterInternal(Monster current, Monster next)
            {
                // Check current monster state
                switch (current.PlayTurnState)
                {
                    case Monster.MonsterTurnState.Idle:
                    // Idle monsters, or monsters only waiting on their action animation, no longer
                    // affect positions, so the next one may start.
                    case Monster.MonsterTurnState.WaitingForActionAnimation:
                        return true;
                    case Monster.MonsterTurnState.PlayingActionEffect:
                        return false;
                    // A moving monster blocks the next one only if it, or the next monster, still
                    // has a NextAction.
                    case Monster.MonsterTurnState.Moving:
                        // Check of side effects of that activation are still moving
                        if (HasSideEffect(current))
                            return false;
                        // Check if next monster will have side effect
                        if (next != null && HasSideEffect(next))
                            return false;
                        return true;
                }

                // Any other turn state blocks.
                return false;
            }

            // Check if we can continue the playOrder
            if (CanProcessToNextMonsterInternal(currentMonster, nextMonster))
            {
                // Check if next monster has side effect after his activation
                if (nextMonster != null && HasSideEffect(nextMonster))
                    // Check if all previous ennemy in the playOrder is done
                    foreach (var monster in BattleManager.BattleBrain.playOrder)
                    {
                        // Walks the play order from its start up to and including the current
                        // monster. Any of them still moving or playing an effect holds back a next
                        // monster that has a NextAction.
                        if (monster.PlayTurnState != Monster.MonsterTurnState.Idle &&
                            monster.PlayTurnState != Monster.MonsterTurnState.WaitingForActionAnimation)
                        {
                            return false;
                        }
                        // The break comes after the state check, so the current monster is checked
                        // as well.
                        if (monster == currentMonster)
                            break;
                    }

                return true;
            }
            return false;
        }

        private bool AreAllMonstersIdle()
        {
            foreach (var character in BattleManager.BattleMonsters)
            {
                if (character is Monster monster && monster.PlayTurnState != Monster.MonsterTurnState.Idle)
                {
                    return false;
                }
            }
            return true;
        }

        protected override async UniTask Task(CancellationToken cancellationToken)
        {
            // The play order is read only after the brain has finished computing it.
            await UniTask.WaitWhile(() => BattleManager.BattleBrain.IsComputing(), PlayerLoopTiming.Update, cancellationToken);

            ResetCurrentEnemy();
            // BattleBrain defined the order of monsters on which they will play their turn
            for (int i = 0; i < BattleManager.BattleBrain.playOrder.Count; i++)
            {
                // Cache data
                currentEnemyToUpdate = BattleManager.BattleBrain.playOrder[i];
                Monster nextEnemyToUpdate = null;
                // The last monster has no successor, and null makes the Moving case skip the
                // next-monster check.
                if (i < BattleManager.BattleBrain.playOrder.Count - 1)
                    nextEnemyToUpdate = BattleManager.BattleBrain.playOrder[i + 1];

                // Start the monster turn
                currentEnemyToUpdate.PlayTurn();

                // Safety delay 
                await UniTask.WaitForSeconds(0.5f, false, PlayerLoopTiming.Update, cancellationToken);

                // Check if monster is moving
                if (currentEnemyToUpdate.PlayTurnState == Monster.MonsterTurnState.Moving)
                {
                    // Wait end of movement
                    var movementTrajectory = currentEnemyToUpdate.GetComponent<LocomotionComponent>().GetMovementTrajectory();
                    // Pooled trigger data is handed back only after the triggered effects have
                    // been awaited.
                    var triggerData = TriggerPool.Acquire<OnMonsterMove>().Init(currentEnemyToUpdate, movementTrajectory);
                    await BattleManager.ApplyTriggeredEffects(triggerData, false, false, null, cancellationToken);
                    TriggerPool.Release(triggerData);
                }

                // currentEnemyToUpdate is still set here, so the lambda polls the monster that
                // just played.
                await UniTask.WaitUntil(() => CanProcessToNextMonster(currentEnemyToUpdate, nextEnemyToUpdate), PlayerLoopTiming.Update, cancellationToken);

                ResetCurrentEnemy();
            }
            // Turns can overlap, so the phase ends only once every Monster in BattleMonsters is
            // Idle. Entries that are not Monster are ignored.
            await UniTask.WaitUntil(AreAllMonstersIdle, PlayerLoopTiming.Update, cancellationToken);
        }
    }
}
