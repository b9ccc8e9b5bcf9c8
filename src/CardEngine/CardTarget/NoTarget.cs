/*
 * Card target for cards that pick nothing: it offers no candidate set, reports the NoTarget type
 * and adds no characters.
 */
using EVROLIN;
using System;
using System.Collections.Generic;

namespace CardEngine.CardTarget
{
    //====================================================================================================================
    [Serializable]
    public class NoTarget : CardTargetBase
    {
        //------------------------------------------------------------------------------------------------------------
        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext) => null;
        /// <summary>
        /// Leaves the caller's list exactly as passed in.
        /// </summary>
        public override void GetAllPotentialTargetCharacters(CardTargetContext targetContext, List<EVROLIN.ICharacter> characters) { }
        public override TargetType GetTargetType() => TargetType.NoTarget;
    }
}
