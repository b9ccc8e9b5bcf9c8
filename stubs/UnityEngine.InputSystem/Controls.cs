// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Controls): button, key and vector controls holding the state the host feeds.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        /// <summary>A tap: down now, up again at the end of the next frame (EndFrame, called after LateUpdate).</summary>
        internal void Press() => isPressed = wasPressedThisFrame = true;

        internal void EndFrame() => isPressed = wasPressedThisFrame = false;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }
}
