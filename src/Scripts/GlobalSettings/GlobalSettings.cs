/*
 * Lazily loaded singleton asset that bundles the game's settings assets and exposes each one
 * through a static property. The first read of Instance loads the asset named GameSettings from
 * Resources. If that asset is absent, it logs an error and creates an empty instance in memory,
 * whose settings references are then null. Every static accessor goes through Instance, so
 * whichever accessor is read first triggers the load.
 */
using CardEngine;
using GameplayAttributes;
using EVROLIN;
using EVROLIN.Progression;
using UnityEngine;

[ExecuteInEditMode]
public class GlobalSettings : ScriptableObject
{
    private static GlobalSettings instance;

    [SerializeField] private GlobalSettingsSO settings;
    [SerializeField] private GameplayAttributesSettings gameplayAttributesSettings;
    [SerializeField] private CardEngineSettings cardEngineSettings;
    [SerializeField] private GameplaySettings gameplaySettings;
    [SerializeField] private HelpSettings helpSettings;
    [SerializeField] private UISettings uiSettings;
    [SerializeField] private ProgressionSettings progressionSettings;

    public static GlobalSettings Instance
    {
        get
        {
            if (instance == null)
            {
                instance = Resources.Load<GlobalSettings>("GameSettings");
                if (instance == null)
                {
                    Debug.LogError("GameSettings asset not found. A blank one has been created.");
                    instance = CreateInstance<GlobalSettings>();
                }
            }

            return instance;
        }
    }

    /// <summary>
    /// Only reports whether an instance is already cached and never loads one, so it stays false
    /// until some accessor has run.
    /// </summary>
    public static bool IsReady()
    {
        return instance != null;
    }

    public static GlobalSettingsSO Settings
    {
        get { return Instance.settings; }
    }

    public static GameplayAttributesSettings GameplayAttributes
    {
        get { return Instance.gameplayAttributesSettings; }
    }

    public static CardEngineSettings CardEngine
    {
        get { return Instance.cardEngineSettings; }
    }

    public static GameplaySettings GameplaySettings
    {
        get { return Instance.gameplaySettings; }
    }

    public static HelpSettings HelpSettings
    {
        get { return Instance.helpSettings; }
    }

    public static UISettings UISettings
    {
        get { return Instance.uiSettings; }
    }

    public static ProgressionSettings ProgressionSettings
    {
        get { return Instance.progressionSettings; }
    }
}
