/*
 * Card user rule accepting a character whose original character is a Monster.
 */
using System;
using EVROLIN;

namespace CardEngine.CardUser
{
    [Serializable]
    public class AnyMonster : CardUserBase, IMonsterCardUser
    {
        public override bool OnCanUseCard(ICharacter character)
        {
            return character.OriginalCharacter is Monster;
        }
    }
}
