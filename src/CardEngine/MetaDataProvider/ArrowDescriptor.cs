/*
 * Exposes an arrow descriptor to card text and help. It publishes the arrow's effect summary under
 * a configured token. It then forwards smart string preparation and help collection to the
 * descriptor. The field type is fully qualified because this class shares its name.
 */
using System;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.MetaDataProvider
{
    [Serializable]
    internal class ArrowDescriptor : MetaDataProviderBase
    {
        [SerializeField] private string tokenName;
        [SerializeField] private CardEngine.ArrowDescriptor arrowDescriptor;

        protected override void OnPrepareSmartString(CardEffect.CardEffectContext context,
            CardEffect.PreviewContext previewContext)
        {
            // A null or empty token name, or a missing preview context, skips publishing the
            // summary.
            if (tokenName != null && tokenName != "" && previewContext != null)
            {
                previewContext.SetSmartStringArg<LocalizedString>(
                    tokenName,
                    arrowDescriptor.EffectSummary);
            }

            // Forwarding happens regardless of the token check, so the descriptor's own arguments
            // are always prepared.
            arrowDescriptor.PrepareSmartStringArgs(context, previewContext);
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            arrowDescriptor.CollectHelpData(helpDatas);
        }
    }
}
