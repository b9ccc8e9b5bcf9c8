using CardEngine.CardCondition;
using CardEngine.CardTarget;
using Cysharp.Threading.Tasks;
using Helpers;
using EVROLIN;
using EVROLIN.GameUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Assertions;

namespace CardEngine.CardEffect
{
    [Serializable]
    public abstract class CardEffectBase
    {
        [SerializeField]
        private bool debugBreak;

        protected CardEffectBase() {}
        
        [SerializeReference]
        protected List<IEffectCondition> effectConditions = new List<IEffectCondition>();

        [SerializeReference]
        private List<ITargetCondition> targetConditions = new List<ITargetCondition>();
        

        private IEnumerable<Type> GetCardEffectConditionClasses()
        {
            return Class.GetDerivedClass<IEffectCondition>();
        }
        
        private IEnumerable<Type> GetTargetConditionClasses()
        {
            return Class.GetDerivedClass<ITargetCondition>();
        }
        
        private bool ValidateDebugBreak(bool value)
        {
            return !debugBreak;
        }

        protected virtual bool DetectUsage()
        {
            return false;
        }
        
        public virtual bool IsAttackEffect()
        {
            return false;
        }
        
        public virtual void CollectWeaponsUsed(HashSet<IWeapon> attackWeapons, HashSet<IWeapon> defendWeapons, CardEffectContext effectContext)
        {
        }

        /// <summary>
        /// Sets immediate so the effect runs its synchronous path. The task is expected to finish
        /// before returning. If it is still pending, an error is logged and the task keeps running
        /// unobserved. A faulted task has its exception logged instead of lost.
        /// </summary>
        public void ApplyEffectImmediate(CardEffectContext effectContext, PreviewContext previewContext = null)
        {
            effectContext.immediate = true;
            var task = ApplyEffect(effectContext, default, previewContext);
            if (task.Status == UniTaskStatus.Pending)
            {
                Debug.LogError($"{effectContext.CardDescriptor.name}::{ToString().Split(".")[^1]} ApplyEffectImmediate failed to complete");
                task.Forget();
            }
            else if (task.Status == UniTaskStatus.Faulted)
            {
                try
                {
                    task.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Skip checks run in order: early return or dead user, then preview support, then effect
        /// conditions. Only when all pass is the effect applied.
        /// </summary>
        public async UniTask ApplyEffect(CardEffectContext effectContext, CancellationToken cancellationToken, PreviewContext previewContext = null)
        {
            // A dead card user blocks the effect only when PlayWithDeadCardUser is false. A null
            // user never blocks it.
            if (effectContext.EarlyReturn || (effectContext.CardUser != null && effectContext.CardUser.LifeComponent.IsDead() && !PlayWithDeadCardUser))
            {
                // Preview text is still prepared on skip, with effectApplied false, so
                // descriptions stay filled.
                if(previewContext != null)
                    OnPrepareSmartString(effectContext, previewContext, false);
                return;
            }
            
            // Effects without preview support never run during a preview. Only their text
            // arguments are prepared.
            if (previewContext != null && SupportPreview == false)
            {
                OnPrepareSmartString(effectContext, previewContext, false);
                return;
            }
            
            if (!IgnoreEffectConditions)
            {
                // Every condition must hold. The first failing one is logged and stops the effect.
                foreach (var cEffectCondition in effectConditions)
                {
                    if (!cEffectCondition.IsFullfill(effectContext))
                    {
                        effectContext.DebugContext?.LogEffectConditionFailed(this, $"{cEffectCondition.GetType().Name} not fullfilled");
                        if(previewContext != null && (previewContext.PrepareSmartStringArgs))
                            OnPrepareSmartString(effectContext, previewContext, false);
                        return;
                    }
                }
            }

            if (debugBreak)
                Debug.Break();

            effectContext.DebugContext?.LogEffectBegin(this);
            await OnApplyEffect(effectContext, previewContext, cancellationToken);

            // Smart string arguments are prepared after the effect so they can reflect its
            // results.
            if (previewContext != null && previewContext.PrepareSmartStringArgs)
                OnPrepareSmartString(effectContext, previewContext, true);
            
            effectContext.DebugContext?.LogEffectEnd(this);
        }

        public void CollectHelpData(HelpDataCollection helpDatas)
        {
            foreach (var cardEffectHelpData in GlobalSettings.HelpSettings.cardEffects)
            {
                // Only entries for exactly this runtime type match, so base-type entries are not
                // added for subclasses.
                if (cardEffectHelpData.cardEffect.Type == this.GetType())
                {
                    helpDatas.Add(cardEffectHelpData.helpDatas);
                }
            }
            OnCollectHelpData(helpDatas);
        }
        
        protected virtual void OnCollectHelpData(HelpDataCollection helpDatas)
        {
        }

        public virtual IEnumerator PreviewRealisationOnGameobject(GameObject gao)
        {
            yield break;
        }

        protected virtual async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext, CancellationToken cancellationToken = default)
        {
            // Immediate mode never touches the coroutine. Otherwise a null coroutine falls back to
            // the immediate path without a preview context.
            if (effectContext.immediate)
            {
                OnApplyEffectImmediate(effectContext, previewContext);
            }
            else
            {
                var enumerator = OnApplyEffectCoroutine(effectContext);
                if (enumerator != null)
                    await enumerator.ToUniTask(CoroutineRunnerBehavior.Instance);
                else
                    OnApplyEffectImmediate(effectContext, null);
            }
                
        }

        protected virtual void OnApplyEffectImmediate(CardEffectContext effectContext,
            PreviewContext previewContext)
        {
        }

        protected virtual IEnumerator OnApplyEffectCoroutine(CardEffectContext effectContext)
        {
            return null;
        }

        public virtual void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext, bool effectApplied)
        {
        }

        public virtual void CollectGaoToWarmUp(List<GameObject> gaos)
        {
        }

        public virtual bool SupportPreview => false;

        public virtual bool PlayWithDeadCardUser => true;
        public virtual bool SupportTargetCondition => false;
        public virtual bool IgnoreEffectConditions => false;

        /// <summary>
        /// Returns true when target conditions are unsupported or none are set. Otherwise every
        /// condition must hold for the target.
        /// </summary>
        protected bool FullFillTargetCondition(CardEffectContext effectContext, Target target)
        {
            if (SupportTargetCondition && targetConditions.Count > 0)
            {
                bool fullfillTargetCondition = true;
                    
                var targetEffectContext = CardTargetContext.CreateFromCardEffectContext(effectContext);
                foreach (var targetCondition in targetConditions)
                {
                    if (!targetCondition.IsFullfillForTarget(targetEffectContext, target))
                    {
                        fullfillTargetCondition = false;
                        break;
                    }
                }
                // The pooled context is released on both outcomes, including after a break.
                CardTargetContext.ReleaseContext(targetEffectContext);
                return fullfillTargetCondition;
            }
            return true;
        }

        protected bool ValidateHasCardUser(CardEffectContext context)
        {
            if (context.CardUser != null)
                return true;
            
            Debug.Log($"{GetType().Name} need a Card User");
            return false;
        }
        
        /// <summary>
        /// Zero targets fail as well as two or more.
        /// </summary>
        protected bool ValidateSingleTarget(CardEffectContext context)
        {
            if (context.targets.Count == 1)
                return true;
            
            Debug.Log($"{GetType().Name} need one target and one target only");
            return false;
        }
    }
}
