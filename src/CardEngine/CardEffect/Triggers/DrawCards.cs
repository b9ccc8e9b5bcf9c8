/*
 * Trigger data for a drawn card, plus an Init flag telling whether it was a turn draw; ResetCore
 * clears the card reference.
 */
namespace CardEngine.CardEffect.Triggers
{
	public class OnDrawCard : CardEffectTriggerBase
	{
		public OnDrawCard Init(CardInstance cardDrawn, bool turnDraw)
		{
			TurnDraw = turnDraw;
			CardDrawn = cardDrawn;
			return this;
		}

		public override void ResetCore()
		{
			base.ResetCore();
			CardDrawn = null;
		}

		public bool TurnDraw { get; private set; }
		public CardInstance CardDrawn { get; private set; }
	}
}
