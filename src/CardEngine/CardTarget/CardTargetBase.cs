using Helpers;
using EVROLIN;
using System;
using System.Collections.Generic;
using Battle;
using CardEngine.CardCondition;
using CardEngine.CardEffect;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Localization;
using static Helpers.Class;

namespace CardEngine.CardTarget
{
    /// <summary>
    /// Base of all target kinds. A single-step target describes itself; multi-step targets override
    /// TargetingStepCount and GetTargetingStep.
    /// </summary>
    [Serializable]
    public abstract class CardTargetBase
    {
        /// <remarks>Note that when there are multiple steps, each Step must have at least one target, otherwise effects nested in this step will not be leaved and recursion/stack overflow will happen.
        /// It was the same for PineNeedle boulderEffectId = 112063</remarks>
        public virtual bool HasEnoughPotentialTargets(CardTargetContext targetContext)
        {
            // Single step: the target is enough when no pick is required or the candidates reach
            // the minimum. A null candidate set fails.
            if (TargetingStepCount == 1)
            {
                var potentialTargets = GetPotentialTargets(targetContext);
                if (potentialTargets != null)
                {
                    if(potentialTargets.minNumberOfTargetToPick == 0)
                        return true;
                    return potentialTargets.Count >= potentialTargets.minNumberOfTargetToPick;
                }
            }
            else
            {
                // Multi step: each step must have enough targets on its own, and one failing step
                // fails the whole target.
                for(int i = 0 ; i < TargetingStepCount ; i++)
                {
                    var cardTargetStep = GetTargetingStep(i);
                    if (!cardTargetStep.cardTarget.HasEnoughPotentialTargets(targetContext))
                        return false;
                }
                return true;
            }
            return false;
        }

        public abstract TargetCandidates GetPotentialTargets(CardTargetContext targetContext);
        public abstract void GetAllPotentialTargetCharacters(CardTargetContext targetContext,List<ICharacter> characters);
        /// <remarks>This value is part of the CardTargetCategory. Do not change it's value in order to keep saves functional.</remarks>
        public virtual bool IsContactTarget() { return false;}
        /// <remarks>This value is part of the CardTargetCategory. Do not change it's value in order to keep saves functional.</remarks>
        public virtual bool IsAllBoardTarget() { return false;}
        public abstract TargetType GetTargetType();
        public virtual void PrepareSmartStringArgs(Dictionary<string, string> args, CardTargetContext context)
        {
        }
        public virtual LocalizedString GetMultiTargetSelectionPrompt()
        {
            return null;
        }

        public virtual int TargetingStepCount => 1;
        public virtual TargetingStep GetTargetingStep(int stepIndex)
        {
            // The default single step is the target itself, so only index 0 is valid.
            if (stepIndex != 0)
                throw new ArgumentOutOfRangeException(nameof(stepIndex));
            return new()
            {
                cardTarget = this
            };
        }
    }
}
