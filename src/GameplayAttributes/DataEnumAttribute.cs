/*
 * Attribute whose value is an int used as an index into a designer-defined list of names, which
 * gives an enum editable as data. It creates the runtime attribute, modifier and condition for
 * that index, and maps an index to its display string. It has no clamp config and no expression
 * support.
 */
using ExpressionEngine;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "attribute", menuName = "QuaneNo/Gameplay Attributes/DataEnum Attribute")]
    public class DataEnumAttribute : ValueAttribute<int>
    {
        /// <summary>
        /// Ordered names, where a stored int value selects validValues[value]. Reordering entries
        /// changes which name existing values refer to.
        /// </summary>
        public string[] validValues;

        public override IRuntimeAttribute CreateRuntimeAttribute(AttributesComponent attributesComponent, GenericValue baseValue)
        {
            return new DataEnumRuntimeAttribute(attributesComponent, this, baseValue.GetValue<int>());
        }

        public override Modifier CreateModifier()
        {
            return new DataEnumModifier(this, 0);
        }

        public override Condition CreateCondition()
        {
            return new DataEnumCondition(this);
        }

        /// <summary>
        /// No clamping is offered, because the value is an index rather than a numeric quantity.
        /// </summary>
        public override bool HasClampConfig => false;

        public override BaseExpression CreateExpression<TExpressionContext>()
        {
            // Returns null because enum values are not built from expressions, which matches
            // DataEnumModifier.SupportExpression being false.
            return null;
        }

        /// <summary>
        /// The value must be a valid index into validValues, otherwise the array access throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string GetValueAsString(int value)
        {
            return validValues[value];
        }

        /// <summary>
        /// Rejects lists containing an empty entry or a repeated name. An empty entry is reported
        /// in preference to duplicates. Each extra occurrence is listed, so ["a","b","a","a"]
        /// yields "Duplicates found: a,a".
        /// </summary>
        bool ValidateValueList(string[] valueList, ref string errorMessage)
        {
            var duplicates = "";

            bool foundEmpty = false;
            HashSet<string> hashset = new HashSet<string>();
            foreach (var s in valueList)
            {
                if (s == "") foundEmpty = true;
                else if (hashset.Add(s) == false)
                {
                    if(duplicates == "")
                    {
                        duplicates += s;
                    }
                    else
                    {
                        duplicates += "," + s;
                    }

                }
            }

            if(foundEmpty)
            {
                errorMessage = "You have empty string the valid values";
                return false;
            }

            if (duplicates != "")
            {
                errorMessage = "Duplicates found: " + duplicates;
                return false;
            }

            return true;
        }
    }
}
