using System;
using System.Collections.Generic;
using ExpressionEngine;
using Helpers;
using EVROLIN;
using EVROLIN.Navigation;
using static CardEngine.CardEffect.CardTargetExpressionContext;
using ValueExpression = ExpressionEngine.ValueExpression<CardEngine.CardEffect.CardTargetExpressionContext, int>;
using UnityEngine;
using UnityEngine.Localization;
using CardEngine.CardEffect;
using CardEngine.CardTarget;
#if UNITY_EDITOR
using Sirenix.OdinInspector;
#endif

namespace CardEngine.CardTarget
{
    [Serializable]
    public class Cell : CardTargetBase
    {
        [SerializeField] private bool allowMultiSelection = false;
#if UNITY_EDITOR
        [ShowIf("allowMultiSelection")]
#endif
        [SerializeField, Dino.LocalizationKeyGenerator.AutoKey("{rootName}_SelectionPrompt")] private LocalizedString multiSelectionPrompt;
#if UNITY_EDITOR
        [ExpressionScopeContexts(typeof(GlobalAttributContext), typeof(CardTargetExpressionContext)), PreferenceOrden(1), ShowIf("allowMultiSelection"), Tooltip("The minimum number of targets to pick. if != 0, the you can validate the targeting after 1 target is selected(used for green ok button)")]
#endif
        [SerializeField]
        private IntExpression<CardTargetExpressionContext> minNumberOfTargets = new(1);
#if UNITY_EDITOR
        [ExpressionScopeContexts(typeof(GlobalAttributContext), typeof(CardTargetExpressionContext)), PreferenceOrden(2), ShowIf("allowMultiSelection"), Tooltip("The maximum number of targets to pick. This Number must be bigger than minNumberOfTargets(i.e false on allowMultiSelection)")]
#endif
        [SerializeField]
        private IntExpression<CardTargetExpressionContext> maxNumberOfTargets = new(1);

#if UNITY_EDITOR
        [SearchableTagTree.TagPath(typeof(DiveAutoTagSO)), ShowIf("allowMultiSelection")]
#endif
        [SerializeField] private string minNumberOfTargetsToken = null;
#if UNITY_EDITOR
        [SearchableTagTree.TagPath(typeof(DiveAutoTagSO)), ShowIf("allowMultiSelection")]
#endif
        [SerializeField] private string maxNumberOfTargetsToken = null;

#if UNITY_EDITOR
        [ToggleLeft]
#endif
        [SerializeField] private bool targetOnlyCellsWithSpecificFlags = false;
#if UNITY_EDITOR
        [ShowIf(nameof(targetOnlyCellsWithSpecificFlags),false)]
#endif
        [SerializeField]private CellFlags flagsToExclude = CellFlags.None;
#if UNITY_EDITOR
        [ShowIf(nameof(targetOnlyCellsWithSpecificFlags))]
#endif
        [SerializeField]private CellFlags flagsToInclude = CellFlags.None;
        
        [SerializeField] private TargetRange targetRange;
        
        
        public override bool IsContactTarget()
        {
            return targetRange.IsContactRange();
        }

        public override bool IsAllBoardTarget()
        {
            return targetRange.IsAllBoardRange();
        }
        // note: contrary to other target, you can target empty cell
        public override void GetAllPotentialTargetCharacters(CardTargetContext targetContext, List<ICharacter> characters)
        {
            //nothing to do
        }
        
        public override TargetCandidates GetPotentialTargets(CardTargetContext targetContext)
        {
            if (targetContext.CardUser == null)
                return null;
            int minNumberOfTargets = 1;
            int maxNumberOfTargets = 1;
            if (allowMultiSelection)
            {
                minNumberOfTargets = this.minNumberOfTargets.Evaluate(()=>new (targetContext, null));
                maxNumberOfTargets = this.maxNumberOfTargets.Evaluate(()=>new (targetContext, null));
            }

            List<NavigationNode> targetArea = new List<NavigationNode>();
            TargetList targetList = targetRange.GetAllTargetInRange(targetContext,
                targetFilter: (targetCell) =>
                {
                    if (targetOnlyCellsWithSpecificFlags)
                    {
                        if (!targetCell.HasAnyFlags(flagsToInclude))
                            return null;
                    }else{
                        if (flagsToExclude != CellFlags.None && targetCell.HasAnyFlags(flagsToExclude))
                            return null;
                    }
                    var anchoredCharacter = targetCell.FindFirstAnchorsWithComponent<ICharacter>(character => !character.LifeComponent.IsDead());
                    if (anchoredCharacter != null)
                        targetCell = anchoredCharacter.NavigationAnchor.CurrentCell;
                    return new Target(targetCell);
                }, 
                targetArea: targetArea, false);
            
            return new TargetCandidates(targetList, minNumberOfTargets, maxNumberOfTargets, targetArea.Count > 0 ? targetArea : null);
        }
        public override TargetType GetTargetType()
        {
            return TargetType.TargetSelection;
        }

        public override void PrepareSmartStringArgs(Dictionary<string, string> args, CardTargetContext context)
        {
            base.PrepareSmartStringArgs(args, context);
            targetRange.PrepareSmartStringArgs(args, context);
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

        public override LocalizedString GetMultiTargetSelectionPrompt()
        {
            return multiSelectionPrompt;
        }
        
        #if UNITY_EDITOR
        [UnityEngine.Scripting.Preserve]
        private string InternalDescriptionExpression()
        {
            return (targetRange).ToString();
        }
        #endif
    }
}
