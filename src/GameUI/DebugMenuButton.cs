/*
 * Turns the Button on the same object into an open/close switch for the debug menu window, opening
 * it at the button's position.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
    public class DebugMenuButton : MonoBehaviour
    {
        private Button debugMenuButton;
        private void Start()
        {
            if (TryGetComponent(out debugMenuButton))
            {
                debugMenuButton.onClick.AddListener(OnDebugMenuClick);
            }
            else
                Debug.LogError("Couln't find a Button component");
        }

        private void OnDebugMenuClick()
        {
            // When no debug manager is found, the click does nothing.
            EVROLIN.DebugGUI.DebugGUIManager debugMgr = GameManagers.GetManager<EVROLIN.DebugGUI.DebugGUIManager>();
            if (debugMgr)
            {
                if (debugMgr.IsWindowOpen<EVROLIN.DebugGUI.DebugMenuWindow>())
                {
                    debugMgr.CloseWindow<EVROLIN.DebugGUI.DebugMenuWindow>();
                    return;
                }
                // The y passed is the screen height minus the button's y, so it counts down from
                // the top when the position is in screen pixels.
                debugMgr.OpenWindow<EVROLIN.DebugGUI.DebugMenuWindow>(debugMenuButton.transform.position.x, Screen.height - debugMenuButton.transform.position.y);
            }
        }
    }
}
