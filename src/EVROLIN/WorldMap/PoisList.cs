/*
 * Asset created from the editor menu that holds a serialized list of POI components.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    [CreateAssetMenu(fileName = "PoiList", menuName = "Shining Legacy/WorldMap/PoiList", order = 1)]
    public class PoisList : ScriptableObject
    {
        public List<POI> pois;
    }
}
