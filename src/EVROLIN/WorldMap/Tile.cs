/*
 * Holds a tile's top, bottom and decor part objects, any of which may be null.
 */
namespace EVROLIN.WorldMap
{
    using UnityEngine;

    public class Tile : MonoBehaviour
    {
        public GameObject? topPart;
        public GameObject? bottomPart;
        public GameObject? decorPart;
    }
}
