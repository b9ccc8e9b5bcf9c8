/*
 * Identifies which prefab a GameObject came from using a serialized UniqueId128. PrefabId wraps
 * the id with value equality, PrefabIdentifier stores one on the object, and extension methods let
 * GameObjects and MonoBehaviours be compared or queried, logging an error when the component is
 * missing.
 */
using System;
using UnityEngine;

[Serializable]
public struct PrefabId : ICustomUniqueId
{
    [SerializeField]
    private UniqueId128 id;

    public UniqueId128 Id { get => id; set => id = value; }

    /// <summary>
    /// The operators, Equals and GetHashCode all defer to the wrapped id, so two PrefabIds are
    /// equal and hash alike exactly when their ids are.
    /// </summary>
    public static bool operator ==(PrefabId lhs, PrefabId rhs)
    {
        return lhs.id == rhs.id;
    }

    public static bool operator !=(PrefabId lhs, PrefabId rhs)
    {
        return !(lhs == rhs);
    }

    public override readonly bool Equals(object obj)
    {
        if (obj is PrefabId pid)
        {
            return this == pid;
        }
        return false;
    }

    public override readonly int GetHashCode()
    {
        return id.GetHashCode();
    }
}

public class PrefabIdentifier : MonoBehaviour
{
    [SerializeField]
    protected PrefabId originalPrefabGuid;

    public PrefabId OriginalPrefabGuid { get => originalPrefabGuid; }

    public bool ComparePrefab(GameObject other)
    {
        // A null object compares false; an object without PrefabIdentifier logs an error and also
        // compares false.
        if (other == null)
        {
            return false;
        }
        if (other.TryGetComponent<PrefabIdentifier>(out var prefabId))
        {
            return ComparePrefab(prefabId);
        }
        else
        {
            Debug.LogError("You are trying to compare game object without prefab identifiers");
            return false;
        }
    }

    public bool ComparePrefab(MonoBehaviour other)
    {
        return ComparePrefab(other.gameObject);
    }

    public bool ComparePrefab(PrefabIdentifier other)
    {
        // Compares only the stored ids, so separate instances of the same prefab match.
        return other.originalPrefabGuid == originalPrefabGuid;
    }
}

#region Extensions

public static class PrefabIdentifierExtensions
{
    public static bool ComparePrefab(this GameObject gao, MonoBehaviour otherBehaviour)
    {
        // If the first side is null, the result is true only when the other is also null.
        // Otherwise a null other reaches PrefabIdentifier.ComparePrefab(GameObject), which returns
        // false.
        if (gao == null)
        {
            return otherBehaviour == null;
        }
        return gao.ComparePrefab(otherBehaviour == null ? null : otherBehaviour.gameObject);
    }

    public static bool ComparePrefab(this GameObject gao, GameObject otherGao)
    {
        if (gao.TryGetComponent<PrefabIdentifier>(out var prefabId))
        {
            return prefabId.ComparePrefab(otherGao);
        }
        else
        {
            Debug.LogError("You are trying to compare game object without prefab identifiers");
            return false;
        }
    }

    public static bool ComparePrefab(this MonoBehaviour behaviour, MonoBehaviour otherBehaviour)
    {
        if (behaviour == null)
        {
            return otherBehaviour == null;
        }
        return behaviour.gameObject.ComparePrefab(otherBehaviour == null ? null : otherBehaviour.gameObject);
    }

    public static bool ComparePrefab(this MonoBehaviour behaviour, GameObject otherGao)
    {
        if (behaviour == null)
        {
            return otherGao == null;
        }
        return behaviour.gameObject.ComparePrefab(otherGao);
    }

    public static PrefabId GetPrefabId(this MonoBehaviour behaviour)
    {
        return behaviour.gameObject.GetPrefabId();
    }

    public static PrefabId GetPrefabId(this GameObject gao)
    {
        if (gao.TryGetComponent<PrefabIdentifier>(out var prefabId))
        {
            return prefabId.OriginalPrefabGuid;
        }
        else
        {
            // A missing component logs an error and yields default(PrefabId).
            Debug.LogError($"{gao} does not have a PrefabIdentifier component");
            return default(PrefabId);
        }
    }
}

#endregion
