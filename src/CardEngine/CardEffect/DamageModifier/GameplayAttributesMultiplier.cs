/*
 * Multiplies damage by an int or float gameplay attribute read from a chosen provider: the card
 * user, the battle manager, the card's own attributes or the weapon. In Percent mode the value is
 * divided by 100 first. An attribute of any other type logs a message and yields a neutral factor.
 * When a token name is set, the same raw value, rounded, is exposed to preview text.
 */
using System;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect.DamageModifier
{
    [Serializable]
    class GameplayAttributesMultiplier : DamageModifierBase, IBaseDamageModifier
    {
        enum MultiplierType
        {
            Percent,
            Value
        }

        protected enum AttributeProvider
        {
            CardUser,
            BattleManager,
            Card,
            Weapon,
            
        }
        [SerializeField] private AttributeProvider attributeProvider;
        [SerializeField] private AttributeDescriptor attribute;
        [SerializeField] private MultiplierType type = MultiplierType.Value;
        [SerializeField] private string multiplierToken = "";
        
        protected override float OnApply(float damage, CardEffectContext effectContext, PreviewContext previewContext,
            Target target)
        {
            // Example: an attribute value of 50 in Percent mode gives 0.5 and halves the damage;
            // in Value mode it would multiply the damage by 50.
            float multiplier = GetMultiplierValue(effectContext);

            if (type == MultiplierType.Percent)
            {
                multiplier /= 100f;
            }

            return damage * multiplier;
        }

        private T GetValue<T>(CardEffectContext effectContext, ValueAttribute<T> attribute) where T : IEquatable<T>
        {
            switch (attributeProvider)
            {
                case AttributeProvider.CardUser:
                    return effectContext.CardUser.AttributesComponent.GetCurrentValue(attribute);
                case AttributeProvider.BattleManager:
                    return effectContext.BattleManager.AttributesComponent.GetCurrentValue(attribute);
                case AttributeProvider.Card:
                    return effectContext.CardAttributes.GetCurrentValue(attribute);
                case AttributeProvider.Weapon:
                    // Without a weapon the attribute's default value is used in place of a weapon
                    // value.
                    if (effectContext.Weapon is not null)
                    {
                        return effectContext.Weapon.AttributesComponent.GetCurrentValue(attribute);
                    }
                    var value = attribute.GetDefaultValue();
                    return value.GetValue<T>();
            }
            // Reached only for a provider value outside the enum, giving the type default, which
            // is zero for the int and float attributes passed in.
            return default;
        }
        
        private float GetMultiplierValue(CardEffectContext effectContext)
        {
            if (attribute is IntAttribute intAttribute)
            {
                return GetValue(effectContext, intAttribute);
            }
            else if (attribute is FloatAttribute floatAttribute)
            {
                return GetValue(effectContext, floatAttribute);
            }
            
            Debug.Log($"Invalid attribute {this.attribute} used for GameplayAttributesMultiplier ");
            // Neutral fallback: 100 in Percent mode becomes 1 after division, matching the 1 of
            // Value mode.
            return type == MultiplierType.Percent ? 100 : 1; 
        }

        public override void OnPrepareSmartString(CardEffectContext effectContext, PreviewContext previewContext)
        {
            if (multiplierToken is not null && multiplierToken.Length > 0)
            {
                // The token gets the raw attribute value, which is not divided by 100 in Percent
                // mode.
                previewContext?.SetSmartStringArg(multiplierToken, Math.Round(GetMultiplierValue(effectContext)));
            }
        }
    }
}
