/*
 * Tests a serialized attribute condition against the battle manager's attributes rather than a
 * character's. The user argument is ignored, and the condition fails when there is no battle
 * manager.
 */
using System;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardCondition
{
    [Serializable]
    public class CompareBattleAttributes : BaseCondition, IUserCondition, IEffectCondition
    {
        [SerializeField] private SerializedCondition condition;

        public bool IsFullfill(CardEffect.CardEffectContext effectContext)
        {
            return IsFullfillForCardUser(effectContext.CardUser, effectContext.BattleManager);
        }

        public bool IsFullfillForCardUser(ICharacter cardUser, Battle.BattleManagerBase battleManager)
        {
            return battleManager != null && condition.IsTrue(battleManager.AttributesComponent);
        }
    }
}
