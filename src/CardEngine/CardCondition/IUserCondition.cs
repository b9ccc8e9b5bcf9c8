/*
 * A test of whether a character may use a card in the current battle.
 */
using EVROLIN;

namespace CardEngine.CardCondition
{
    public interface IUserCondition
    {
        bool IsFullfillForCardUser(ICharacter cardUser, Battle.BattleManagerBase battleManager);
    }
}
