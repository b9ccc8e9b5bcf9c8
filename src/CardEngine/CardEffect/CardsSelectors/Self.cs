/*
 * Selects the card being played when it passes the filter or there is no filter, appending it to
 * selectedCards. unselectedCards is left untouched.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using EVROLIN;

namespace CardEngine.CardEffect.CardsSelectors
{
    [Serializable]
    public class Self : CardsSelector
    {
        public override UniTask SelectCards(CardEffectContext effectContext, Predicate<CardInstance> filter,
            List<CardInstance> selectedCards = null, List<CardInstance> unselectedCards = null,
            CancellationToken cancellationToken = default)
        {
            if (filter is null || filter(effectContext.CardInstance))
            {
                selectedCards?.Add(effectContext.CardInstance);
            }
            return UniTask.CompletedTask;
        }
    }
}
