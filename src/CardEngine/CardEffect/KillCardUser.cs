/*
 * Kills the card user, then runs OnCharacterDie triggers with the DamageContext the kill returns.
 * The kill happens even when a preview context is passed. That context is forwarded to the
 * triggered effects only when its PreviewEffect flag is set; otherwise they run with null. The
 * trigger object is taken from TriggerPool and released after the triggered effects are awaited.
 */
using System;
using System.Threading;
using CardEngine.CardEffect.Triggers;
using Cysharp.Threading.Tasks;
using EVROLIN;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class KillCardUser : CardEffectBase, IMonsterEffect
    {
        public override bool SupportPreview => true;

        protected override async UniTask OnApplyEffect(CardEffectContext effectContext, PreviewContext previewContext,
            CancellationToken cancellationToken = default)
        {
            DamageContext damageContext = effectContext.CardUser.LifeComponent.Kill(effectContext.CardUser);

            PreviewContext applyContext = previewContext != null && previewContext.PreviewEffect
                    ? previewContext
                    : null;

            var dieTrigger = TriggerPool.Acquire<OnCharacterDie>()
                    .Init(effectContext.CardUser, damageContext);

            await effectContext.BattleManager.ApplyTriggeredEffects(dieTrigger, effectContext, applyContext,
                cancellationToken);

            TriggerPool.Release(dieTrigger);
        }
    }

}
