using System;
using System.Linq;
using ExpressionEngine;
using Helpers;
using EVROLIN;
#if UNITY_EDITOR
using Sirenix.OdinInspector;
#endif
using static CardEngine.CardEffect.CardTargetExpressionContext;
using ValueExpression = ExpressionEngine.ValueExpression<CardEngine.CardEffect.CardTargetExpressionContext, int>;
using CardEngine.CardEffect;
using UnityEngine;

namespace CardEngine.CardTarget
{
    [Serializable]
    public abstract class CardTargetCharacterWithFilter : CardTargetCharacter
    {
#if UNITY_EDITOR
        [EnumToggleButtons, ValidateInput("ValidateCharacterFilter")]
#endif
        [SerializeField] private CharacterFilter characterFilter;
#if UNITY_EDITOR
        [ToggleLeft]
#endif
        [SerializeField] private MatchingPolicy matchingPolicy = MatchingPolicy.Any;

        private bool ValidateCharacterFilter(CharacterFilter characterFilter, ref string errorMessage)
        {
            if ((characterFilter & CharacterFilter.All) == 0)
            {
                errorMessage = "Your filter must contain Hero or Monster";
                return false;
            }
            return true;
        }

        public override bool IsCandidateNeverValid(CardTargetContext targetContext, ICharacter candidate)
        {
            if (base.IsCandidateNeverValid(targetContext, candidate))
                return true;
            if (!candidate.MatchFilter(characterFilter, matchingPolicy))
            {
                return true;
            }
            return false;
        }

    }
}
