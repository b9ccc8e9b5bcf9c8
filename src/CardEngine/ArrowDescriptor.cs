/*
 * Holds the designer-edited data for one arrow kind as a Unity asset: a localized name and
 * summary, an extra damage type, a projectile prefab, an empty-cell targeting flag and a list of
 * card effects. Each public method walks the effect list in stored order and forwards the same
 * call to every effect, so the asset acts as one composite effect. ApplyEffects awaits each effect
 * in turn, while PrepareSmartStringArgs runs them synchronously through ApplyEffectImmediate.
 */
using Cysharp.Threading.Tasks;
using Helpers;
using EVROLIN;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Localization;
using System.Collections.Generic;
using System.Threading;
using System;

namespace CardEngine
{
    [CreateAssetMenu(fileName = "ArrowDescriptor", menuName = "Shining Legacy/ArrowDescriptor", order = 1)]
    public class ArrowDescriptor : ScriptableObject
    {
        [SerializeField] private LocalizedString arrowName;
        [SerializeField] private LocalizedString effectSummary;
        
        /// <summary>
        /// SerializeReference lets Unity store each element as its own concrete CardEffectBase
        /// subclass with that subclass's fields, rather than as the base type.
        /// </summary>
        [SerializeReference]
        private List<CardEffect.CardEffectBase> arrowEffects = new List<CardEffect.CardEffectBase>();
        
        [SerializeField]
        private DamageType additionalDamageType;
        
        [SerializeField, PrefabWithComponentPicker]
        private Projectile projectilePrefab;

        public bool allowEmptyCellTargeting;
        
        public Projectile ArrowPrefab => projectilePrefab;
        public LocalizedString EffectSummary => effectSummary;
        
        public LocalizedString ArrowName => arrowName;

        public DamageType AdditionalDamageType => additionalDamageType;

        public async UniTask ApplyEffects(CardEffect.CardEffectContext effectContext,
            CardEffect.PreviewContext previewContext,
            CancellationToken cancellationToken = default)
        {
            foreach (var effect in arrowEffects)
            {
                // Effects run strictly one after another, so a later effect starts only after the
                // earlier one's task completes; the token is handed to each effect rather than
                // checked here.
                await effect.ApplyEffect(effectContext, cancellationToken, previewContext);
            }
        }

        public void CollectHelpData(HelpDataCollection helpDatas)
        {
            foreach (var effect in arrowEffects)
            {
                effect.CollectHelpData(helpDatas);
            }
        }
        
        public void PrepareSmartStringArgs(CardEffect.CardEffectContext effectContext, CardEffect.PreviewContext previewContext)
        {
            foreach (var effect in arrowEffects)
            {
                effect.ApplyEffectImmediate(effectContext, previewContext);
            }
        }
        
        public void OnPrepareSmartString(CardEffect.CardEffectContext effectContext,
            CardEffect.PreviewContext previewContext,
            bool effectApplied)
        {
            foreach (var effect in arrowEffects)
            {
                effect.OnPrepareSmartString(effectContext, previewContext, effectApplied);
            }
        }
        
        private static System.Collections.Generic.IEnumerable<System.Type> GetCardEffectClasses()
        {
            return Class.GetDerivedClass<CardEffect.CardEffectBase>();
        }
    }
}
