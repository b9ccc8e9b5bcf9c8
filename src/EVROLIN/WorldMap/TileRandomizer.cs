/*
 * Randomizes a tile part's local rotation, scale and position from a caller-supplied
 * System.Random. It applies them in that fixed order, and the auto modes size themselves from a
 * mesh footprint radius against a fixed tile width. UpdateFootprintRadius computes that radius
 * from the mesh vertices and stores it in a serialized field. Randomize then reads the field and
 * scales it by the transform after the scale step. Using the same seed and settings yields the
 * same transform.
 */
using Drawing;
using UnityEngine;
using Helpers;

namespace EVROLIN.WorldMap
{
    public class TileRandomizer : MonoBehaviourGizmos
    {
        /// <summary>
        /// Largest horizontal distance from the mesh origin, in mesh units and before any transform
        /// scale. UpdateFootprintRadius sets it, and zero or less disables both auto modes.
        /// </summary>
        [SerializeField]
        private float unscaledFootprintRadius;

        [SerializeField]
        private Vector3 randomPositionVector3Offset = Vector3.zero;

        private enum PositionOffsetType
        {
            None,
            Flat,
            FlatSymetrical,
            FlatAuto,
            AllAxis,
        }

        [SerializeField]
        private PositionOffsetType randomOffset;

        [SerializeField]
        private float randomPositionSymetricalOffset;
        [SerializeField]
        private Offset randomPositionOffset;

        [System.Serializable]
        private struct Offset
        {
            public float x;
            public float z;
        }

        /// <summary>
        /// The explicit numbers are the values Unity stores for this serialized enum, so
        /// renumbering would change what saved objects select.
        /// </summary>
        private enum ScaleType
        {
            None = 0,
            Uniform = 1,
            UniformMaxAuto = 3, // The max is computed using footprint
            NonUniform = 2
        }

        private bool Test()
        {
            return true;
        }

        private bool ValidateFreeRotation()
        {
            if (randomRotation != RotationType.FreeRotation)
            {
                return true;
            }

            if (randomMaxRotation.x == 0.0f && randomMaxRotation.z == 0.0f)
            {
                return true;
            }

            var hasScaleWarning = randomScale == ScaleType.UniformMaxAuto;
            var hasPositionWarning = randomOffset == PositionOffsetType.FlatAuto;

            return hasScaleWarning || hasPositionWarning;
        }

        /// <summary>
        /// Passes when a radius is set, or when there is no MeshFilter to compute one from.
        /// </summary>
        private bool ValidateFootprintRadius()
        {
            return unscaledFootprintRadius > 0.0f || !TryGetComponent<MeshFilter>(out _);
        }

        /// <summary>
        /// Uses the larger of the x and z scales. For example, a radius of 0.5 with scale (1.2, 1,
        /// 0.8) gives 0.6.
        /// </summary>
        private float ScaledFootprintRadius => unscaledFootprintRadius * Mathf.Max(this.transform.localScale.x, this.transform.localScale.z);

        [SerializeField]
        private ScaleType randomScale;

        [SerializeField]
        private Vector3 randomMinScale = Vector3.one;
        [SerializeField]
        private Vector3 randomMaxScale = Vector3.one;

        [SerializeField]
        private float randomMinUniformScale = 1.0f;
        [SerializeField]
        private float randomMaxUniformScale = 1.0f;

        private enum RotationType
        {
            None,
            FreeRotation,
            NinetyDegreesStepAroundYAxis
        }
        [SerializeField]
        private RotationType randomRotation;

        [SerializeField]
        private Vector3 randomMaxRotation = Vector3.zero;

        /// <summary>
        /// Fixed tile width. Both auto modes use half of it (1.0) as the room available around the
        /// origin.
        /// </summary>
        private float GetTileSize()
        {
            return 2.0f;
        }

