// Stand-in for Legs Animator (FIMSpace.FProceduralAnimation): procedural legs; keeps the state its user sets.
using UnityEngine;

namespace FIMSpace.FProceduralAnimation
{
    public class LegsAnimator : MonoBehaviour
    {
        public bool IsMoving { get; private set; }
        public bool IsGrounded { get; private set; } = true;
        public Vector3 DesiredMovementDirection { get; private set; }

        public void User_SetIsMoving(bool moving) => IsMoving = moving;

        public void User_SetIsGrounded(bool grounded) => IsGrounded = grounded;

        public void User_SetDesiredMovementDirection(Vector3 direction) => DesiredMovementDirection = direction;

        /// <summary>The legs are placed at once at the new position.</summary>
        public void User_Teleport(Vector3 position) { }
    }
}
