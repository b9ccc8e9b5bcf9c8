/*
 * Serializable biome settings: an integer height range stored as x minimum and y maximum, 0 to 100
 * by default and read as floats, plus summit and valley toggles.
 */
namespace EVROLIN.WorldMap
{
    [System.Serializable]
    internal class BiomeInfo
    {
        public Biome biome;

        public float MinHeight => heightConstraint.x;
        public float MaxHeight => heightConstraint.y;

        [UnityEngine.SerializeField]
        private UnityEngine.Vector2Int heightConstraint = new UnityEngine.Vector2Int(0, 100);

        public bool summit = true;
        public bool valley = true;
    }
}