        public void Randomize(System.Random random)
        {
            var tileSize = GetTileSize();
            if (randomRotation == RotationType.NinetyDegreesStepAroundYAxis)
            {
                // Next(0, 4) yields 0 to 3, so the result is 0, 90, 180 or 270 degrees around y.
                transform.localEulerAngles = new Vector3(0, 90 * random.Next(0, 4), 0);
            }
            else if (randomRotation == RotationType.FreeRotation)
            {
                // Each axis gets an angle between 0 and its maximum in randomMaxRotation.
                transform.localEulerAngles = Helpers.Random.GetRandomVector3Between(random, Vector3.zero, randomMaxRotation);
            }

            if (randomScale == ScaleType.Uniform || randomScale == ScaleType.UniformMaxAuto)
            {
                var minScale = randomMinUniformScale;
                var maxScale = randomMaxUniformScale;

                if (randomScale == ScaleType.UniformMaxAuto)
                {
                    if (unscaledFootprintRadius > 0.0f)
                    {
                        var radius = unscaledFootprintRadius;
                        // Uses the unscaled radius because this step chooses the scale. For
                        // example, radius 0.8 gives max 1.25, and min is lowered to max if it is
                        // larger.
                        maxScale = tileSize / 2.0f / radius;
                        minScale = Mathf.Min(maxScale, minScale);
                    }
                    else
                    {
                        Debug.LogError($"No Foot print radius set in {gameObject.name}, UniformMaxAuto will be ignored");
                        minScale = maxScale = 1.0f;
                    }
                }

                // A 1-to-1 range leaves the existing scale untouched rather than forcing it to
                // one.
                if (minScale != 1.0 || maxScale != 1.0f)
                {
                    var scale = Helpers.Random.RandomRange(random, minScale, maxScale);
                    transform.localScale = new Vector3(scale, scale, scale);
                }
            }
            else if (randomScale == ScaleType.NonUniform)
            {
                if (randomMinScale != Vector3.one || randomMaxScale != Vector3.one)
                {
                    // One interpolation factor serves all three axes, so x, y and z move together
                    // between the two vectors rather than independently.
                    transform.localScale = Vector3.Lerp(randomMinScale, randomMaxScale, (float)random.NextDouble());
                }
            }

            if (randomOffset != PositionOffsetType.None)
            {
                if (randomOffset == PositionOffsetType.FlatAuto)
                {
                    if (unscaledFootprintRadius > 0.0f)
                    {
                        // Read after the scale step, so the offset room shrinks as the part is
                        // scaled up.
                        var radius = ScaledFootprintRadius;

                        if (!float.IsNaN(radius))
                        {
                            // For example, a scaled radius of 0.6 leaves 0.4, so x and z each
                            // shift within ±0.4.
                            var extraSpace = tileSize / 2.0f - radius;
                            if (extraSpace > 0.0f)
                            {
                                Vector3 offset = new Vector3(extraSpace, 0.0f, extraSpace);

                                transform.localPosition += Helpers.Random.GetRandomVector3Between(random, -offset, offset);
                                // Returns early because the position is the last step. When there
                                // is no spare room or the radius is NaN, control falls to the
                                // switch below, which maps FlatAuto to zero, so no offset is
                                // applied.
                                return;
                            }
                        }
                    }
                    else
                    {
                        Debug.LogError($"No Foot print radius set in {gameObject.name}, FlatAuto will be ignored");
                        return;
                    }
                }

                Vector3 offset2 = randomOffset switch
                {
                    PositionOffsetType.AllAxis => randomPositionVector3Offset,
                    PositionOffsetType.Flat => new Vector3(randomPositionOffset.x, 0, randomPositionOffset.z),
                    PositionOffsetType.FlatSymetrical => new Vector3(randomPositionSymetricalOffset, 0, randomPositionSymetricalOffset),
                    _ => Vector3.zero,
                };

                if (offset2 != Vector3.zero)
                {
                    transform.localPosition += Helpers.Random.GetRandomVector3Between(random, -offset2, offset2);
                }
            }
        }

        public void UpdateFootprintRadius()
        {
            if (TryGetComponent(out MeshFilter meshFilter))
            {
                float maxRadius = 0;

                // Only vertices with y in [0, 4) count, so geometry above or below that band does
                // not widen the footprint. If no vertex falls in the band, the result is 0.
                foreach (var vertex in meshFilter.sharedMesh.vertices)
                {
                    if (vertex.y < 4.0f && vertex.y >= 0.0f)
                    {
                        var radius = new Vector2(vertex.x, vertex.z).magnitude;
                        if (radius > maxRadius)
                        {
                            maxRadius = radius;
                        }
                    }
                }

                unscaledFootprintRadius = maxRadius;
            }
            else
            {
                // The stored radius is left unchanged when there is no MeshFilter.
                Debug.LogError($"No MeshFilter found in {gameObject.name}. Can't compute the footprint.");
            }
        }
    }
}
