/*
 * Shows or hides a target GameObject so that its active state follows whether a serialized
 * condition holds on an attributes component. Awake resolves the component from a provider
 * assigned in the inspector. OnEnable applies the current result and subscribes to every attribute
 * the condition reports, and OnDisable removes those same listeners. The object is therefore
 * re-evaluated on each attribute change only while this behaviour is enabled.
 */
using UnityEngine;
using UnityEngine.Events;

namespace GameplayAttributes
{
    public class GameplayAttributeCondition : MonoBehaviour
    {
        [SerializeField]
        [AttributesProviderPicker(typeof(IAttributesProvider))]
        private MonoBehaviour attributesProvider;

        [SerializeField]
        private GameObject targetGameObject;

        [SerializeField]
        private SerializedCondition condition;

        private AttributesComponent attributesComponent;

        private void Awake()
        {
            IAttributesProvider provider = attributesProvider as IAttributesProvider;
            if (provider != null)
            {
                // If the provider's component is not the concrete AttributesComponent, the cast
                // yields null, and the null checks in OnEnable and OnDisable then make this
                // behaviour do nothing.
                attributesComponent = provider.AttributesComponent as AttributesComponent;
            }
        }

        private void OnEnable()
        {
            if (attributesComponent != null && condition != null)
            {
                // Evaluated once up front, because the listeners fire only on later changes.
                targetGameObject.SetActive(condition.IsTrue(attributesComponent));
                foreach(AttributeDescriptor attribute in condition.Attributes)
                {
                    attributesComponent.AddCurrentValueChangedListener(attribute, OnAttributeChange);
                }
            }
        }

        private void OnDisable()
        {
            if(attributesComponent != null && condition != null)
            {
                foreach (AttributeDescriptor attribute in condition.Attributes)
                {
                    attributesComponent.RemoveCurrentValueChangedListener(attribute, OnAttributeChange);
                }
            }
        }

        /// <summary>
        /// The descriptor argument is ignored: a change to any watched attribute re-evaluates the
        /// whole condition.
        /// </summary>
        private void OnAttributeChange(AttributeDescriptor attributeDescriptor)
        {
            targetGameObject.SetActive(condition.IsTrue(attributesComponent));
        }
    }
}
