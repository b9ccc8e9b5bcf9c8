/*
 * The counters grow only while the component is enabled, since the log handler is added on enable
 * and removed on disable. Errors, exceptions and failed asserts all count as errors; warnings
 * count apart, and other log types are ignored.
 */
using UnityEngine;

namespace GameUI
{
    /// <summary>Counts the errors and warnings logged since the game started.</summary>
    public class LogManager : MonoBehaviour
    {
        public int ErrorCount { get; private set; }
        public int WarningCount { get; private set; }

        private void OnEnable()
        {
            Debug.MessageLogged += OnMessageLogged;
        }

        private void OnDisable()
        {
            Debug.MessageLogged -= OnMessageLogged;
        }

        private void OnMessageLogged(string message, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                ErrorCount++;
            }
            else if (type == LogType.Warning)
            {
                WarningCount++;
            }
        }
    }
}
