/*
 * Scales the object uniformly to reflect one gameplay attribute's current value. The value is
 * placed within the minValue to maxValue range and mapped linearly onto minScale to maxScale. The
 * scale is set instantly on enable and tweened over one second whenever the attribute changes,
 * through a listener registered once in Awake.
 */
using DG.Tweening;
using GameplayAttributes;
using UnityEngine;

namespace EVROLIN
{
    public class GameplayAttributesScaler : MonoBehaviour
    {
        [SerializeField] private float minScale = 1;
        [SerializeField] private float maxScale = 2;
        [SerializeField, AttributesProviderPicker(typeof(IAttributesProvider))] private MonoBehaviour attributesProvider;
        [SerializeField] private AttributeDescriptor attributes;
        [SerializeField] private float maxValue = 100;
        [SerializeField] private float minValue = 0;

        private DG.Tweening.Tween tween = null;

        private void Awake()
        {
            if (attributesProvider is IAttributesProvider provider)
            {
                if (provider.AttributesComponent is AttributesComponent attributesComponent)
                {
                    // The listener is only registered when the provider's component is the
                    // concrete AttributesComponent; otherwise the scale only refreshes on enable.
                    attributesComponent.AddCurrentValueChangedListener(attributes, OnAttributeChange);
                }
            }
        }

        private void OnEnable()
        {
            transform.localScale = Vector3.one * ComputeScale();
        }

        private void OnAttributeChange(AttributeDescriptor attributeDescriptor)
        {
            // Killing the running tween first stops two scale tweens from fighting when changes
            // arrive less than a second apart.
            tween?.Kill();
            tween = transform.DOScale(Vector3.one * ComputeScale(), 1).OnComplete(() => tween = null);
        }

        private float ComputeScale()
        {
            var attributeValue = GetAttributeValue();
            // Both lerps clamp, so out-of-range values stick to the end scales; with the defaults,
            // a value of 50 gives t = 0.5 and a scale of 1.5.
            return Mathf.Lerp(minScale, maxScale, Mathf.InverseLerp(minValue, maxValue, attributeValue));
        }

        private float GetAttributeValue()
        {
            if (attributesProvider is IAttributesProvider provider)
            {
                if (attributes is IntAttribute intAttribute)
                {
                    return provider.AttributesComponent.GetCurrentValue(intAttribute);
                }

                if (attributes is FloatAttribute floatAttribute)
                {
                    return provider.AttributesComponent.GetCurrentValue(floatAttribute);
                }
                    
                Debug.LogError($"Unsupported attribute type: {attributes.GetType()}");
            }

            // A missing provider or an unsupported attribute type yields 0, which maps to minScale
            // with the default range.
            return 0;
        }
    }
}
