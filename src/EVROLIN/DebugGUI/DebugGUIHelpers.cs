/*
 * Lays out one-row GUILayout pieces for the debug windows: label rows, an editable int row,
 * bullets, indents and a memory-size formatter.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.DebugGUI
{
    // Small GUILayout building blocks used by the debug GUI windows.
    public static class Helpers
    {
        public static void LabelField<T>(string label, T value)
        {
            // Collections of strings go to the overload that joins them with commas, so a list
            // prints as "a, b, c".
            if (value is IEnumerable<string> values && value is not string)
            {
                LabelField(label, values);
                return;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{label}:");
            GUILayout.FlexibleSpace();
            // A null value is shown as the text "null".
            GUILayout.Label(value?.ToString() ?? "null");
            GUILayout.EndHorizontal();
        }

        public static void LabelField(string label, IEnumerable<string> values)
        {
            LabelField(label, string.Join(", ", values));
        }

        public static int IntField(string label, int value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{label}:");
            string text = GUILayout.TextField(value.ToString());
            GUILayout.EndHorizontal();
            // Text that does not parse keeps the previous value. Since the field is redrawn from
            // that value each frame, typing a lone "-" or clearing the field snaps it back.
            return int.TryParse(text, out int result) ? result : value;
        }

        public static void BulletPoint(string text)
        {
            GUILayout.Label($"• {text}");
        }

        /// <summary>
        /// Each call opens a horizontal and a vertical group and must be matched by one EndIndent,
        /// which closes them in reverse order.
        /// </summary>
        public static void BeginIndent(float indent = 12f)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(indent);
            GUILayout.BeginVertical();
        }

        public static void EndIndent()
        {
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        public static string ConvertMemoryUsedToString(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int unit = 0;
            // Divides by 1024 until the value is under 1024 or the unit is GB; for example, 1536
            // becomes 1.5 KB, and 2 TB shows as 2048 GB.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // "0.##" shows at most two decimals and drops trailing zeros, so 1.50 prints as 1.5.
            return $"{size:0.##} {units[unit]}";
        }
    }
}
