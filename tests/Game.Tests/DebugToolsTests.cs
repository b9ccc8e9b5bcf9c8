/*
 * Tests the debug tools against the cheats setting: the toolbar's menu button and the keyboard
 * shortcuts act only while cheats are active. The immediate-mode debug windows are checked through
 * the lines the GUI records each frame, such as "Window: Log" or "Toggle: [ ] Log".
 */
using System.Linq;
using EVROLIN;
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    public class DebugToolsTests : GameTest
    {
        private const string DebugMenuButton = "Scene/SceneCanvas/DebugToolbar/DebugMenuButton";

        /// <summary>
        /// Clicks the GUI control with that label, then runs a frame so the record holds what the
        /// next draw shows.
        /// </summary>
        private static void ClickGUI(string label)
        {
            GUI.Click(label);
            PlayerLoopRunner.RunFrame();
        }

        [Fact]
        public void WithCheatsOnTheDebugMenuOpensTheLogWindowWhichShowsTheErrorCount()
        {
            Boot();
            GameSettings.ActiveSave.cheats.cheatsActive = true;

            Assert.True(InputStandIn.Click(Player.Program.Find(DebugMenuButton)));
            PlayerLoopRunner.RunFrame();
            Assert.Contains("Window: Debug Menu", GUI.Record);
            Assert.Contains("Toggle: [ ] Log", GUI.Record);

            Debug.LogError("debug tools test error");
            ClickGUI("Log");
            // Lines from the Log window's title onward; its first three must be the title, the
            // errors label and the count read from LogManager.
            var log = GUI.Record.SkipWhile(line => line != "Window: Log").ToList();
            var errors = GameManagers.GetManager<GameUI.LogManager>().ErrorCount;
            Assert.True(errors > 0);
            Assert.Equal(new[] { "Window: Log", "Label: Errors:", "Label: " + errors }, log.Take(3));
            Assert.Contains("Label: [Error] debug tools test error", log);

            // The toolbar's error counter shows the same count.
            Assert.StartsWith(errors + " error", Text("Scene/SceneCanvas/DebugToolbar/ErrorCount"));
        }

        [Fact]
        public void WithCheatsOffTheDebugGUIDrawsNothingAndShortcutsDoNothing()
        {
            Boot();
            var autoSave = RunSaveData.ActiveSave.autoSave;

            // The button still takes the click with cheats off, yet no window is drawn, and the A
            // shortcut leaves the run's autosave flag as it was.
            Assert.True(InputStandIn.Click(Player.Program.Find(DebugMenuButton)));
            PlayerLoopRunner.RunFrame();
            Assert.DoesNotContain(GUI.Record, line => line.StartsWith("Window:"));
            Assert.True(InputStandIn.PressKey("A"));
            PlayerLoopRunner.RunFrame();
            Assert.Equal(autoSave, RunSaveData.ActiveSave.autoSave);

            GameSettings.ActiveSave.cheats.cheatsActive = true;
            // Turning cheats on shows the menu after one frame with no new click, and A then flips
            // the autosave flag.
            PlayerLoopRunner.RunFrame();
            Assert.Contains("Window: Debug Menu", GUI.Record);
            Assert.True(InputStandIn.PressKey("A"));
            PlayerLoopRunner.RunFrame();
            Assert.Equal(!autoSave, RunSaveData.ActiveSave.autoSave);
        }

        [Fact]
        public void TheManagersWindowShowsTheCardEffectDebuggerWhoseToggleSwitchesTheSetting()
        {
            Boot();
            GameSettings.ActiveSave.cheats.cheatsActive = true;
            InputStandIn.Click(Player.Program.Find(DebugMenuButton));
            PlayerLoopRunner.RunFrame();

            // Managers, then Card Effect Debugger opens its panel; clicking its Active toggle sets
            // the cheats setting, which reveals the Log Effects toggle.
            ClickGUI("Managers");
            ClickGUI("Card Effect Debugger");
            Assert.Contains("Toggle: [ ] Active", GUI.Record);
            ClickGUI("Active");
            Assert.True(GameSettings.ActiveSave.cheats.cardEffectDebugger);
            Assert.Contains("Toggle: [ ] Log Effects", GUI.Record);
        }
    }
}
