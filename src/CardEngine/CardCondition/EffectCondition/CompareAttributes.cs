/*
 * Checks a serialized attribute condition against one group of characters taken from the effect
 * context: the card user, the chosen targets, or the characters damaged by the effect. For the two
 * list groups, the anyTarget and allTargets flags choose between "at least one matches" and "every
 * one matches". If neither flag is set, the condition passes after logging an error. If both are
 * set, the first target checked decides the result.
 */
using CardEngine.CardEffect;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardCondition.EffectCondition
{
    [System.Serializable]
    public class CompareAttributes : BaseCondition, IEffectCondition
    {
        private enum ComparisonTarget
        {
            CardUser, Targets, DamagedCharacters
        }

        [SerializeField]
        private ComparisonTarget comparisonTarget;

        [SerializeField]
        private bool anyTarget;

        [SerializeField]
        private bool allTargets;

        [SerializeField]
        private SerializedCondition condition;

        public bool IsFullfill(CardEngine.CardEffect.CardEffectContext context)
        {
            // Each case returns on its own, so only an enum value without a case reaches the error
            // after the switch.
            switch (comparisonTarget)
            {
                case ComparisonTarget.CardUser:
                    {
                        // A missing card user counts as not fulfilled rather than throwing.
                        return context.CardUser != null && condition.IsTrue(context.CardUser.AttributesComponent);
                    }

                case ComparisonTarget.Targets:
                    if (anyTarget || allTargets)
                    {
                        if (context.HasTargets())
                        {
                            // Targets with no character are skipped after logging. With
                            // allTargets, a list made only of such targets still ends at the
                            // allTargets result and passes.
                            foreach (var target in context.targets.targets)
                            {
                                if(target.character == null)
                                {
                                    Debug.LogError("Compare Attributes works only with character");
                                    continue;
                                }
                                var fullfillCondition = condition.IsTrue(target.character.AttributesComponent);
                                if(fullfillCondition && anyTarget)
                                {
                                    return true;
                                }

                                if(!fullfillCondition && allTargets)
                                {
                                    return false;
                                }
                            }
                            // The loop ends only when no early exit fired. With anyTarget, that
                            // means no target matched, so the result is false. With allTargets, it
                            // means no target failed, so the result is true.
                            return allTargets;
                        }
                        // An empty target list fails under both flags, so allTargets never holds
                        // vacuously here.
                        return false;
                    }
                    else
                    {
                        Debug.LogError("Neither anyTarget nor allTargets are checked, this is probably a mistake");
                        // With no aggregation mode chosen, the condition passes rather than
                        // blocking the effect.
                        return true;
                    }

                case ComparisonTarget.DamagedCharacters:
                    if (anyTarget || allTargets)
                    {
                        // As with targets, an empty damaged list fails even when allTargets is
                        // set.
                        if (context.characterDamaged.Count > 0)
                        {
                            foreach (var damagedCharacter in context.characterDamaged)
                            {
                                var fullfillCondition = condition.IsTrue(damagedCharacter.AttributesComponent);
                                if (fullfillCondition && anyTarget)
                                {
                                    return true;
                                }

                                if (!fullfillCondition && allTargets)
                                {
                                    return false;
                                }
                            }
                            return allTargets;
                        }
                        return false;
                    }
                    else
                    {
                        Debug.LogError("Neither anyTarget nor allTargets are checked, this is probably a mistake");
                        return true;
                    }
            }

            Debug.LogError("Comparison target not supported");
            return false;
        }
    }
}
