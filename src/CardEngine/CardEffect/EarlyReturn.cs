/*
 * Sets the EarlyReturn flag on the shared effect context and then completes at once. When
 * ignoreInPreview is set, this effect reports that it does not support preview.
 */
using System;
using Cysharp.Threading.Tasks;
using EVROLIN.GameUI;
using UnityEngine.Serialization;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class EarlyReturn : CardEffectBase, IMonsterEffect
    {
        [UnityEngine.SerializeField] bool ignoreInPreview = false;

        public override bool SupportPreview => !ignoreInPreview;

        protected override UniTask OnApplyEffect(CardEffectContext effectContext, 
            PreviewContext previewContext =null, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            effectContext.EarlyReturn = true;
            return UniTask.CompletedTask;
        }
    }
}
