/*
 * Defines a Unity asset for a monster card, holding a picture, a localized name and summary, an
 * ordered list of play effects, a rule for who may use the card and a rule for what it targets.
 * Target queries are forwarded to the target rule, and the ones that need monster logic answer
 * only when that rule implements IMonsterTarget, returning false otherwise. Each effect method
 * builds a monster effect context from the caller's user, this asset's user rule, the battle
 * manager and the targets. It then runs every play effect in list order and releases the context
 * afterwards.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Battle;
using Cysharp.Threading.Tasks;
using CardEngine.CardTarget;
using CardEngine.CardEffect;
using CardEngine.CardUser;
using CardEngine.Debugging;
using Sirenix.OdinInspector;
using EVROLIN;
using EVROLIN.Navigation;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Localization;

namespace CardEngine
{
    [CreateAssetMenu(fileName = "MonsterCard", menuName = "Shining Legacy/Monster Card", order = 1)]
    public class MonsterCardDescriptor : ScriptableObject, IShaderVariantProvider
    {   
        [SerializeField] public Sprite cardPicture;

        [SerializeField]
        private LocalizedString actionName;
        public Sprite CardPicture => cardPicture;
        public LocalizedString ActionName => actionName;

        [SerializeField]
        [LocalizedStringOptional]
        private LocalizedString actionSummary;
        public LocalizedString ActionSummary => actionSummary;
        /// <summary>
        /// SerializeReference lets the list hold different CardEffectBase subclasses, each stored
        /// with its concrete type.
        /// </summary>
        [SerializeReference]
        private List<CardEffectBase> playEffects = new List<CardEffectBase>();
        public List<CardEffectBase> PlayEffects => playEffects;

        /// <summary>
        /// A new asset starts with AnyMonster as its user rule, but cardTarget has no default and
        /// must be assigned before any target method is called, since they all dereference it.
        /// </summary>
        [SerializeReference]
        private CardUserBase cardUser = new AnyMonster();
        public CardUserBase CardUser => cardUser;
        [SerializeReference]
        private CardTargetBase cardTarget;
        
        /// <summary>
        /// Static, so one marker is shared by every card asset when timing CanPlayCardOnTarget.
        /// </summary>
        private static readonly ProfilerMarker markerCanPlayCardOnTarget = new ProfilerMarker("MonsterCardDescriptor.CanPlayCardOnTarget");


        public TargetType GetTargetType()
        {
            return cardTarget.GetTargetType();
        }
        
        public TargetCandidates GetPotentialTarget(CardTargetContext targetContext)
        {
            return cardTarget.GetPotentialTargets(targetContext);
        }

        public bool IsContactTarget()
        {
            return cardTarget.IsContactTarget();
        }

        public bool IsAllBoardTarget()
        {
            return cardTarget.IsAllBoardTarget();
        }
        /// <summary>
        /// Only the monster is checked; the second argument of CanUseCard is passed as null.
        /// </summary>
        public bool CanUseCard(ICharacter monster)
        {
            return cardUser.CanUseCard(monster, null);
        }

        /// <summary>
        /// A target rule that is not an IMonsterTarget never flags a candidate as never valid.
        /// </summary>
        public bool IsCandidateNeverValidTarget(CardTargetContext targetContext, ICharacter candidate)
        {
            if (cardTarget is IMonsterTarget monsterTarget)
                return monsterTarget.IsCandidateNeverValid(targetContext, candidate);
            return false;
        }
        public bool CanPlayCardOnTarget(CardTargetContext targetContext, ICharacter target)
        {
            // The using declaration ends the sample when the method returns, so the type check is
            // timed as well.
            using var _ = markerCanPlayCardOnTarget.Auto();
            if (cardTarget is IMonsterTarget monsterTarget)
                return monsterTarget.CanPlayCardOnTarget(targetContext, target);
            return false;
        }

        public bool QuickRangeCheck(NavigationNode navigationNode, ICharacter target, IWeapon weapon)
        {
            if (cardTarget is IMonsterTarget monsterTarget)
                return monsterTarget.QuickRangeCheck(navigationNode,target, weapon);
            return false;
        }

        /// <summary>
        /// Fills args for localized text: the target rule adds its entries first, then each play
        /// effect runs immediately with a preview context carrying the same dictionary.
        /// </summary>
        public void PrepareSmartStringArgs(Dictionary<string, string> args, ICharacter cardUser, TargetList targets, BattleManagerBase battleManager)
        {
            var effectContext = CardEffectContext.CreateMonsterContext(cardUser, this.CardUser, battleManager, targets, true, false);
            var targetContext = CardTargetContext.CreateFromCardEffectContext(effectContext);
            cardTarget.PrepareSmartStringArgs(args, targetContext);
            // The target context is only needed by the target rule, so it is released before the
            // effects run, while effectContext lives until after the loop.
            CardTargetContext.ReleaseContext(targetContext);
            var previewContext = new PreviewContext(true, false, null, args, null);
            foreach (var playEffect in PlayEffects)
            {
                playEffect.ApplyEffectImmediate(effectContext, previewContext);
            }
            CardEffectContext.ReleaseContext(effectContext);
        }

        /// <summary>
        /// Apply all effect immediate
        /// </summary>
        public void ApplyEffectsImmediate(ICharacter cardUser, TargetList targets, BattleManagerBase battleManager, bool battlePlanEvaluation, PreviewContext previewContext = null)
        {
            // Runs synchronously with immediate set to true and forwards battlePlanEvaluation;
            // previewContext may be null when no preview is wanted.
            var effectContext = CardEffectContext.CreateMonsterContext(cardUser, this.CardUser, battleManager, targets, true, battlePlanEvaluation);
            foreach (var playEffect in PlayEffects)
            {
                playEffect.ApplyEffectImmediate(effectContext, previewContext);
            }
            CardEffectContext.ReleaseContext(effectContext);
        }

        public async UniTask ApplyEffects(ICharacter cardUser, TargetList targets, BattleManagerBase battleManager,
            bool immediate = false, CardEffectDebugContext debugContext = null)
        {
			// A root debug context is created only when the caller gave none and a
			// CardEffectDebugger manager exists, and only that one is released at the end; a
			// caller's context is left to the caller.
			var cardEffectDebugger = GameManagers.TryGetManager<CardEffectDebugger>();
			var shouldReleaseDebugContext = false;
			if (debugContext == null && cardEffectDebugger != null)
			{
				debugContext = cardEffectDebugger.CreateRootDebugContext();
                debugContext?.SetCardUser(cardUser);
                debugContext?.SetCardDescriptor(this);
				shouldReleaseDebugContext = true;
			}

			var effectContext = CardEffectContext.CreateMonsterContext(cardUser, this.CardUser, battleManager, targets, immediate, false);
            effectContext.SetDebugContext(debugContext);
            foreach (var playEffect in PlayEffects)
            {
                // Each effect is awaited before the next starts, and the user's
                // destroyCancellationToken ties the effects to the lifetime of that object.
                await playEffect.ApplyEffect(effectContext,
                    cardUser.OriginalCharacter.destroyCancellationToken, null);
            }
            CardEffectContext.ReleaseContext(effectContext);

            if (shouldReleaseDebugContext)
            {
                cardEffectDebugger.ReleaseRootDebugContext(debugContext);
            }
        }

        /// <summary>
        /// Collects the cells the effects would touch without applying them.
        /// </summary>
        public EffectPreview PreviewEffectRange(ICharacter cardUser, TargetList targets, BattleManagerBase battleManager)
        {
            var preview = new EffectPreview
            {
                effectRange = new List<NavigationNode>()
            };
            var effectContext = CardEffectContext.CreateMonsterContext(cardUser, this.CardUser, battleManager, targets, true, false);
            var previewContext = new PreviewContext(false, true, preview, null, null);
            foreach (var playEffect in PlayEffects)
            {
                playEffect.ApplyEffectImmediate(effectContext, previewContext);
            }

            // Fallback when no effect reported a range: with two targets and an empty range, the
            // preview gets those two targets' cells.
            if (preview.effectRange.Count == 0 && targets != null && targets.Count > 0)
            {
                foreach (var target in targets.targets)
                {
                    preview.effectRange.Add(target.cell);
                }
            }

            // Released only after the fallback, which reads targets and not the context.
            CardEffectContext.ReleaseContext(effectContext);
            return preview;
        }
        #region SLEditor Methods
        public Sprite AssetIcon => cardPicture; 
        /// <summary>
        /// Return the types that Helpers.Class.GetDerivedClass finds for the monster effect, target
        /// and user interfaces.
        /// </summary>
        private static IEnumerable<Type> GetCardEffectClasses() => Helpers.Class.GetDerivedClass<IMonsterEffect>();
        private static IEnumerable<Type> GetCardTargetClasses() => Helpers.Class.GetDerivedClass<IMonsterTarget>();
        private static IEnumerable<Type> GetCardUserClasses() => Helpers.Class.GetDerivedClass<IMonsterCardUser>();
        #endregion
        /// <summary>
        /// Contributes no shader variants.
        /// </summary>
        public void CollectShaderVariants(Action<ShaderVariantCollection.ShaderVariant> callback)
        {
        }
    }
}
