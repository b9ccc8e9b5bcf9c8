/*
 * Wraps a 128-bit unique id as a serializable key for card instances. Equality and hashing both
 * defer to the wrapped id, so two keys holding the same id are equal and can be used in
 * dictionaries.
 */
using UnityEngine;

namespace CardEngine {
[System.Serializable]
public struct CardInstanceId : ICustomUniqueId {
    // private fields are not serialized by JsonUtility
    [SerializeField] private UniqueId128 id;
    public UniqueId128 Id { get => id; set => id = value; }
    
    public override string ToString() {
        return Id.ToString();
    }

    /// <summary>
    /// Gets a fresh id from the interface's generic helper.
    /// </summary>
    public static CardInstanceId Generate() {
        return ICustomUniqueId.Generate<CardInstanceId>();
    }

    public static bool operator ==(CardInstanceId lhs, CardInstanceId rhs) {
        return lhs.id == rhs.id;
    }
    public static bool operator !=(CardInstanceId lhs, CardInstanceId rhs) {
        return !(lhs == rhs);
    }

    /// <summary>
    /// Only a boxed CardInstanceId can be equal; any other object, including null, returns false.
    /// </summary>
    public override readonly bool Equals(object obj) {
        if (obj is CardInstanceId cardInstanceId)
            return this == cardInstanceId;
        return false;
    }

    public override readonly int GetHashCode() {
        return id.GetHashCode();
    }
}
}
