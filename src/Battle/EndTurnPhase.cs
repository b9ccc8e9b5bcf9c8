/*
 * At the end of a turn, waits for ephemeral cards to be discarded from hand, then adds one turn to
 * the turns-in-hand counter of each card still in hand.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Battle
{
    public class EndTurnPhase : BattleTask
    {
        public EndTurnPhase(TurnPhase turnPhase, BattleManager battleManager) : base(turnPhase, battleManager)
        {
        }

        protected override async UniTask Task(CancellationToken cancellationToken)
        {
            await BattleManager.CardsManagerBase.DiscardEphemeralCardsInHand(cancellationToken);
            // The loop runs only after the discard has finished.
            foreach (var card in BattleManager.CardsManager.EnumerateCardInHands())
            {
                card.IncrementTurnsInHand();
            }
        }
    }
}
