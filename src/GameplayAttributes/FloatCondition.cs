/*
 * Float-valued condition that reuses the generic value comparison.
 */
using System;
using UnityEngine;

namespace GameplayAttributes
{
    [Serializable]
    public class FloatCondition : ValueCondition<float>
    {
        public FloatCondition(FloatAttribute attribute, int value = 0) : base(attribute, value)
        {
        }
    }
}
