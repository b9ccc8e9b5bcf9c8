// Stand-in for UnityEngine (core module): Debug, logging to the console with a hook for listeners.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        /// <summary>Raised for every message logged: (message, stack trace, type), as Unity's Application.logMessageReceived.</summary>
        public static event Action<string, string, LogType> MessageLogged;

        public static bool isDebugBuild { get; set; } = true;

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception == null ? "Null" : $"{exception.GetType().Name}: {exception.Message}", exception?.StackTrace ?? "");

        /// <summary>Pauses the editor in Unity; here it only notes the request.</summary>
        public static void Break() => Write(LogType.Log, "Debug.Break()", "");

        private static void Write(LogType type, string message, string stackTrace)
        {
            string prefix = type switch
            {
                LogType.Warning => "[Warning] ",
                LogType.Error => "[Error] ",
                LogType.Exception => "[Exception] ",
                LogType.Assert => "[Assert] ",
                _ => ""
            };
            Console.Out.WriteLine(stackTrace.Length > 0 ? $"{prefix}{message}\n{stackTrace}" : prefix + message);
            MessageLogged?.Invoke(message, stackTrace, type);
        }
    }
}
