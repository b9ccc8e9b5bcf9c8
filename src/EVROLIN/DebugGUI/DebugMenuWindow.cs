using UnityEngine;

namespace EVROLIN.DebugGUI
{
    // Lists the other registered windows, each with a toggle that opens or closes it.
    class DebugMenuWindow : DebugWindow
    {
        public DebugMenuWindow()
        {
            windowName = "Debug Menu";
        }

        protected override void OnDrawWindow()
        {
            foreach (var window in debugGUIManager.Windows)
            {
                // The menu leaves itself out, so it cannot be closed from its own list.
                if (window == this)
                    continue;

                bool open = GUILayout.Toggle(window.IsOpen(), window.GetWindowType().ToString());
                // Open or Close is called only when the toggle changed, not every frame.
                if (open && !window.IsOpen())
                    window.Open();
                else if (!open && window.IsOpen())
                    window.Close();
            }
        }
    }
}
