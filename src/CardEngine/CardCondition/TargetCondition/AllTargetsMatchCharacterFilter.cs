/*
 * Passes only when every chosen target is a character that matches the configured filter. Targets
 * without a character make the check fail.
 */
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardCondition.TargetCondition
{
    [System.Serializable]
    public class AllTargetsMatchCharacterFilter : BaseCondition, IEffectCondition
    {
        [SerializeField]
        private CharacterFilter characterFilter;

        public bool IsFullfill(CardEngine.CardEffect.CardEffectContext effectContext)
        {
            // A null target container passes, and so does an empty target list, because the loop
            // never finds a failing target.
            if (effectContext.targets != null)
            {
                foreach (var target in effectContext.targets.targets)
                {
                    if (target.character == null || !target.character.MatchFilter(characterFilter, MatchingPolicy.Any))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
