using System;

/// <summary>
/// An interface for generic custom unique IDs.
/// To implement:
/// public static T Generate<T>() where T : struct, ICustomUniqueId
/// {
///     var item = new T();
///     item.Id = UniqueId128.Generate();
///     return item;
/// }
/// </summary>
public interface ICustomUniqueId
{

    UniqueId128 Id { get; set; }

    /// <summary>
    /// Makes a T and gives it a freshly generated id. A plain new T() has an empty id.
    /// </summary>
    public static T Generate<T>() where T : struct, ICustomUniqueId
    {
        var instance = new T();
        instance.Id = UniqueId128.Generate();
        return instance;
    }
}

public static class CustomUniqueIdExtensions
{
    /// <summary>
    /// Empty means both halves are zero, as in a default struct.
    /// </summary>
    public static bool IsEmpty<T>(this T uniqueId) where T : ICustomUniqueId
    {
        return uniqueId.Id.IsEmpty;
    }

    public static bool IsSet<T>(this T uniqueId) where T : ICustomUniqueId
    {
        return !uniqueId.Id.IsEmpty;
    }

    /// <summary>
    /// Instance Equals(object) wins for a.Equals(b), so this is reached only as
    /// CustomUniqueIdExtensions.Equals(a, b). Only Id is compared.
    /// </summary>
    public static bool Equals<T>(this T left, T right) where T : ICustomUniqueId
    {
        return left.Id == right.Id;
    }

    public static int CompareTo<T>(this T left, T right) where T : ICustomUniqueId
    {
        return left.Id.CompareTo(right.Id);
    }

    public static bool NotEquals<T>(this T left, T right) where T : ICustomUniqueId
    {
        return left.Id != right.Id;
    }
}

/// <summary>
/// A serializable struct representing a unique 128-bit ID (GUID format).
/// </summary>
[Serializable]
public struct UniqueId128 : IEquatable<UniqueId128>, IComparable<UniqueId128>
{
    // Store the 128-bit GUID as two 64-bit values for serialization
    public ulong High;
    public ulong Low;

    // Constructor for internal use
    public UniqueId128(ulong high, ulong low)
    {
        High = high;
        Low = low;
    }

    // Generate a new GUID and convert it into a UniqueId128
    public static UniqueId128 Generate()
    {
        // Bytes 0–7 of the Guid go to High and bytes 8–15 to Low, in machine byte order.
        var guid = Guid.NewGuid().ToByteArray();
        var high = BitConverter.ToUInt64(guid, 0);
        var low = BitConverter.ToUInt64(guid, 8);
        return new UniqueId128(high, low);
    }

    public bool IsEmpty => High == 0 && Low == 0;

    /// <summary>
    /// Resets to the empty state, which IsEmpty reports.
    /// </summary>
    public void Clear()
    {
        High = 0;
        Low = 0;
    }

    // Overload the equality operator
    public static bool operator ==(UniqueId128 left, UniqueId128 right)
    {
        return left.High == right.High && left.Low == right.Low;
    }

    // Overload the inequality operator
    public static bool operator !=(UniqueId128 left, UniqueId128 right)
    {
        return !(left == right);
    }

    // Override the Equals method to compare UniqueId128 instances
    public override bool Equals(object obj)
    {
        if (obj is UniqueId128 other)
        {
            return this == other;
        }
        return false;
    }

    // Implement the Equals method from IEquatable
    public bool Equals(UniqueId128 other)
    {
        return this == other;
    }

    // Override the GetHashCode method to provide a hash code for the UniqueId128
    public override int GetHashCode()
    {
        // HashCode.Combine is seeded per process, so hash codes must not be stored or shared
        // between runs.
        return HashCode.Combine(High, Low);
    }

    // Implement the CompareTo method from IComparable
    public int CompareTo(UniqueId128 other)
    {
        // Orders by High, then Low, both as unsigned values.
        int highComparison = High.CompareTo(other.High);
        if (highComparison != 0)
        {
            return highComparison;
        }
        return Low.CompareTo(other.Low);
    }

    // Override ToString for easier debugging/logging
    public override string ToString()
    {
        var highBytes = BitConverter.GetBytes(High);
        var lowBytes = BitConverter.GetBytes(Low);

        return
            (string.Format("{0:X8}-", BitConverter.ToUInt32(highBytes, 4)) +
            string.Format("{0:X4}-", BitConverter.ToUInt16(highBytes, 2)) +
            string.Format("{0:X4}-", BitConverter.ToUInt16(highBytes, 0)) +
            string.Format("{0:X4}-", BitConverter.ToUInt16(lowBytes, 6)) +
            string.Format("{0:X12}", BitConverter.ToUInt64(lowBytes, 0)))
                .ToLowerInvariant();
    }
}
