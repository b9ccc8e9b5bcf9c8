/*
 * Trigger data for the start of a turn phase. Init records the phase and returns itself; ResetCore
 * sets it back to BeginTurn.
 */
using EVROLIN;
using UnityEngine;
using Battle;

namespace CardEngine.CardEffect.Triggers
{
    public class OnBeginTurnPhase : CardEffectTriggerBase
    {
        public TurnPhase TurnPhase { get; private set; }

        public OnBeginTurnPhase Init(TurnPhase turnPhase)
        {
            TurnPhase = turnPhase;
            return this;
        }
        public override void ResetCore()
        {
            base.ResetCore();
            TurnPhase = TurnPhase.BeginTurn;
        }
    }
}
