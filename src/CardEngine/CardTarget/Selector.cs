/*
 * Chooses between two nested card targets at runtime. When every condition holds for the context,
 * all requests go to cardTargetIfConditionTrue; otherwise they go to cardTargetElse. The
 * conditions are re-evaluated on each call, so text preparation, candidate search and character
 * collection each decide the branch independently. The reported TargetType always comes from the
 * true branch, which is why ValidateCardTarget requires both branches to share one type.
 */
using CardEngine.CardCondition;
using EVROLIN;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CardEngine.CardTarget
{
    //====================================================================================================================
    [Serializable]
    public class Selector : CardTargetBase
    {
        //------------------------------------------------------------------------------------------------------------
        private static IEnumerable<Type> GetCardTargetClasses() => Helpers.Class.GetDerivedClass<CardTargetBase>();

        private static IEnumerable<Type> GetTargetConditionClasses() => Helpers.Class.GetDerivedClass<ITargetCondition>();
        //------------------------------------------------------------------------------------------------------------
        private bool ValidateCardTarget(CardTargetBase value, ref string errorMessage)
        {
            // Validation passes while either branch is unset; only two assigned branches are
            // compared.
            if (cardTargetIfConditionTrue == null || cardTargetElse == null)
            {
                return true;
            }

            if (cardTargetIfConditionTrue != null && cardTargetIfConditionTrue.GetTargetType() == cardTargetElse.GetTargetType())
            {
                return true;
            }

            errorMessage = $"Both CardTarget must have the same TargetType. {cardTargetIfConditionTrue.GetTargetType()} != {cardTargetElse.GetTargetType()}";
            return false;
        }
        //------------------------------------------------------------------------------------------------------------
        public override void PrepareSmartStringArgs(Dictionary<string, string> args, CardTargetContext context)
        {
            base.PrepareSmartStringArgs(args, context);

            // Uses the same branch choice as GetPotentialTargets would make for the current state,
            // so the description matches the targets offered at that moment.
            if (AreConditionsFullFill(context))
            {
                cardTargetIfConditionTrue.PrepareSmartStringArgs(args, context);
            }
            else
            {
                cardTargetElse.PrepareSmartStringArgs(args, context);
            }
        }

        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            if (AreConditionsFullFill(targetContext))
            {
                return cardTargetIfConditionTrue.GetPotentialTargets(targetContext);
            }
            else
            {
                return cardTargetElse.GetPotentialTargets(targetContext);
            }
        }

        public override void GetAllPotentialTargetCharacters(CardTargetContext targetContext, List<ICharacter> characters)
        {
            if (AreConditionsFullFill(targetContext))
            {
                cardTargetIfConditionTrue.GetAllPotentialTargetCharacters(targetContext, characters);
            }
            else
            {
                cardTargetElse.GetAllPotentialTargetCharacters(targetContext, characters);
            }
        }

        public override TargetType GetTargetType() => cardTargetIfConditionTrue.GetTargetType();
        //------------------------------------------------------------------------------------------------------------
        // Helpers
        public bool AreConditionsFullFill(CardTargetContext targetContext)
        {
            // A null or empty list counts as fulfilled, so the true branch is chosen.
            if (conditions != null)
            {
                foreach (var condition in conditions)
                {
                    // Conditions are checked in list order, and the first failure ends the check,
                    // so later conditions are not evaluated. The second argument is always null
                    // here.
                    if (!condition.IsFullfillForTarget(targetContext, null))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Serialized by reference, so each entry and branch can hold any ITargetCondition or
        /// CardTargetBase subtype.
        /// </summary>
        [SerializeReference] private List<ITargetCondition> conditions = new List<ITargetCondition>();
        [SerializeReference] private CardTargetBase cardTargetIfConditionTrue;
        [SerializeReference] private CardTargetBase cardTargetElse;
    }
}
