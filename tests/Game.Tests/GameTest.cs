using System;
using System.IO;
using EVROLIN.Save;
using UnityEngine;
using Xunit;

// The engine stand-in and the game keep static state (the scene, the managers, the settings): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Each test starts from an empty scene and a save folder of its own.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string saveFolder = Path.Combine(Path.GetTempPath(), "GameTests", Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH", saveFolder);
            PlayerLoopRunner.Reset();
            // The same island each run: the map's seed comes from Unity's random numbers.
            UnityEngine.Random.InitState(1);
            // A new program reads its saves from the (empty) save folder.
            RunSaveData.Load();
            GlobalSaveData.Load();
            IslandSaveData.Load();
            GameSettings.Load();
        }

        public virtual void Dispose()
        {
            PlayerLoopRunner.Reset();
            if (Directory.Exists(saveFolder))
                Directory.Delete(saveFolder, true);
        }

        /// <summary>What the player does at its start: the boot object with GameManagers, then frames.</summary>
        protected static void Boot(int frames = 2)
        {
            Player.Program.Boot();
            PlayerLoopRunner.RunFrames(frames);
        }
    }
}
