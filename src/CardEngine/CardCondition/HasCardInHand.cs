/*
 * Passes when the hand holds at least numberOfCopies cards of the given descriptor, as counted by
 * the battle's cards manager. It fails without a battle manager.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class HasCardInHand : BaseCondition, IUserCondition, IEffectCondition
    {
        [SerializeField] private CardDescriptor card;
        /// <summary>
        /// Minimum count; at 0 the check passes whenever a battle manager exists.
        /// </summary>
        [SerializeField] private int numberOfCopies = 1;

        public bool IsFullfill(CardEffect.CardEffectContext effectContext)
        {
            return IsFullfillForCardUser(effectContext.CardUser, effectContext.BattleManager);
        }

        public bool IsFullfillForCardUser(ICharacter cardUser, Battle.BattleManagerBase battleManager)
        {
            if (battleManager)
            {
                return battleManager.CardsManagerBase.CountCardsInHand(card) >= numberOfCopies;
            }
            return false;
        }
    }
}
