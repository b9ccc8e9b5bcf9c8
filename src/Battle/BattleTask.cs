/*
 * Base for one phase of a battle turn. StartPhase fires the start event and launches InternalTask,
 * which raises an OnBeginTurnPhase trigger through the BattleManager and then awaits the
 * subclass's Task. IsRunning reports whether that stored task is still pending, and EndPhase fires
 * the end event and resets the task.
 */
using CardEngine.CardEffect.Triggers;
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace Battle
{
    public abstract class BattleTask
    {
        public TurnPhase TurnPhase { get; }
        
        protected BattleManager BattleManager { get; }

        public UnityEvent onPhaseStartEvent = new UnityEvent();
        public UnityEvent onPhaseEndEvent = new UnityEvent();
        
        /// <summary>
        /// Starts completed so that the first StartPhase can launch a run.
        /// </summary>
        private UniTask task = UniTask.CompletedTask;

        protected BattleTask(TurnPhase turnPhase, BattleManager battleManager)
        {
            BattleManager = battleManager;
            TurnPhase = turnPhase;
        }

        public void StartPhase()
        {
            onPhaseStartEvent.Invoke();
            if (task.Status != UniTaskStatus.Pending)
            {
                // Bound to the BattleManager's destroy token, so destroying the manager cancels
                // the phase.
                task = InternalTask(BattleManager.destroyCancellationToken);
            }
            else
            {
                Debug.LogError("The Task is already running!");
            }
        }

        public void EndPhase()
        {
            // Even when the run is still pending, EndPhase fires its event and resets the task;
            // the error only reports the misuse.
            if (task.Status == UniTaskStatus.Pending)
            {
                Debug.LogError("You should end the task before calling RequestEndPhase!");
            }
            onPhaseEndEvent.Invoke();
            task = new UniTask();
        }

        public virtual bool IsRunning()
        {
            return task.Status == UniTaskStatus.Pending;
        }
        
        async UniTask InternalTask(CancellationToken cancellationToken)
        {
            try
            {
                // The trigger comes from a pool and is returned right after the broadcast, so
                // effects must not hold on to it beyond this await.
                OnBeginTurnPhase onBeginTurnPhase = TriggerPool.Acquire<OnBeginTurnPhase>().Init(TurnPhase);
                await BattleManager.ApplyTriggeredEffects(onBeginTurnPhase, false, false, null, cancellationToken);
                TriggerPool.Release<OnBeginTurnPhase>(onBeginTurnPhase);
                await Task(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and swallowed, so the phase simply ends. Any other
                // exception is logged and rethrown to the awaiter.
                Debug.Log($"BattleTask {TurnPhase} cancelled");
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                throw;
            }
        }

        protected abstract UniTask Task(CancellationToken cancellationToken);
    }
}
