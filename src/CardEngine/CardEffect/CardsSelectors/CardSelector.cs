/*
 * Base for strategies that pick cards. SelectCards runs asynchronously with a filter predicate and
 * optional selected and unselected lists that default to null. PrepareSmartStringArgs does nothing
 * unless overridden.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace CardEngine.CardEffect.CardsSelectors
{
    [Serializable]
    public abstract class CardsSelector
    {
        public abstract UniTask SelectCards(CardEffectContext effectContext, Predicate<CardInstance> filter, List<CardInstance> selectedCards = null, List<CardInstance> unselectedCards = null, CancellationToken cancellationToken = default);
        public virtual void PrepareSmartStringArgs(CardEffectContext effectContext, PreviewContext previewContext) {}
    }
}
