/*
 * Wraps a UniqueId128 so card descriptors can be compared and hashed by value: ==, !=, Equals and
 * GetHashCode all defer to the wrapped id, and ToString prints it.
 */
using System;
using UnityEngine;

namespace CardEngine
{
    [Serializable]
    public struct CardDescriptorId : ICustomUniqueId
    {
        
        [SerializeField] private UniqueId128 id;
        public UniqueId128 Id { get => id; set => id = value; }

        public override string ToString()
        {
            return id.ToString();
        }

        public static bool operator ==(CardDescriptorId lhs, CardDescriptorId rhs)
        {
            return lhs.id == rhs.id;
        }
 
        public static bool operator !=(CardDescriptorId lhs, CardDescriptorId rhs)
        {
            return !(lhs == rhs);
        }
        
        public override readonly bool Equals(object obj)
        {
            // Boxed values of any other type, including a bare UniqueId128, compare unequal.
            if (obj is CardDescriptorId d)
            {
                return this == d;
            }
            return false;
        }
        
        public override readonly int GetHashCode()
        {
            return id.GetHashCode();
        }
    }
}
