/*
 * Empty serializable root shared by the card condition classes; it holds no state.
 */
using System;

namespace CardEngine.CardCondition
{
    [Serializable]
    public abstract class BaseCondition
    {
        
    }
}
