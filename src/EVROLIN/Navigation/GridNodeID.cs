/*
 * Packs a node reference into four bytes: a 16-bit sector id and a 16-bit word whose top bit marks
 * a waypoint and whose low 15 bits hold the id within the sector. Equality, hashing and the
 * invalid sentinel all work on these two raw fields.
 */
using System;
using System.Runtime.InteropServices;

namespace EVROLIN.Navigation
{
    /// <summary>
    /// using System.Runtime.InteropServices; explicit is used here to pack the structure
    /// and avoid memory waste
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct GridNodeID : IEquatable<GridNodeID>
    {
        /// <summary>
        /// Sentinel with both fields set to all ones; IsValid is false only for this exact bit
        /// pattern.
        /// </summary>
        public static GridNodeID invalid = new GridNodeID { rawNodeId = ushort.MaxValue, sectorId = ushort.MaxValue };

        // Used to pack 2 serialized ushort in 1 uint
        [FieldOffset(0)] public ushort sectorId;

        [FieldOffset(2)] private ushort rawNodeId;

        public ushort nodeId
        {
            readonly get => (ushort)(rawNodeId & 0x7FFF);
            // Keeps the waypoint bit and stores only 15 bits, so ids wrap: setting 40000 stores
            // 7232.
            set => rawNodeId = (ushort)((rawNodeId & 0x8000) | (value & 0x7FFF));
        }

        public bool isWaypoint
        {
            readonly get => (rawNodeId & 0x8000) != 0;
            set => rawNodeId = (ushort)(value ? rawNodeId | 0x8000 : rawNodeId & 0x7FFF);
        }

        public GridNodeID(ushort nodeId, ushort sectorId = 0, bool isWaypoint = false)
        {
            // The raw word is zeroed first because the struct's fields must be assigned before the
            // property setters can run; the setters then fill in their bits.
            rawNodeId = 0;
            this.sectorId = sectorId;
            this.isWaypoint = isWaypoint;
            this.nodeId = nodeId;
        }

        public readonly bool IsValid()
        {
            return rawNodeId != ushort.MaxValue || sectorId != ushort.MaxValue;
        }

        public static bool operator == (GridNodeID id1, GridNodeID id2)
        {
            // Compares the raw word including the waypoint bit, so a cell and a waypoint with the
            // same id and sector are different ids.
            return id1.rawNodeId == id2.rawNodeId && id1.sectorId == id2.sectorId;
        }
        
        public static bool operator !=(GridNodeID id1, GridNodeID id2) => !(id1 == id2);

        public override readonly int GetHashCode()
        {
            return rawNodeId.GetHashCode() ^ sectorId.GetHashCode();
        }

        public override readonly bool Equals(object obj)
        {
            if (obj is GridNodeID cellId)
                return cellId == this;
            return false;
        }

        public readonly bool Equals(GridNodeID otherCell) => otherCell == this;

        public override readonly string ToString()
        {
            if (IsValid())
            {
                string waypointString = isWaypoint ? "W" : "C";
                return $"{waypointString}{sectorId}-{nodeId}";
            }
            return "Invalid";
        }
    }
}
