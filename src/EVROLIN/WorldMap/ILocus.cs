using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    /// <summary>A point of the world map around which sectors are kept active.</summary>
    public interface ILocus
    {
        Vector3 Position { get; }
        string Name { get; }
        int Radius { get; }
        int DiscoveringRadius { get; }
        bool DiscoverSectors { get; }
        bool SpawnEncounters { get; }
        Sector GetActualSector();
        /// <summary>
        /// Takes a set owned by the caller to fill, so one set can gather the sectors of several
        /// loci.
        /// </summary>
        void GetLocusSectors(HashSet<Sector> sectors);
    }
}
