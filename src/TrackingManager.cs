using System;
using UnityEngine;

/// <summary>Counts what the player does (kept from one session to the next) for the help notifications that read it.</summary>
public class TrackingManager : MonoBehaviour
{
    public enum TrackingKeys
    {
        ActiveDiscardUsage,
    }

    /// <summary>
    /// A stored key is "Tracking::" plus the enum name, such as "Tracking::ActiveDiscardUsage".
    /// Renaming a member loses its stored count.
    /// </summary>
    private static string PlayerPrefsKey(TrackingKeys key) => "Tracking::" + key;

    public int GetTrackingValue(TrackingKeys key) => PlayerPrefs.GetInt(PlayerPrefsKey(key), 0);

    public void IncrementTrackingValue(TrackingKeys key, int amount)
    {
        PlayerPrefs.SetInt(PlayerPrefsKey(key), GetTrackingValue(key) + amount);
    }
}
