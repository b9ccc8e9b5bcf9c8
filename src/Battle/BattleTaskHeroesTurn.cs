/*
 * Phase for the heroes' turn. Task snaps each hero that has a LocomotionComponent to its cell and
 * returns at once. IsRunning then stays true until RequestEndTurn is called.
 */
using System.Threading;
using Battle;
using Cysharp.Threading.Tasks;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Assertions;

namespace Battle
{
    // Tarea que gestiona el turno de los héroes
    public class BattleTaskHeroesTurn : BattleTask
    {
        private bool endTurnRequested = false;
        public BattleTaskHeroesTurn(TurnPhase turnPhase, BattleManager battleManager) : base(turnPhase, battleManager)
        {
        }

        protected override UniTask Task(CancellationToken cancellationToken)
        {
            foreach (ICharacter battleHero in BattleManager.BattleHeroes)
            {
                if (battleHero.TryGetComponent(out LocomotionComponent locomotionComponent))
                {
                    // Al inicio del turno, el héroe teletransporta su pieza a la celda reservada
                    locomotionComponent.SnapToCell(default);
                }
            }
            
            // Cleared at the start of each turn, after the begin-phase triggers have run, so a
            // request from an earlier turn does not end this one.
            endTurnRequested = false;
            return UniTask.CompletedTask;
        }

        public void RequestEndTurn()
        {
            endTurnRequested = true;
        }

        public override bool IsRunning()
        {
            // The base task completes immediately, so in practice this result is just
            // !endTurnRequested.
            return base.IsRunning() || !endTurnRequested;
        }
    }
}
