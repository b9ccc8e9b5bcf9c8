using UnityEngine;
using ExpressionEngine;

namespace GameplayAttributes
{
    // helper class to serialize a modifier with its smart string token
    [System.Serializable]
    internal class SerializedModifierWithSmartStringToken<TExpressionContext> where TExpressionContext : ExpressionContextBase
    {
        /// <summary>
        /// The modifier whose value the token exposes.
        /// </summary>
        public SerializedModifierWithExpression<TExpressionContext> modifier;
        /// <summary>
        /// The token under which the modifier's value appears in smart strings.
        /// </summary>
        public string modifierValueToken;
    }
}
