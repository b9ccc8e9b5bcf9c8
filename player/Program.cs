using System;
using System.IO;
using System.Linq;
using System.Text;
using EVROLIN;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Player
{
    /// <summary>
    /// The host's part: creates the boot object with the game's start class, runs frames and does what a hand on mouse
    /// and keyboard would, from typed commands (standard input, or the file named as the first argument):
    /// frames N | click PATH (or the label of a debug GUI control) | key NAME | select X Y | drag FROM TO | drag X1 Y1 X2 Y2 | type PATH TEXT | tree | quit
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            Boot();
            return Run(input, Console.Out);
        }

        public static GameObject Boot()
        {
            var boot = new GameObject("GameManagers");
            boot.AddComponent<GameManagers>();
            return boot;
        }

        /// <summary>Runs the commands until quit or the end of the input; returns the exit code.</summary>
        public static int Run(TextReader input, TextWriter output)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                var space = line.IndexOf(' ');
                var command = space < 0 ? line : line.Substring(0, space);
                var argument = space < 0 ? "" : line.Substring(space + 1).Trim();
                switch (command)
                {
                    case "quit":
                        return 0;
                    case "frames":
                        PlayerLoopRunner.RunFrames(int.Parse(argument));
                        break;
                    case "click":
                        // A UI object by its path, else a control of the immediate-mode (debug) GUI by its label.
                        var target = Find(argument);
                        if (target != null)
                            Report(output, line, InputStandIn.Click(target));
                        else if (GUI.Record.Any(shown => shown.Contains(argument)))
                            GUI.Click(argument);
                        else
                            Report(output, line, false);
                        PlayerLoopRunner.RunFrame();
                        break;
                    case "key":
                        Report(output, line, InputStandIn.PressKey(argument));
                        PlayerLoopRunner.RunFrame();
                        break;
                    case "select":
                        var xy = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(float.Parse).ToArray();
                        InputStandIn.Select(new Vector2(xy[0], xy[1]));
                        PlayerLoopRunner.RunFrame();
                        break;
                    case "drag" when argument.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: 4 } numbers && numbers.All(n => float.TryParse(n, out _)):
                        var points = numbers.Select(float.Parse).ToArray();
                        DragOnScreen(new Vector2(points[0], points[1]), new Vector2(points[2], points[3]));
                        break;
                    case "drag":
                        var paths = argument.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                        Report(output, line, paths.Length == 2 && InputStandIn.Drag(Find(paths[0]), Find(paths[1])));
                        PlayerLoopRunner.RunFrame();
                        break;
                    case "type":
                        var typed = argument.Split(' ', 2);
                        Report(output, line, InputStandIn.Type(Find(typed[0]), typed.Length > 1 ? typed[1] : ""));
                        PlayerLoopRunner.RunFrame();
                        break;
                    case "tree":
                        output.Write(Tree());
                        break;
                    default:
                        output.WriteLine($"unknown command: {command}");
                        break;
                }
            }
            return 0;
        }

        /// <summary>The Select action held from one screen point to another: pressed at the first, moved there across frames, released.</summary>
        private static void DragOnScreen(Vector2 from, Vector2 to)
        {
            const int steps = 5;
            for (int i = 0; i <= steps + 1; i++)
            {
                var position = Vector2.Lerp(from, to, Math.Min(i, steps) / (float)steps);
                InputStandIn.SetPointer(position);
                InputStandIn.SendAction("Select", position);
                PlayerLoopRunner.RunFrame();
            }
            InputStandIn.SendAction("Select", null);
            PlayerLoopRunner.RunFrame();
        }

        private static void Report(TextWriter output, string line, bool done)
        {
            if (!done)
                output.WriteLine($"nothing to do: {line}");
        }

        /// <summary>An active object by its hierarchy path from a scene root, names separated by '/'.</summary>
        public static GameObject Find(string path)
        {
            var names = path.Split('/');
            var current = SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == names[0]);
            for (int i = 1; i < names.Length && current != null; i++)
            {
                GameObject next = null;
                foreach (Transform child in current.transform)
                    if (child.gameObject.activeSelf && child.name == names[i]) { next = child.gameObject; break; }
                current = next;
            }
            return current;
        }

        /// <summary>The active hierarchy, one object a line, with the screen point of its collider's centre and the texts that its UI shows.</summary>
        public static string Tree()
        {
            var builder = new StringBuilder();
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
                Append(builder, root.transform, 0);
            foreach (var shown in GUI.Record)
                builder.Append("GUI ").AppendLine(shown);
            return builder.ToString();
        }

        private static void Append(StringBuilder builder, Transform transform, int depth)
        {
            if (!transform.gameObject.activeSelf)
                return;
            builder.Append(' ', depth * 2).Append(transform.name);
            var collider = transform.GetComponent<Collider>();
            var onScreen = collider != null && Camera.main != null ? Camera.main.WorldToScreenPoint(collider.bounds.center) : Vector3.zero;
            if (onScreen.z > 0)
                builder.Append($" @({onScreen.x:0},{onScreen.y:0})");
            var text = transform.GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(text.text))
                builder.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            builder.AppendLine();
            foreach (Transform child in transform)
                Append(builder, child, depth + 1);
        }
    }
}
