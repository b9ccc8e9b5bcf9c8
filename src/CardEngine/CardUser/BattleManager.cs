/*
 * Card user rule that accepts any character, so only the base user conditions can refuse it.
 */
using System;
using EVROLIN;

namespace CardEngine.CardUser
{
    [Serializable]
    public class BattleManager : CardUserBase, IHeroCardUser
    {
        public override bool OnCanUseCard(ICharacter character)
        {
            return true;
        }
    }
}
