/*
 * Card user rule refusing every character, so CanUseCard always returns false.
 */
using System;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardUser
{
    [Serializable]
    public class NotPlayable : CardUserBase, IHeroCardUser
    {
        public override bool OnCanUseCard(ICharacter character)
        {
            return false;
        }
    }
}
