/*
 * Shows the logged error count in red, or else the warning count in orange when the game settings
 * ask for it, or else empty text. The label is refreshed every frame from LogManager. When a
 * DebugGUIManager exists and the object has a Button, a click opens the debug log window unless it
 * is already open.
 */
using EVROLIN.DebugGUI;
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.UI;

namespace GameUI
{
    public class ErrorCount : MonoBehaviour
    {
        private TMPro.TextMeshProUGUI errorCountTmp;
        private LogManager logManager;
        private DebugGUIManager debugGUIManager;

        // Start is called before the first frame update
        void Start()
        {
            // Both managers are optional. Without a LogManager, Update leaves the text untouched,
            // and without a DebugGUIManager no click handler is added.
            logManager = GameManagers.TryGetManager<LogManager>();
            debugGUIManager = GameManagers.TryGetManager<DebugGUIManager>();

            if (!TryGetComponent(out errorCountTmp))
            {
                Debug.LogError("Couln't find a TextMeshProUGUI component");
            }

            if (debugGUIManager && TryGetComponent<Button>(out var button))
            {
                button.onClick.AddListener(OnClick);
            }
        }

        // Update is called once per frame
        void Update()
        {
            if (logManager)
            {
                if (logManager.ErrorCount > 0)
                {
                    errorCountTmp.color = Color.red;
                    // Appends the plural "s" only for counts above one, so 1 gives "1 error" and 3
                    // gives "3 errors".
                    errorCountTmp.text = $"{logManager.ErrorCount} error";
                    if (logManager.ErrorCount > 1)
                        errorCountTmp.text += "s";
                }
                else if (logManager.WarningCount > 0 && SaveDataSingleton<GameSettings>.ActiveSave != null &&
                         SaveDataSingleton<GameSettings>.ActiveSave.showWarningInTheGameToolbar)
                {
                    // Warnings appear only when there are no errors and the active GameSettings
                    // save enables them in the toolbar.
                    errorCountTmp.color = new Color(1f, 0.5f, 0);
                    errorCountTmp.text = $"{logManager.WarningCount} warning";
                    if (logManager.WarningCount > 1)
                        errorCountTmp.text += "s";
                }
                else
                {
                    // Clearing the text leaves the colour from the last shown state, but empty
                    // text shows no colour anyway.
                    errorCountTmp.text = "";
                }
            }
        }

        private void OnClick()
        {
            if (!debugGUIManager.IsWindowOpen<DebugLogWindow>())
                debugGUIManager.OpenWindow<DebugLogWindow>(250f, 50f);
        }
    }
}
