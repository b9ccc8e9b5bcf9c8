/*
 * Phase that draws the turn's cards. DrawTask is public and static, so the same draw can also be
 * run outside this phase.
 */
using System;
using System.Threading;
using Battle;
using CardEngine;
using Cysharp.Threading.Tasks;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

namespace Battle
{
    public class BattleTaskDraw : BattleTask
    {
        public BattleTaskDraw(TurnPhase turnPhase, BattleManager battleManager) : base(turnPhase, battleManager)
        {
        }

        protected override async UniTask Task(CancellationToken cancellationToken)
        {
            await DrawTask(BattleManager, cancellationToken);
        }

        public static async UniTask DrawTask(BattleManager battleManager, CancellationToken cancellationToken)
        {
            // The base draw size comes from the real BattleManager's turnDraw attribute.
            int drawAmount = battleManager.GetComponent<AttributesComponent>()
                .GetCurrentValue(GlobalSettings.GameplayAttributes.turnDraw);

            // Realizar la acción de robar cartas
            int surplusCardCount = 0;
            foreach (CardInstance cardInHand in battleManager.CardsManager.EnumerateCardInHands())
            {
                // Counts each card in hand that is not surplus, or that is surplus with
                // turnsInHand of at most 1. Example: turnDraw 5 with two such cards draws 3; with
                // six such cards, Mathf.Max clamps the draw to 0.
                if (!cardInHand.Surplus || cardInHand.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.turnsInHand) <= 1)
                {
                    surplusCardCount++;
                }
            }
            
            int amountToDraw = Mathf.Max(0, drawAmount - surplusCardCount);

            await battleManager.CardsManager.DrawCards(amountToDraw, cancellationToken: cancellationToken);
            
            // Espera hasta que todas las cartas estén posicionadas.
            await UniTask.WaitWhile(() => battleManager.CardsManager.IsTweening(), cancellationToken: cancellationToken);
        }
    }
}
