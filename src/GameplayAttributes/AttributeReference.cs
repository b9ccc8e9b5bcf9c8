using System;
using UnityEngine;
using EVROLIN;
using Random = System.Random;

namespace GameplayAttributes
{
    /// <summary>
    /// Unique handle for a modifier. This is used when calling <see cref="RuntimeAttribute.RemoveModifier"/>.
    /// 
    /// As this is a struct, whenever you remove a modifier, you should also clear this, so that you can call AddModifier again.
    /// 
    /// For preview situations (<see cref="PreviewConfig.perModifierOverwrites"/>), a new ModifierID is created anyways even if
    /// previewUniqueIdsMapToStaticIds is true, since you may have more than one modifer of one type if you use preview situations.
    /// </summary>
    [Serializable]
    public struct ModifierID : ICustomUniqueId
    {
        [SerializeField] private UniqueId128 id;

        public UniqueId128 Id
        {
            get => id;
            set => id = value;
        }

        public static ModifierID Generate()
        {
            return ICustomUniqueId.Generate<ModifierID>();
        }

        /// <summary>
        /// Equality and GetHashCode both depend only on the wrapped ID; keep them in step if the
        /// struct gains fields.
        /// </summary>
        public static bool operator ==(ModifierID lhs, ModifierID rhs)
        {
            return lhs.id == rhs.id;
        }

        public static bool operator !=(ModifierID lhs, ModifierID rhs)
        {
            return !(lhs == rhs);
        }

        public override readonly bool Equals(object obj)
        {
            if (obj is ModifierID modifierID)
            {
                return this == modifierID;
            }

            return false;
        }

        public override readonly int GetHashCode()
        {
            return id.GetHashCode();
        }

        public override readonly string ToString()
        {
            return id.ToString();
        }
    }

    /// <summary>
    /// Created by <see cref="RuntimeAttribute.AddModifier"/> and returned to you. Needed for removing a modifier, see <see cref="ModifierID"/>.
    /// </summary>
    public class ModifierReference
    {
        /// <summary>
        /// Unique ID for this Modifier reference. Can be used to find a certain modifier (for example a currently working battle ability).
        /// </summary>
        [SerializeField] private ModifierID modifierID;

        private RuntimeModifier rtModifier;

        public ModifierReference(RuntimeModifier rtModifier)
        {
            this.rtModifier = rtModifier;
            // Each reference gets a fresh ID when constructed, and equality and hashing use only
            // that ID, so two references to the same runtime modifier are still unequal.
            modifierID = GameplayAttributes.ModifierID.Generate();
        }

        #region Overrides

        /// <summary>
        /// Two nulls compare equal; a null on the right is handled by Equals.
        /// </summary>
        public static bool operator ==(ModifierReference modifier1, ModifierReference modifier2)
        {
            if (modifier1 is null)
            {
                return modifier2 is null;
            }

            return modifier1.Equals(modifier2);
        }

        public static bool operator !=(ModifierReference modifier1, ModifierReference modifier2)
        {
            return !(modifier1 == modifier2);
        }

        public override bool Equals(object obj)
        {
            // The exact type check means an instance of a derived type never equals a base
            // instance, even with the same ID.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            return modifierID == ((ModifierReference)obj).modifierID;
        }

        public override int GetHashCode()
        {
            return modifierID.GetHashCode();
        }

        #endregion

        #region Properties

        public Modifier Modifier
        {
            // Throws if no runtime modifier has been set.
            get { return rtModifier.modifier; }
        }

        public ModifierID ModifierID
        {
            get { return modifierID; }
        }

        /// <summary>
        /// Replacing the runtime modifier keeps the ID, so the reference still compares equal and
        /// hashes the same in any dictionary holding it.
        /// </summary>
        public void SetRuntimeModifier(RuntimeModifier rtModifier)
        {
            this.rtModifier = rtModifier;
        }

        public RuntimeModifier RtModifier
        {
            get { return rtModifier; }
        }

        public override string ToString()
        {
            return modifierID.ToString();
        }

        #endregion
    }
}
