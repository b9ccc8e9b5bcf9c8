/*
 * Trigger data naming the exhausted card. Init sets it and returns the instance; ResetCore clears
 * it.
 */
namespace CardEngine.CardEffect.Triggers
{
	public class OnExhaustCard : CardEffectTriggerBase
	{
		public OnExhaustCard Init(CardInstance cardExhausted)
		{
			CardExhausted = cardExhausted;
			return this;
		}

		public override void ResetCore()
		{
			base.ResetCore();
			CardExhausted = null;
		}
		public CardInstance CardExhausted { get; private set; }
	}
}
