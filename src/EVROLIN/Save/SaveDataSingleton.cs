using System;

namespace EVROLIN.Save
{
    /// <summary>
    /// A save data of which one instance is active at a time, stored by <see cref="SaveSystemManager"/> under the name of its type.
    /// The active save is read from the save file on first use; null when nothing was saved.
    /// </summary>
    [Serializable]
    public abstract class SaveDataSingleton<T> where T : SaveDataSingleton<T>, new()
    {
        private static T activeSave;
        /// <summary>
        /// True once Load, CreateNew or Delete has run, so a null active save is not read again on
        /// each access.
        /// </summary>
        private static bool loaded;

        public int buildNumber;
        public bool autoSave = true;

        /// <summary>
        /// The type name is the file key: renaming the class leaves older saves unread.
        /// </summary>
        public static string Key => typeof(T).Name;

        public static T ActiveSave
        {
            get
            {
                if (!loaded)
                {
                    Load();
                }
                return activeSave;
            }
        }

        protected virtual bool CheckBuildNumber => true;

        protected virtual void OnBeforeSave()
        {
            buildNumber = BuildInfo.BuildNumber;
        }

        protected virtual void OnPostLoad()
        {
        }

        public static bool HasSaveData() => SaveSystemManager.HasKey(Key);

        /// <summary>Makes a new active save (not written until saved).</summary>
        public static T CreateNew()
        {
            // Set first so a later ActiveSave keeps this unsaved instance instead of loading the
            // file.
            loaded = true;
            activeSave = new T();
            activeSave.OnPostLoad();
            return activeSave;
        }

        /// <summary>Reads the active save back from the save file; null when there is none or it was made by another build.</summary>
        public static T Load()
        {
            loaded = true;
            activeSave = SaveSystemManager.Read<T>(Key);
            if (activeSave != null && activeSave.CheckBuildNumber && activeSave.buildNumber != BuildInfo.BuildNumber)
            {
                UnityEngine.Debug.LogWarning($"{Key} was saved by build {activeSave.buildNumber}, not {BuildInfo.BuildNumber}: ignored");
                activeSave = null;
            }
            // OnPostLoad runs only for a save that was kept.
            activeSave?.OnPostLoad();
            return activeSave;
        }

        /// <summary>Saves the active save if it has auto save on.</summary>
        public static void AutoSave()
        {
            // Unlike ForceSave, nothing is made or written when no save is active.
            if (ActiveSave != null && ActiveSave.autoSave)
            {
                ForceSave();
            }
        }

        /// <summary>Saves the active save (made first if there is none).</summary>
        public static void ForceSave()
        {
            var save = ActiveSave ?? CreateNew();
            save.OnBeforeSave();
            SaveSystemManager.Write(Key, save);
        }

        /// <summary>Forgets the active save and removes it from the save file.</summary>
        public static void Delete()
        {
            loaded = true;
            activeSave = null;
            SaveSystemManager.DeleteKey(Key);
        }
    }
}
