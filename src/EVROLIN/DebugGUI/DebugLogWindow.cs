/*
 * The constructor subscribes to Debug.MessageLogged, and the window keeps a rolling buffer of
 * formatted messages. OnDrawWindow lists that buffer below the LogManager counters whenever that
 * manager is registered.
 */
using System.Collections.Generic;
using GameUI;
using UnityEngine;

namespace EVROLIN.DebugGUI
{
    // Shows the error and warning counts of the LogManager and the last messages logged.
    class DebugLogWindow : DebugWindow
    {
        private const int MAX_MESSAGES = 50;

        private readonly List<string> messages = new();

        public DebugLogWindow()
        {
            windowName = "Log";
            Debug.MessageLogged += OnMessageLogged;
        }

        private void OnMessageLogged(string message, string stackTrace, LogType type)
        {
            // Once the owning manager is null or destroyed, the handler unsubscribes itself and
            // drops the message.
            if (debugGUIManager == null)
            {
                Debug.MessageLogged -= OnMessageLogged;
                return;
            }

            messages.Add($"[{type}] {message}");
            // Drops the oldest entry so at most MAX_MESSAGES remain: the 51st message pushes out
            // the first.
            if (messages.Count > MAX_MESSAGES)
                messages.RemoveAt(0);
        }

        protected override void OnDrawWindow()
        {
            var logManager = GameManagers.TryGetManager<LogManager>();
            if (logManager != null)
            {
                Helpers.LabelField("Errors", logManager.ErrorCount);
                Helpers.LabelField("Warnings", logManager.WarningCount);
            }

            foreach (var message in messages)
                GUILayout.Label(message);

            if (GUILayout.Button("Clear"))
                messages.Clear();
        }
    }
}
