/*
 * Card user rule accepting a character whose original character is a Hero.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardUser
{
    [Serializable]
    public class AnyHero : CardUserBase, IHeroCardUser, IMonsterCardUser
    {
        public override bool OnCanUseCard(ICharacter character)
        {
            return character.OriginalCharacter is Hero;
        }
    }
}
