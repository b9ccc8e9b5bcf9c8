/*
 * Delegates the card's work to the arrow loaded in the context weapon's loadedArrow attribute.
 * Applying the effect awaits that arrow descriptor's own effects. Preparing smart strings fills a
 * configurable token with a localized line built from a global template, the arrow's name and its
 * effect summary. It then lets the arrow descriptor add its own arguments. With no weapon or no
 * loaded arrow, nothing is applied and the token stays empty.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using System;
using UnityEngine.Localization;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class ApplyArrowEffects : CardEffectBase
    {
        public override bool SupportPreview => true;
        [SerializeField]
        string effectDescription = "arrowEffect";
        protected override async UniTask OnApplyEffect(CardEffectContext context,
            PreviewContext previewContext, CancellationToken cancellationToken)
        {
            var arrowDesc = GetArrowDescriptor(context);
            if(arrowDesc != null)
            {
                await arrowDesc.ApplyEffects(context, previewContext, cancellationToken);
            }
        }
        public override void OnPrepareSmartString(CardEffectContext context,
            PreviewContext previewContext, bool effectApplied)
        {
            // The token is reset to an empty string first, so card text still resolves when there
            // is no arrow or the arrow has no name and no summary.
            previewContext?.SetSmartStringArg<string>(effectDescription, "");

            var arrowDesc = GetArrowDescriptor(context);
            if (arrowDesc != null)
            {
                // The localized line is built only when the token name is non-empty, the preview
                // asks for smart string arguments, and the arrow has a name or a summary.
                if (effectDescription != null && previewContext != null 
                    && previewContext.prepareSmartStringArgs 
                    && effectDescription != ""
                    && (!arrowDesc.EffectSummary.IsEmpty
                    || !arrowDesc.ArrowName.IsEmpty))
                {
                    // The template's table and entry references are copied into a new
                    // LocalizedString. The arrowName and arrowEffect variables are added to that
                    // new instance, not to the shared template.
                    var arrowEffectTemplateString = GlobalSettings.CardEngine.arrowEffectTemplateString;
                    var arrEffDesc = new LocalizedString(
                        arrowEffectTemplateString.TableReference,
                        arrowEffectTemplateString.TableEntryReference)
                    {
                        {
                            "arrowName", arrowDesc.ArrowName
                        },
                        {
                            "arrowEffect", arrowDesc.EffectSummary
                        }
                    };
                    previewContext.SetSmartStringArg<LocalizedString>(effectDescription, arrEffDesc);
                }
                
                if(arrowDesc != null)
                {
                    // The arrow descriptor's own arguments are prepared even when the combined
                    // line was skipped.
                    arrowDesc.OnPrepareSmartString(context, previewContext, effectApplied);
                }
            }
        }

        private ArrowDescriptor GetArrowDescriptor(CardEffectContext context)
        {
            // Returns null when the context has no weapon. Otherwise returns whatever value the
            // loadedArrow attribute currently holds.
            return context.Weapon?.AttributesComponent.GetCurrentValue(
                GlobalSettings.GameplayAttributes.loadedArrow);
        }
    }
}
