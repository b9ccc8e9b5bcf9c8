/*
 * Trigger data for a discarded card and how it was discarded. Init sets both and returns itself;
 * ResetCore clears the card and sets the discard type back to ActiveDiscard.
 */
using System;
using EVROLIN;
using UnityEngine;
using ExpressionEngine;
using Object = UnityEngine.Object;

namespace CardEngine.CardEffect.Triggers
{
    public class OnDiscardCard : CardEffectTriggerBase
    {
        public CardInstance CardDiscarded { get; private set; }
        public DiscardType DiscardType { get; private set; }

        public OnDiscardCard Init(CardInstance cardDiscarded, DiscardType discardType)
        {
            this.CardDiscarded = cardDiscarded;
            this.DiscardType = discardType;
            return this;
        }

        public override void ResetCore()
        {
            base.ResetCore();
            this.CardDiscarded = null;
            this.DiscardType = DiscardType.ActiveDiscard;
        }
    }
}
