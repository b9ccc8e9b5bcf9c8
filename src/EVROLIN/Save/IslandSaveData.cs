using System;
using EVROLIN.WorldMap;

namespace EVROLIN.Save
{
    /// <summary>The island of the run (its seed), kept apart so that it can be played again.</summary>
    [Serializable]
    public class IslandSaveData : SaveDataSingleton<IslandSaveData>
    {
        public WorldSeed seed;

        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            // With no run active, the seed read from the file is written again unchanged.
            if (RunSaveData.ActiveSave != null)
            {
                seed = RunSaveData.ActiveSave.seed;
            }
        }
    }
}
