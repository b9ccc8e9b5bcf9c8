/*
 * Tests whether an object-reference attribute is currently set or unset on a component.
 */
using UnityEngine;

namespace GameplayAttributes
{
    [System.Serializable]
    public class SOCondition<T> : Condition where T : ScriptableObject
    {
        [SerializeField]
        private SOAttribute<T> attribute;
        [SerializeField]
        private bool value;

        public SOCondition(SOAttribute<T> attribute, T value = default)
        {
            // Only the nullness of the argument is kept: passing any asset means the attribute
            // must be set, and default means it must be null.
            this.value = value != null;
            this.attribute = attribute;
        }

        public override bool IsTrue(IAttributesComponent attributesComponent)
        { 
            return (attributesComponent.GetCurrentValue<T>(attribute) != null) == value;
        }
    }
}
