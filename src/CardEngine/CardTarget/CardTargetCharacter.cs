using EVROLIN;
using System;
using System.Collections.Generic;
using Battle;
using CardEngine.CardCondition;
using CardEngine.CardEffect;
using EVROLIN.Navigation;
using UnityEngine;
using static Helpers.Class;

namespace CardEngine.CardTarget
{
    [Serializable]
    public abstract class CardTargetCharacter : CardTargetBase
    {
        public IEnumerable<Type> GetTargetConditionClasses()
        {
            return GetDerivedClass<ITargetCondition>();
        }
        public virtual bool IsCandidateNeverValid(CardTargetContext targetContext, ICharacter candidate) { return false; }
        public virtual bool IsCandidateValid(CardTargetContext targetContext, ICharacter candidate)
        {
            if (IsCandidateNeverValid(targetContext, candidate))
                return false;

            if (!IsCandidateAllowed(targetContext, candidate))
                return false;

            if (ignoreDeadTarget && candidate.LifeComponent != null && candidate.LifeComponent.IsDead())
                return false;
            if (!candidate.IsTargetable() && candidate != targetContext.CardUser)
                return false;
            
            foreach (var condition in targetConditions)
            {
                if (!condition.IsFullfillForTarget(targetContext, new Target(candidate)))
                    return false;
            }

            return true;
        }
        
        private static bool IsCandidateAllowed(CardTargetContext targetContext, ICharacter candidate)
        {
            if (targetContext.allowedTargets == null)
                return true;
            foreach (var target in targetContext.allowedTargets)
            {
                if (target.OriginalCharacter == candidate.OriginalCharacter)
                    return true;
            }
            return false;
        }

        public override void GetAllPotentialTargetCharacters(CardTargetContext targetContext, List<ICharacter> characters)
        {
            foreach (var character in targetContext.BattleManager.BattleCharacters)
            {
                if (character==null)
                    continue;
                if (IsCandidateValid(targetContext, character))
                {
                    characters.Add(character);
                }
            }
        }
        public virtual bool CanPlayCardOnTarget(CardTargetContext targetContext, ICharacter target)
        {
            return IsCandidateValid(targetContext, target);
        }
#if  UNITY_EDITOR
        [UnityEngine.Scripting.Preserve]
        private string InternalDescriptionExpression()
        {
            return "";
        }
#endif
        protected CardTargetCharacter()
        {
        }
        [SerializeField] protected bool ignoreDeadTarget = true;
        [SerializeReference] private List<ITargetCondition> targetConditions = new();
    }
}
