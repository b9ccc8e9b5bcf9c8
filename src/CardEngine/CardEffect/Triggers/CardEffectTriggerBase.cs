/*
 * Base for trigger data that also serves as an expression variable: its type is the runtime type
 * and its value is the instance itself.
 */
using System;

namespace CardEngine.CardEffect.Triggers
{
	public abstract class CardEffectTriggerBase : ExpressionEngine.IAdditionalVariableInfo
	{
		public System.Type GetVariableType()
		{
			return this.GetType();
		}

		public object GetVariableValue()
		{
			return this;
		}

		public virtual void ResetCore()
		{
			Source = null;
		}
		
		public UnityEngine.ScriptableObject Source { get; set; }
	}
}
