/*
 * Plain data record for one world-map tile: its grid coordinates, local and world positions,
 * walkability and dressing state, its tile and water objects, its height-map cell, and its spawned
 * dressing objects.
 */
using UnityEngine;
using System.Collections.Generic;

namespace EVROLIN.WorldMap
{
    public class TileHolder
    {
        public int x;
        public int z;

        public Vector3 localPos;
        public Vector3 worldMapPos;

        public bool walkable;
        public bool alreadyDressed;

        public Tile tile;
        public GameObject waterTile;
        public HeightMap.Cell heightMapCell;

        public List<GameObject> dressing = new List<GameObject>();
    }
}
