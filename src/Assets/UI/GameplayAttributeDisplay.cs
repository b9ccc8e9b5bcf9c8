/*
 * Shows one gameplay attribute of an attributes provider through a localized string, filling the
 * attribute name, value and prefix variables and hiding the object by rule.
 * RegisterToAttributesComponent resolves the AttributesComponent from the provider, subscribes to
 * base and/or current value changes, and draws once; each change then reruns UpdateAttribute. Bool
 * attributes only get a colour or strike prefix, while numeric ones get formatted text, with a
 * coloured current value when it differs from the base. The hide flags are tested in order and can
 * deactivate the whole object.
 */
using GameplayAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

internal class GameplayAttributeDisplay : MonoBehaviour
{
    [SerializeField] private bool showBaseValue = true;
    [SerializeField] private bool showCurrentValue = true;
    [SerializeField] private bool hideWhenEqualToZero;
    [SerializeField] private bool hideWhenEqualToOne;
    [SerializeField] private bool hideWhenEqualToOneHundred;
    [SerializeField] private bool hideWhenAttributeDoesntExist;

    [SerializeField] private AttributeDescriptor attribute;
    [SerializeField] [AttributesProviderPicker(typeof(IAttributesProvider))] 
    private MonoBehaviour attributesProvider;
    [SerializeField] private Unit unit;

    LocalizeStringEvent localizeStringEvent;
    AttributesComponent attributesComponent;

    [SerializeField] private string valueVariableName = "value";
    [SerializeField] private string prefixVariableName = "prefix";
    [SerializeField] private string attributeNameVariableName = "attributeName";

    private enum Unit
    {
        None,
        Percentage,
    }

    /// <summary>
    /// Updates the attribute-name variable and the TextMeshPro label from the current descriptor;
    /// the label shows the asset name, not attributeName.
    /// </summary>
    private void OnAttributeDescriptorChanged()
    {
        if (TryGetComponent<LocalizeStringEvent>(out var localEvent))
        {
            if (attribute)
                localEvent.StringReference.Add(attributeNameVariableName, attribute.attributeName);
            else
                localEvent.StringReference.Remove(attributeNameVariableName);
        }

        if (TryGetComponent<TextMeshProUGUI>(out var tmp))
        {
            tmp.text = attribute ? attribute.name : "no attribute set";
        }
    }

    /// <summary>
    /// Listeners are removed from any earlier component first, so calling this more than once does
    /// not stack subscriptions.
    /// </summary>
    public void RegisterToAttributesComponent()
    {
        if (attributesComponent)
        {
            attributesComponent.RemoveBaseValueChangedListener(OnAttributeChanged);
            attributesComponent.RemoveCurrentValueChangedListener(OnAttributeChanged);
        }
        
        if (attributesProvider is IAttributesProvider attributesProvider_)
        {
            // The as cast gives null when the provider's component is not an AttributesComponent,
            // and then nothing is registered.
            attributesComponent = attributesProvider_.AttributesComponent as AttributesComponent;
        }

        if (attribute != null && attributesComponent != null)
        {
            if (hideWhenAttributeDoesntExist && !attributesComponent.HasAttribute(attribute))
            {
                gameObject.SetActive(false);
                return;
            }

            // Requires a LocalizeStringEvent on the same object, because UpdateAttribute writes to
            // it without a null check.
            localizeStringEvent = GetComponent<LocalizeStringEvent>();
            localizeStringEvent.StringReference.Add(attributeNameVariableName, attribute.attributeName);
            
            if (showBaseValue)
                attributesComponent.AddBaseValueChangedListener(OnAttributeChanged);

            if (showCurrentValue)
                attributesComponent.AddCurrentValueChangedListener(OnAttributeChanged);

            UpdateAttribute();
        }
    }

    void Start()
    {
        RegisterToAttributesComponent();
    }

    void OnAttributeChanged(AttributeDescriptor attributeDescriptor)
    {
        UpdateAttribute();
    }

