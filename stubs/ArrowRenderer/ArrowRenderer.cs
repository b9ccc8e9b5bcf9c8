// Stand-in for the Arrow Renderer package (Arrow): a curved arrow drawn between two points; keeps what is set on it.
using UnityEngine;

namespace Arrow
{
    public class ArrowRenderer : MonoBehaviour
    {
        [SerializeField] private float height = 0.5f;
        [SerializeField] private float segmentLength = 0.5f;
        [SerializeField] private Vector3 upwards = Vector3.up;
        [SerializeField] private Vector3 start;
        [SerializeField] private Vector3 end;
        [SerializeField] private Color color = Color.white;

        public void SetPositions(Vector3 start, Vector3 end)
        {
            this.start = start;
            this.end = end;
        }

        public void SetStartPosition(Vector3 position) => start = position;

        public void SetEndPosition(Vector3 position) => end = position;

        public void SetUpwards(Vector3 upwards) => this.upwards = upwards;

        public void SetHeight(float height) => this.height = height;

        public void SetSegmentLength(float length) => segmentLength = length;

        public void SetColor(Color color) => this.color = color;
    }
}
