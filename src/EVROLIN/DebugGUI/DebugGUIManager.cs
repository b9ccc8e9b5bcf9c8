/*
 * Awake creates one instance of each registered window type and Start restores their saved state.
 * Every frame, Update runs the open windows, and OnGUI draws them all under a uniform scale
 * matrix. The windows list is the shared state: DebugMenuWindow reads it through Windows, and the
 * generic Open, Close and IsOpen calls find a window in it by type. IsBlockingRaycast converts a
 * screen point into the scaled GUI space before asking each window whether it covers the point.
 */
using System;
using System.Collections.Generic;
using EVROLIN.Save;
using UnityEngine;

namespace EVROLIN.DebugGUI
{
    // Holds the registered debug windows, draws the open ones and tells the input whether they cover a screen point.
    // Shown only while the cheats are active.
    class DebugGUIManager : MonoBehaviour
    {
        /// <summary>
        /// Awake creates one window per key through Activator.CreateInstance, so each class here
        /// needs a public parameterless constructor. The generic accessors find only the types
        /// listed here.
        /// </summary>
        private static readonly Dictionary<Type, WindowTypes> windowTypes = new()
        {
            { typeof(DebugMenuWindow), WindowTypes.Menu },
            { typeof(DebugLogWindow), WindowTypes.Log },
            { typeof(DebugWorldmapWindow), WindowTypes.Worldmap },
            { typeof(DebugManagersWindow), WindowTypes.Managers },
        };

        /// <summary>
        /// OnGUI multiplies drawing by this factor and IsBlockingRaycast divides screen coordinates
        /// by it, so both work in the same space.
        /// </summary>
        [SerializeField] private float scale = 1f;

        private readonly List<DebugWindow> windows = new();

        public IReadOnlyList<DebugWindow> Windows => windows;

        private static bool Visible => GameSettings.ActiveSave != null && GameSettings.ActiveSave.cheats.cheatsActive;

        private void Awake()
        {
            foreach (var type in windowTypes.Keys)
            {
                var window = (DebugWindow)Activator.CreateInstance(type);
                window.Initialize(this);
                windows.Add(window);
            }
        }

        private void Start()
        {
            // Restoring happens in Start, once Awake has created every window.
            DebugWindow.TryRestoreWindow<DebugMenuWindow>(this);
            DebugWindow.TryRestoreWindow<DebugLogWindow>(this);
            DebugWindow.TryRestoreWindow<DebugWorldmapWindow>(this);
            DebugWindow.TryRestoreWindow<DebugManagersWindow>(this);
        }

        public WindowTypes GetWindowType(Type type)
        {
            // Unregistered types give Invalid, the enum's first value (0).
            return windowTypes.TryGetValue(type, out var windowType) ? windowType : WindowTypes.Invalid;
        }

        public void OpenWindow<T>(float x, float y) where T : DebugWindow, new()
        {
            GetWindow<T>().Open(x, y);
        }

        public void CloseWindow<T>() where T : DebugWindow
        {
            GetWindow<T>().Close();
        }

        public bool IsWindowOpen<T>() where T : DebugWindow
        {
            return GetWindow<T>().IsOpen();
        }

        private T GetWindow<T>() where T : DebugWindow
        {
            // Returns the first window that is a T, which includes derived types, or null when
            // none is registered.
            return (T)windows.Find(window => window is T);
        }

        // Screen points start at the bottom left, GUI points at the top left.
        public bool IsBlockingRaycast(Vector2 screenPosition)
        {
            if (!Visible)
                return false;

            float x = screenPosition.x / scale;
            // Example: with scale 2 on a 1080-pixel-high screen, the screen point (400, 1000)
            // becomes the GUI point (200, 40).
            float y = (Screen.height - screenPosition.y) / scale;
            // True as soon as any window reports the point; each window decides for itself,
            // including when it is closed.
            return windows.Exists(window => window.IsBlockingRaycast(x, y));
        }

        private void Update()
        {
            // Unlike drawing, updates of open windows also run while the GUI is hidden.
            foreach (var window in windows)
                if (window.IsOpen())
                    window.DoUpdate();
        }

        private void OnGUI()
        {
            if (!Visible)
                return;

            // Drawing is scaled from the top-left origin; the matrix is reset afterwards so later
            // GUI code draws unscaled.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            foreach (var window in windows)
            {
                // When FitScreen returns false for an open window at this scale, the window is
                // reopened at (0, 0).
                if (window.IsOpen() && !window.FitScreen(scale))
                    window.Open(0f, 0f);
                // DoWindow is called for every window, open or not.
                window.DoWindow();
            }
            GUI.matrix = Matrix4x4.identity;
        }
    }
}
