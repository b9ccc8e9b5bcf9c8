/*
 * Chains an ordered list of targeting steps into one card target whose type is MultiStep. Callers
 * walk the steps through TargetingStepCount and GetTargetingStep. Text preparation runs the base
 * arguments first and then every step's target into the same dictionary.
 */
using CardEngine.CardEffect;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CardEngine.CardTarget
{
    //====================================================================================================================
    [Serializable]
    public class MultiStep : CardTargetBase
    {
        [SerializeField]
        private List<TargetingStep> cardTargetSteps = new List<TargetingStep>();
        //------------------------------------------------------------------------------------------------------------
        public override TargetType GetTargetType() => TargetType.MultiStep;
        //------------------------------------------------------------------------------------------------------------
        public override int TargetingStepCount { get { return cardTargetSteps.Count; } }
        
        public override void PrepareSmartStringArgs(Dictionary<string, string> args, CardTargetContext context)
        {
            base.PrepareSmartStringArgs(args, context);
            
            // Steps run in list order against one shared dictionary.
            foreach (TargetingStep targetingStep in cardTargetSteps)
            {
                targetingStep.cardTarget.PrepareSmartStringArgs(args, context);
            }
        }

        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            throw new NotImplementedException();
        }

        public override void GetAllPotentialTargetCharacters(CardTargetContext targetContext, List<EVROLIN.ICharacter> characters)
        {
            throw new NotImplementedException();
        }

        public override TargetingStep GetTargetingStep(int stepIndex)
        {
            // The index is not checked here, so any index outside 0 to TargetingStepCount minus 1
            // throws from the list.
            return cardTargetSteps[stepIndex];
        }

    }
}
