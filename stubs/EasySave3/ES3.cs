// Stand-in for Easy Save 3 (ES3): keys read from the default save file (JSON object of key -> value) in Application.persistentDataPath.
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class ES3
{
    private static JObject ReadFile()
    {
        var path = Path.Combine(Application.persistentDataPath, "SaveFile.es3");
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    public static bool KeyExists(string key) => ReadFile().ContainsKey(key);

    public static T Load<T>(string key)
    {
        if (!ReadFile().TryGetValue(key, out var value)) throw new InvalidOperationException($"Key \"{key}\" was not found in the save file.");
        return value.ToObject<T>();
    }
}

/// <summary>Marks a field that Easy Save does not save.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class ES3NonSerializableAttribute : Attribute
{
}
