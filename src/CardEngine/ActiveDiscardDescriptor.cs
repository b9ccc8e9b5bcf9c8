/*
 * Holds an asset-defined list of effects for a card's active discard and runs them in two modes.
 * The preview path builds a throwaway immediate context against the battle preview. It targets
 * each hero's MentalRepresentation so the effects can fill smart-string arguments for the summary
 * text. The live path targets the heroes themselves and awaits each effect in list order. Both
 * paths create a context, use it and then release it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CardEngine.CardEffect;
using Cysharp.Threading.Tasks;
using Dino.LocalizationKeyGenerator;
using EVROLIN;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Scripting;
using UnityEngine.Serialization;

namespace CardEngine
{
    [CreateAssetMenu(fileName = "Active Discard", menuName = "Shining Legacy/Active Discard Descriptor")]
    public class ActiveDiscardDescriptor : ScriptableObject
    {
        /// <summary>
        /// SerializeReference lets this one list hold instances of different CardEffectBase
        /// subclasses, each serialized with its concrete type.
        /// </summary>
        [SerializeReference]
        private List<CardEffectBase> activeDiscardEffects = new List<CardEffectBase>();

        [AutoKey("ActiveDiscard_{rootName}", true)]
        public LocalizedString summary;

        /// <summary>
        /// Lists the types deriving from IActiveDiscardEffect through the shared class helper.
        /// </summary>
        private static IEnumerable<Type> GetCardEffectClasses()
        {
            return Helpers.Class.GetDerivedClass<IActiveDiscardEffect>();
        }

        public void PrepareSmartStringArgs(LocalizedString localizedString, Dictionary<string, string> args, CardsManager cardsManager)
        {
            // Resolves the preview battle from the globally registered BattleManager, or null when
            // that manager has no preview.
            var battlePreview = GameManagers.GetManager<Battle.BattleManager>().BattlePreview != null ? GameManagers.GetManager<Battle.BattleManager>().BattlePreview.GetComponent<Battle.BattleManagerBase>() : null;

            // Sync runs before any effect so the preview reflects CardLogic.PreviewConfig by the
            // time the effects read it.
            if (cardsManager.BattleManager.BattlePreview != null)
                cardsManager.BattleManager.BattlePreview.Sync(CardLogic.PreviewConfig);

            var target = new TargetList();
            foreach (var hero in cardsManager.CharactersManager.Heroes)
            {
                target.targets.Add(new Target(hero.MentalRepresentation));
            }

            // immediate: true gives a context meant for ApplyEffectImmediate; ApplyEffects builds
            // its context with false.
            var effectContext = CardEffectContext.CreateActiveDiscardContext(battlePreview, target, immediate: true);

            var previewContext = new PreviewContext(true, false, null, args, localizedString);

            // Each effect receives args through the preview context, and the context is released
            // only after every effect has run.
            PrepareSmartStringArgs(effectContext, previewContext);
            CardEffectContext.ReleaseContext(effectContext);
        }

        public void PrepareSmartStringArgs(CardEffectContext effectContext, PreviewContext previewContext)
        {
            foreach (var effect in activeDiscardEffects)
            {
                effect.ApplyEffectImmediate(effectContext, previewContext);
            }
        }

        public async UniTask ApplyEffects(CardLogic cardLogic, Battle.BattleManagerBase battleManager, CardsManager cardsManager, CancellationToken cancellationToken)
        {
            var target = new TargetList();
            foreach (var hero in cardsManager.CharactersManager.Heroes)
            {
                target.targets.Add(new Target(hero));
            }

            var effectContext = CardEffectContext.CreateActiveDiscardContext(battleManager, cardLogic, target, false);

            foreach (var effect in activeDiscardEffects)
            {
                // Awaited one at a time, so each effect finishes before the next one in list order
                // starts.
                await effect.ApplyEffect(effectContext, cancellationToken);
            }

            CardEffectContext.ReleaseContext(effectContext);
        }

        public void CollectHelpData(HelpDataCollection helpDatas)
        {
            foreach (var effect in activeDiscardEffects)
            {
                effect.CollectHelpData(helpDatas);
            }
        }
    }
}
