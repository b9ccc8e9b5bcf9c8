// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Controls): button, key and vector controls holding the state the host feeds.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool pressedThisFrame, releasedThisFrame, releaseAtEndOfFrame;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedThisFrame;
        public bool wasReleasedThisFrame => releasedThisFrame;

        /// <summary>Goes down now; with <paramref name="tap"/> it goes up again at the end of the next frame.</summary>
        internal void Press(bool tap)
        {
            isPressed = true;
            pressedThisFrame = true;
            releaseAtEndOfFrame = tap;
        }

        internal void Release()
        {
            isPressed = false;
            releasedThisFrame = true;
        }

        /// <summary>Called after LateUpdate; returns true while the control still has frame state to clear.</summary>
        internal bool EndFrame()
        {
            pressedThisFrame = false;
            releasedThisFrame = false;
            if (releaseAtEndOfFrame)
            {
                releaseAtEndOfFrame = false;
                Release();
            }
            return releasedThisFrame;
        }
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
