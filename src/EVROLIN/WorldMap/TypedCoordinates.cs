/*
 * Defines integer x/z grid coordinates tagged with an empty marker type, so sector, tile and
 * local-tile coordinates become distinct types that cannot be mixed. Equality and hashing use both
 * components. Ordering compares x first, then z. Conversion to Unity vectors is implicit,
 * conversion back from Vector2Int is explicit, and (int.MinValue, int.MinValue) serves as the
 * invalid value.
 */
using System;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    public class TypedCoordinateTag {}
    public sealed class SectorCoordinates : TypedCoordinateTag {}
    public sealed class TileCoordinates : TypedCoordinateTag {}
    public sealed class LocalTileCoordinates : TypedCoordinateTag {}

    [System.Serializable]
    public struct TypedCoordinates<Tag>: IComparable, IEquatable<TypedCoordinates<Tag>> where Tag: TypedCoordinateTag
    {
        public int x, z;

        public static TypedCoordinates<Tag> invalid = new TypedCoordinates<Tag>(int.MinValue, int.MinValue);
        /// <summary>
        /// Both components must equal int.MinValue to count as invalid, so a coordinate with only x
        /// at that value is still valid.
        /// </summary>
        public readonly bool IsValid() { return (this != invalid); }

        public TypedCoordinates(int x, int z)
        {
            this.x = x;
            this.z = z;
        }
        
        public static implicit operator Vector2Int(TypedCoordinates<Tag> coordinate)
        {
            return new Vector2Int(coordinate.x, coordinate.z);
        }

        public static implicit operator Vector2(TypedCoordinates<Tag> coordinate)
        {
            return new Vector2(coordinate.x, coordinate.z);
        }

        /// <summary>
        /// The coordinate lies on the ground plane, so y is always 0 and z maps to world z.
        /// </summary>
        public static implicit operator Vector3(TypedCoordinates<Tag> coordinate)
        {
            return new Vector3(coordinate.x, 0, coordinate.z);
        }

        public static explicit operator TypedCoordinates<Tag>(Vector2Int vector)
        {
            // Vector2Int's y becomes z, the inverse of the Vector2Int conversion above.
            return new TypedCoordinates<Tag>(vector.x, vector.y);
        }

        public override bool Equals(object obj)
        {
            if (obj is TypedCoordinates<Tag>)
            {
                var other = (TypedCoordinates<Tag>)obj;
                return (Equals(other));
            }
            return false;
        }

        public readonly bool Equals(TypedCoordinates<Tag> other)
        {
            return (x == other.x && z == other.z);
        }

        public override readonly int GetHashCode()
        {
            return HashCode.Combine(x, z);
        }

        /// <summary>
        /// Lexicographic ordering: (2,9) sorts before (3,0) because x decides first. A value with a
        /// different tag is a different type and throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is TypedCoordinates<Tag>)
            {
                var v = (TypedCoordinates<Tag>)obj;
                if (x < v.x)
                    return -1;
                else if (x > v.x)
                    return 1;
                else if (z < v.z)
                    return -1;
                else if (z > v.z)
                    return 1;
                else
                    return 0;
            }
            else
            {
                throw new ArgumentException("Object is not a TypedCoordinates<Tag>");
            }
        }

        public override readonly string ToString()
        {
            return $"({x},{z})";
        }

        public static bool operator ==(TypedCoordinates<Tag> left, TypedCoordinates<Tag> right)
        {
            return (left.Equals(right));
        }

        public static bool operator !=(TypedCoordinates<Tag> left, TypedCoordinates<Tag> right)
        {
            return !(left.Equals(right));
        }
    }
}
