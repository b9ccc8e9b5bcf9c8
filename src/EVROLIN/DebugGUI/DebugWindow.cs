/*
 * Base class for draggable IMGUI debug windows, each holding a rectangle, an open flag and a
 * packed ID. Initialize binds the window to a DebugGUIManager and asks it for the window type,
 * while DoUpdate and DoWindow are the per-frame entry points. DoWindow draws through
 * GUILayout.Window with an auto-fitted size and stores position and open state in PlayerPrefs
 * under keys built from the concrete type. TryRestoreWindow reads those same keys to reopen a
 * window where it was left. Subclasses add content through the virtual hooks.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace EVROLIN.DebugGUI
{
    /// <summary>
    /// The fields overlap: windowID reads the four bytes that type (offset 0) and instanceID
    /// (offset 2) are written into, so the int ID is formed from both without shifting.
    /// </summary>
    [ StructLayout(LayoutKind.Explicit) ]
    struct WindowID
    {
        [ FieldOffset(0) ] public int          windowID;
        [ FieldOffset(0) ] public WindowTypes type;
        [ FieldOffset(2) ] public short        instanceID;

        /// <summary>
        /// Lets a WindowID be passed straight to GUILayout.Window as its int id.
        /// </summary>
        public static implicit operator int(WindowID id) => id.windowID;
    }

    internal abstract class DebugWindow
    {
        /// <summary>
        /// Starts with a zero rect, an Invalid type and instance 0 until Initialize assigns the
        /// real type.
        /// </summary>
        protected DebugWindow()
        {
            windowRect            = new Rect(0, 0, 0, 0);
            windowId.type         = WindowTypes.Invalid;
            windowId.instanceID   = 0;
        }

        // Get or derive PlayerPrefsKey for this window.
        public static string PlayerPrefsKey<T>(string key) 
        {
            return PlayerPrefsKey(typeof(T), key);
        }
        
        public string PlayerPrefsKey(string key) 
        {
            return PlayerPrefsKey(GetType(), key);
        }

        /// <summary>
        /// Type.ToString gives the namespace-qualified name, e.g.
        /// "EVROLIN.DebugGUI.DebugWorldmapWindow-X". Both overloads end here, so the keys DoWindow
        /// writes match the ones TryRestoreWindow&lt;T&gt; reads.
        /// </summary>
        private static string PlayerPrefsKey(System.Type windowType, string key) 
        {
            return $"{windowType}-{key}";
        }


        // Try to restore a window identified by its type (T). 
        // Reopens the window at its saved position if it was open.
        public static void TryRestoreWindow<T>(DebugGUIManager guiManager) 
        where 
            T : DebugWindow, new()
        {
            // Was restored?
            var wasOpen = PlayerPrefs.HasKey(PlayerPrefsKey<T>("Open")) && 
                          PlayerPrefs.GetInt(PlayerPrefsKey<T>("Open")) > 0;

            // Nothing is restored for a window that was never saved or was closed last time.
            if (!wasOpen)
                return;

            var x      = PlayerPrefs.GetFloat(PlayerPrefsKey<T>("X"));
            var y      = PlayerPrefs.GetFloat(PlayerPrefsKey<T>("Y"));
            guiManager.OpenWindow<T>(x, y);
        }

        public void Initialize(DebugGUIManager debugGUIManager)
        {
            this.debugGUIManager = debugGUIManager;
            windowId.type        = debugGUIManager.GetWindowType(GetType());
        }

        /// <summary>
        /// Strict comparisons mean a point exactly on the border is not blocked; a closed window
        /// never blocks.
        /// </summary>
        public bool IsBlockingRaycast(float x, float y)
        {
            if (!open)
                return false;

            return x > windowRect.xMin && x < windowRect.xMax && y > windowRect.yMin && y < windowRect.yMax;
        }

        public void Close()
        {
            open = false;
        }

        public void Open()
        {
            open = true;
            OnOpen();
        }

        public void Open(float x, float y)
        {
            windowRect.x = x;
            // Negative y is clamped to 0 so the window cannot start above the top edge.
            windowRect.y = Mathf.Max( 0.0f, y );
            Open();
        }

        public bool IsOpen()
        {
            return open;
        }

        public WindowTypes GetWindowType()
        {
            return windowId.type;
        }

        public short GetInstanceId()
        {
            return windowId.instanceID;
        }

        public void DoWindow()
        {
            if (open)
            {
                OnPrepareWindow();

                // Zeroing the size lets GUILayout.Window fit the window to its content each frame.
                windowRect.height = windowRect.width = 0;

                GUI.backgroundColor = backgroundColor;

                // The returned rect includes any drag made this frame, which is why it is stored
                // back before the position is saved.
                windowRect = GUILayout.Window( windowId, windowRect, DrawWindow, windowName );

                // Save window's position into PlayerPrefs.
                PlayerPrefs.SetFloat(PlayerPrefsKey("X"), windowRect.x);
                PlayerPrefs.SetFloat(PlayerPrefsKey("Y"), windowRect.y);
            }

            // Written on every call, even when closed, so a closed window also stays closed on the
            // next restore.
            PlayerPrefs.SetInt(PlayerPrefsKey("Open"), open ? 1 : 0);
        }

        public void DoUpdate()
        {
            OnUpdate();
        }

        /// <summary>
        /// Requires about 20 units of the window's top-left to stay on the scaled screen. Example:
        /// scale 2 on a 1920-wide screen gives 960, so x = 950 fails because 970 &gt; 960.
        /// </summary>
        public bool FitScreen(float scale)
        {
            if (windowRect.x + 20 > Screen.width / scale)
                return false;

            if (windowRect.y + 20 > Screen.height / scale)
                return false;

            if (windowRect.y < 0.0f)
                return false;

            return true;
        }

        private void DrawWindow(int windowID)
        {
            // Makes a 20-unit strip across the top draggable; the 10000 width covers any window
            // width.
            GUI.DragWindow( new Rect(0.0f, 0.0f, 10000.0f, 20.0f) );
            OnDrawWindow();

            GUILayout.Space( 10.0f );

            // The button only clears the flag; no hook runs, unlike Open, which calls OnOpen.
            if (GUILayout.Button( "Close", GUILayout.MinWidth(200f) ))
            {
                open = false;
            }
        }

        /// <summary>
        /// OnPrepareWindow runs before layout while open, OnDrawWindow draws above the Close
        /// button, OnOpen runs after opening, and OnUpdate runs from DoUpdate.
        /// </summary>
        virtual protected void OnPrepareWindow() {}
        virtual protected void OnDrawWindow() { }
        virtual protected void OnOpen() {}
        virtual protected void OnUpdate() {}

        protected DebugGUIManager      debugGUIManager;
        private   Rect                 windowRect;
        protected string               windowName;
        private   WindowID             windowId;
        private   bool                 open;
        private   Color                backgroundColor = new Color(0.1f, 0.1f, 0.1f, 1.0f);
    }
}
