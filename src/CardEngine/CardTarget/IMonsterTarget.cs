/*
 * The targeting checks that a monster card's target offers: ruling out a candidate, testing a
 * chosen target, and a range check from a navigation cell with a weapon.
 */
using EVROLIN;
using EVROLIN.Navigation;

namespace CardEngine.CardTarget
{
    // A card target that monster cards may use.
    public interface IMonsterTarget
    {
        bool IsCandidateNeverValid(CardTargetContext targetContext, ICharacter candidate);
        bool CanPlayCardOnTarget(CardTargetContext targetContext, ICharacter target);
        bool QuickRangeCheck(NavigationNode navigationNode, ICharacter target, IWeapon weapon);
    }
}