    /// <summary>
    /// Branches on the base value's underlying type: bools only get a prefix, and every other type
    /// is treated as a number and formatted.
    /// </summary>
    void UpdateAttribute()
    {
        string ApplyUnit(string value)
        {
            if (unit == Unit.Percentage)
                return $"{value}%";
            return value;
        }

        var baseValue = attributesComponent.GetBaseValue(attribute);
        var currentValue = attributesComponent.GetCurrentValue(attribute);


        if (baseValue.GetUnderlyingType() == typeof(bool))
        {
            bool display;
            string prefix = "";

            // When both values are shown and differ, the attribute is always displayed; a current
            // true is prefixed green, and a current false is green with strikethrough. For bools,
            // hideWhenEqualToZero means false and hideWhenEqualToOne means true.
            if (showCurrentValue && showBaseValue && currentValue.GetValue<bool>() != baseValue.GetValue<bool>())
            {
                display = true;
                if (currentValue.GetValue<bool>())
                {
                    prefix = "<color=green>";
                }
                else
                {
                    prefix = "<color=green><s>";
                }
            }
            else if (showBaseValue && hideWhenEqualToZero && !baseValue.GetValue<bool>())
                display = false;
            else if (showBaseValue && hideWhenEqualToOne && baseValue.GetValue<bool>())
                display = false;
            else if (showCurrentValue && hideWhenEqualToZero && !currentValue.GetValue<bool>())
                display = false;
            else if (showCurrentValue && hideWhenEqualToOne && currentValue.GetValue<bool>())
                display = false;
            else
                display = true;

            // Only the prefix variable is set for bools, so the wording comes from the localized
            // string itself.
            localizeStringEvent.StringReference.Add(prefixVariableName, new StringVariable { Value = prefix });
            localizeStringEvent.StringReference.RefreshString();
            gameObject.SetActive(display);
        }
        else
        {
            bool display;

            // The first matching check wins, so a difference between base and current overrides
            // every hide flag; with hideWhenEqualToZero, base 0 and current 0 hides, while base 0
            // and current 5 shows.
            if (showCurrentValue && showBaseValue && currentValue != baseValue)
                display = true;
            else if (showBaseValue && hideWhenEqualToZero && baseValue.GetValueAsFloat() == 0)
                display = false;
            else if (showBaseValue && hideWhenEqualToOne && baseValue.GetValueAsFloat() == 1)
                display = false;
            else if (showBaseValue && hideWhenEqualToOneHundred && baseValue.GetValueAsFloat() == 100)
                display = false;
            else if (showCurrentValue && hideWhenEqualToZero && currentValue.GetValueAsFloat() == 0)
                display = false;
            else if (showCurrentValue && hideWhenEqualToOne && currentValue.GetValueAsFloat() == 1)
                display = false;
            else if (showCurrentValue && hideWhenEqualToOneHundred && currentValue.GetValueAsFloat() == 100)
                display = false;
            else
                display = true;

            if (display)
            {
                string text = null;
                // Example: with Percentage, base 10 and current 12 give "10%
                // (<color=green>12%</color>)", and a lower current value is red.
                if (showCurrentValue && showBaseValue && currentValue != baseValue)
                {
                    var colorStr = currentValue > baseValue ? "green" : "red";
                    var baseValueStr = ApplyUnit(attribute.GetLocalizedValue(baseValue));
                    var currentValueStr = ApplyUnit(attribute.GetLocalizedValue(currentValue));
                    text = $"{baseValueStr} (<color={colorStr}>{currentValueStr}</color>)";
                }
                else if (showCurrentValue)
                {
                    text = ApplyUnit(attribute.GetLocalizedValue(currentValue));
                }
                else if (showBaseValue)
                {
                    text = ApplyUnit(attribute.GetLocalizedValue(baseValue));
                }

                // The value variable is only refreshed when displayed, so a hidden object keeps
                // its previous text.
                localizeStringEvent.StringReference.Add(valueVariableName, new StringVariable { Value = text });
                localizeStringEvent.StringReference.RefreshString();
            }

            // Deactivating the object does not remove the listeners registered in
            // RegisterToAttributesComponent.
            gameObject.SetActive(display);
        }
    }

    public void CollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
    {
        attribute.CollectHelpData(helpDatas);
    }
}
