/*
 * Asset created from the editor menu that only stores a serialized list of MonstersEncounter
 * entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    [CreateAssetMenu(fileName = "EncountersList", menuName = "Shining Legacy/WorldMap/EncountersList", order = 1)]
    public class EncountersList : ScriptableObject
    {
        public List<MonstersEncounter> encounters;
    }
}
