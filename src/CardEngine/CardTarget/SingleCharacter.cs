using System;
using System.Collections.Generic;
using Battle;
using CardEngine.CardEffect;
using ExpressionEngine;
using EVROLIN;
using EVROLIN.Navigation;
#if UNITY_EDITOR
using UnityEditor;
using Sirenix.OdinInspector;
#endif
using UnityEngine;
using UnityEngine.Localization;
using static CardEngine.CardEffect.CardTargetExpressionContext;
using ValueExpression = ExpressionEngine.ValueExpression<CardEngine.CardEffect.CardTargetExpressionContext, int>;

namespace CardEngine.CardTarget
{
    [Serializable]
    public class SingleCharacter : CharacterTargetWithRange, IMonsterTarget
    {
        [SerializeField] private bool allowMultiSelection = false;
#if UNITY_EDITOR
        [ShowIf("allowMultiSelection")]
#endif
        [SerializeField, Dino.LocalizationKeyGenerator.AutoKey("{rootName}_SelectionPrompt")] private LocalizedString multiSelectionPrompt;
#if UNITY_EDITOR
        [ExpressionScopeContexts(typeof(GlobalAttributContext), typeof(CardTargetExpressionContext)), PreferenceOrden(1), ShowIf("allowMultiSelection")]
#endif
        [SerializeField] private IntExpression<CardTargetExpressionContext> minNumberOfTargets = new(1);
#if UNITY_EDITOR
        [ExpressionScopeContexts(typeof(GlobalAttributContext), typeof(CardTargetExpressionContext)), PreferenceOrden(2), ShowIf("allowMultiSelection")]
#endif
        [SerializeField] private IntExpression<CardTargetExpressionContext> maxNumberOfTargets = new(1);

#if UNITY_EDITOR
        [SearchableTagTree.TagPath(typeof(DiveAutoTagSO)), ShowIf("allowMultiSelection")]
#endif
        [SerializeField] private string minNumberOfTargetsToken = null;
#if UNITY_EDITOR
        [SearchableTagTree.TagPath(typeof(DiveAutoTagSO)), ShowIf("allowMultiSelection")]
#endif
        [SerializeField] private string maxNumberOfTargetsToken = null;

        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            if (targetContext.CardUser == null)
                return null;
            
            List<NavigationNode> targetArea = new List<NavigationNode>();
            var targetList = GetAllTargetInRange(targetContext, targetArea);
            int minNumberOfTargets = 1;
            int maxNumberOfTargets = 1;
            if (allowMultiSelection)
            {
                minNumberOfTargets = this.minNumberOfTargets.Evaluate(()=>new (targetContext, null));
                maxNumberOfTargets = this.maxNumberOfTargets.Evaluate(()=>new (targetContext, null));
            }
            
            return new TargetCandidates(targetList, minNumberOfTargets, maxNumberOfTargets, targetArea.Count > 0 ? targetArea : null);
        }
        public override void PrepareSmartStringArgs(Dictionary<string, string> args, CardTargetContext context)
        {
            base.PrepareSmartStringArgs(args, context);
            if (allowMultiSelection)
            {
                if (minNumberOfTargetsToken != null && minNumberOfTargetsToken!=string.Empty)
                {
                    args[minNumberOfTargetsToken] = minNumberOfTargets.Evaluate(()=>
                        new (context, null)).ToString();
                }
                if (maxNumberOfTargetsToken != null && maxNumberOfTargetsToken!=string.Empty)
                {
                    args[maxNumberOfTargetsToken] = maxNumberOfTargets.Evaluate(()=>
                        new (context, null)).ToString();
                }
            }
        }

        public override TargetType GetTargetType()
        {
            return TargetType.TargetSelection;
        }
    }
}
