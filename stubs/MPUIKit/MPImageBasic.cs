// Stand-in for Modern Procedural UI Kit (MPUIKIT): a procedural image; only its stroke width is kept.
using UnityEngine;
using UnityEngine.UI;

namespace MPUIKIT
{
    public class MPImageBasic : Image
    {
        [SerializeField] private float strokeWidth;

        public float StrokeWidth { get => strokeWidth; set => strokeWidth = value; }
    }
}
