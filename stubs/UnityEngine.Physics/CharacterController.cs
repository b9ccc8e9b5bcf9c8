// Stand-in for UnityEngine's CharacterController: a capsule moved by Move(), which slides the transform, stops
// at walls (a ray at mid-height), steps up to stepOffset and lands on the colliders below (rays from the feet).
namespace UnityEngine
{
    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        const float SkinWidth = 0.01f;

        [SerializeField] private float m_Height = 2f;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_StepOffset = 0.3f;

        public float height { get => m_Height; set => m_Height = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float stepOffset { get => m_StepOffset; set => m_StepOffset = value; }

        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        /// <summary>
        /// Ray queries test this box, so the capsule's rounded ends count as solid corners, whereas
        /// Unity tests the real capsule shape.
        /// </summary>
        internal override Bounds LocalBounds => new Bounds(m_Center, new Vector3(m_Radius * 2f, Mathf.Max(m_Height, m_Radius * 2f), m_Radius * 2f));

        int Mask => ~(int)excludeLayers | includeLayers;

        // Colliders of this character (its own hierarchy) and triggers are not obstacles.
        bool Ignore(Collider c) => c.isTrigger || c.transform.IsChildOf(transform);

        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            Vector3 start = transform.position;
            Vector3 position = start;
            float feetOffset = m_Center.y - m_Height * 0.5f;

            var horizontal = new Vector3(motion.x, 0f, motion.z);
            float distance = horizontal.magnitude;
            if (distance > 0f)
            {
                var wallRay = new Ray(position + Vector3.up * (m_Center.y), horizontal);
                var walls = Physics.Cast(wallRay, distance + m_Radius, Mask, QueryTriggerInteraction.Ignore, Ignore);
                if (walls.Count > 0)
                {
                    // Horizontal motion that meets a wall stops short of it and the rest of the
                    // motion is lost, whereas Unity's controller slides that motion along the
                    // wall's surface.
                    distance = Mathf.Max(0f, walls[0].distance - m_Radius - SkinWidth);
                    flags |= CollisionFlags.Sides;
                }
                position += horizontal.normalized * distance;
            }

            float feet = position.y + feetOffset;
            if (motion.y > 0f)
            {
                var ceilingRay = new Ray(position + Vector3.up * (m_Center.y + m_Height * 0.5f), Vector3.up);
                var ceilings = Physics.Cast(ceilingRay, motion.y, Mask, QueryTriggerInteraction.Ignore, Ignore);
                if (ceilings.Count > 0) flags |= CollisionFlags.Above;
                position.y += ceilings.Count > 0 ? Mathf.Max(0f, ceilings[0].distance - SkinWidth) : motion.y;
            }
            else
            {
                float fall = -motion.y;
                var groundRay = new Ray(new Vector3(position.x, feet + m_StepOffset + SkinWidth, position.z), Vector3.down);
                var grounds = Physics.Cast(groundRay, m_StepOffset + SkinWidth * 2f + fall, Mask, QueryTriggerInteraction.Ignore, Ignore);
                if (grounds.Count > 0)
                {
                    position.y = grounds[0].point.y - feetOffset;
                    flags |= CollisionFlags.Below;
                }
                else
                {
                    position.y -= fall;
                }
            }

            transform.position = position;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (position - start) / dt : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            collisionFlags = flags;
            return flags;
        }
    }
}
