/*
 * Exposes an active-discard descriptor to card text and help. It publishes the descriptor's
 * summary under a configured token, then forwards smart string preparation and help collection to
 * the descriptor itself.
 */
using System;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.MetaDataProvider
{
    [Serializable]
    internal class ActiveDiscardDescriptor : MetaDataProviderBase
    {
        [SerializeField] private string tokenName;
        [SerializeField] private CardEngine.ActiveDiscardDescriptor activeDiscardDescriptor;

        protected override void OnPrepareSmartString(CardEffect.CardEffectContext context,
            CardEffect.PreviewContext previewContext)
        {
            // The summary is set only for a non-empty token name and an existing preview context.
            if (tokenName != null && tokenName != "" && previewContext != null)
            {
                previewContext.SetSmartStringArg<LocalizedString>(
                    tokenName,
                    activeDiscardDescriptor.summary);
            }

            // The descriptor is asked to prepare its arguments even when the token was not set.
            activeDiscardDescriptor.PrepareSmartStringArgs(context, previewContext);
        }

        protected override void OnCollectHelpData(HelpDataCollection helpDatas)
        {
            activeDiscardDescriptor.CollectHelpData(helpDatas);
        }
    }
}
