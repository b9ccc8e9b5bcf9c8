/*
 * Holds runtime modifiers grouped by attribute id in a serializable dictionary that starts empty;
 * AddModifier appends to the list for an id and Clear drops every group.
 */
using System;
using System.Collections.Generic;

namespace GameplayAttributes
{
    [Serializable]
    public class AttributesSaveData
    {
        public Dictionary<AttributeId, List<RuntimeModifier>> modifiers =
            new Dictionary<AttributeId, List<RuntimeModifier>>();

        public void Clear()
        {
            this.modifiers.Clear();
        }

        public void AddModifier(AttributeId uniqueID, RuntimeModifier modifier)
        {
            // Creates the list the first time an id is seen, so later modifiers for that id append
            // in call order and duplicates are kept.
            if (!this.modifiers.ContainsKey(uniqueID))
            {
                this.modifiers[uniqueID] = new List<RuntimeModifier>();
            }

            this.modifiers[uniqueID].Add(modifier);
        }
    }
}
