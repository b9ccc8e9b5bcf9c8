/*
 * Base for providers that add card text arguments and help entries. The public methods only call
 * the protected virtual hooks, whose default bodies do nothing, so subclasses override just the
 * hooks they need.
 */
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.MetaDataProvider
{
    [System.Serializable]
    public abstract class MetaDataProviderBase
    {
        /// <summary>
        /// Callers use this entry point, and subclasses override OnPrepareSmartString instead.
        /// </summary>
        public void PrepareSmartStringArgs(CardEffect.CardEffectContext context, CardEffect.PreviewContext previewContext)
        {
            OnPrepareSmartString(context, previewContext);
        }

        protected virtual void OnPrepareSmartString(CardEffect.CardEffectContext context, CardEffect.PreviewContext previewContext)
        {
        }

        public void CollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
        {
            OnCollectHelpData(helpDatas);
        }

        protected virtual void OnCollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
        {
        }
    }
}
