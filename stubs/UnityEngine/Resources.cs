// Stand-in for UnityEngine core: Resources (assets read from JSON files next to the program), TextAsset and JsonUtility.
//
// Resources.Load(path) reads <program folder>/Resources/<path>.json (src/Resources/**/*.json is copied there); an asset is loaded once
// and cached, so the same path is the same object. A missing file gives null. Two forms:
//  - an asset (ScriptableObject or another engine object): {"$type":"Namespace.TypeName", "name":"optional", "field": value, ...}
//  - a prefab (a GameObject tree, kept out of the scene as an inactive template until Instantiate'd):
//    {"name":"Root", "active":true, "layer":0, "tag":"Untagged", "localPosition":{"x":0,"y":0,"z":0}, "localEulerAngles":{...}, "localScale":{...},
//     "components":[{"$type":"Namespace.TypeName", "enabled":true, "field": value, ...}], "children":[ <same form> ]}
//    A component of a Transform subtype (e.g. UnityEngine.RectTransform) replaces the object's Transform.
// Field values, filled as Unity's serializer fills them (public and [SerializeField] fields, private ones of base classes too; a field of a
// stand-in type may also be set through a writable property of that name; missing strings, lists and serializable classes are made empty):
//  - numbers, strings, booleans; enums by name ("A, B" for flags) or number; structs as objects {"x":1,"y":2} or arrays [1,2]; lists and arrays as arrays;
//  - a [Serializable] class as an object; a [SerializeReference] (or abstract/interface) field as {"$type":"Namespace.TypeName", ...};
//  - a reference to another asset: {"$asset":"Path/To/Asset"} (a component type takes that prefab's component);
//  - a reference inside the same prefab: {"$ref":"Child/Sub"} ("" is the root) with "component":"TypeName" to pick a component
//    (else the field's type decides: GameObject, Transform or the first component of that type);
//  - an engine object made inline (a sprite, a material, a nested ScriptableObject): {"$type":"UnityEngine.Sprite", "name":"icon", ...}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        private static readonly string[] TransformKeys = { "localPosition", "localRotation", "localEulerAngles", "localScale" };

        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            var asset = type == typeof(TextAsset) ? LoadText(path) : LoadAsset(path);
            if (asset == null) return null;
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();

        // Forgotten assets count as destroyed, so that what still holds one (a static settings instance) loads it again.
        internal static void ClearCache()
        {
            foreach (var asset in cache.Values) asset.destroyed = true;
            cache.Clear();
        }

        private static TextAsset LoadText(string path)
        {
            if (cache.TryGetValue("text:" + path, out var cached)) return (TextAsset)cached;
            var file = new[] { ".txt", ".json", ".bytes" }.Select(e => Path.Combine(Root, path + e)).FirstOrDefault(File.Exists);
            if (file == null) return null;
            var asset = new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
            cache["text:" + path] = asset;
            return asset;
        }

        private static Object LoadAsset(string path)
        {
            if (cache.TryGetValue(path, out var cached)) return cached;
            var file = Path.Combine(Root, path + ".json");
            if (!File.Exists(file)) return null;
            var json = JObject.Parse(File.ReadAllText(file));
            var name = Path.GetFileName(path);
            if (json["$type"] != null)
            {
                var type = Cloner.FindType((string)json["$type"]) ?? throw new InvalidOperationException($"Resources {path}: unknown type {(string)json["$type"]}");
                return Make(type, json, path, name, a => cache[path] = a);
            }
            return BuildPrefab(json, path, name, a => cache[path] = a);
        }

        /// <summary>An engine object (not a GameObject) filled from JSON; ScriptableObjects get Awake/OnEnable once filled.</summary>
        internal static Object Make(Type type, JObject json, string source, string name = null, Action<Object> register = null)
        {
            var asset = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.Create(type) : (Object)Cloner.CreateObject(type);
            asset.name = name ?? type.Name;
            register?.Invoke(asset);
            new JsonReader(source, true).Fill(asset, json);
            if (asset is ScriptableObject so) ScriptableObject.Awaken(so);
            return asset;
        }

        private static GameObject BuildPrefab(JObject json, string source, string name, Action<Object> register)
        {
            var pending = new List<(object target, JObject json)>();
            var root = BuildNode(json, null, pending, source);
            root.name = name;
            register(root);
            var reader = new JsonReader(source, true) { root = root };
            foreach (var (target, data) in pending) reader.Fill(target, data);
            return root;
        }

        private static GameObject BuildNode(JObject node, Transform parent, List<(object, JObject)> pending, string source)
        {
            var go = new GameObject((string)node["name"] ?? "GameObject", true);
            if (parent != null) go.transform.SetParent(parent, false);
            go.SetActive((bool?)node["active"] ?? true);
            go.layer = (int?)node["layer"] ?? 0;
            go.tag = (string)node["tag"] ?? "Untagged";
            if (node["components"] is JArray components)
                foreach (JObject c in components)
                {
                    var type = Cloner.FindType((string)c["$type"]);
                    // As Unity does for a script that is not in the build: a warning, and the object without it.
                    if (type == null || !typeof(Component).IsAssignableFrom(type)) Debug.LogWarning($"Resources {source}: the referenced script {(string)c["$type"]} on {go.name} is missing");
                    else pending.Add((go.CreateComponent(type), c));
                }
            var transformData = new JObject(node.Properties().Where(p => TransformKeys.Contains(p.Name)));
            if (transformData.HasValues) pending.Add((go.transform, transformData));
            if (node["children"] is JArray children)
                foreach (JObject child in children) BuildNode(child, go.transform, pending, source);
            return go;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) => this.text = text;
        public string text { get; }
        public override string ToString() => text;
    }

    /// <summary>Public and [SerializeField] fields to and from JSON.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : Write(obj, 0).ToString(prettyPrint ? Formatting.Indented : Formatting.None);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var o = Cloner.CreateObject(type);
            new JsonReader("JsonUtility", false).Fill(o, JObject.Parse(json));
            return o;
        }

        private static JToken Write(object v, int depth)
        {
            switch (v)
            {
                case null: return JValue.CreateNull();
                case string s: return new JValue(s);
                case Enum e: return new JValue(Convert.ToInt64(e));
                case Object o: return new JObject { ["instanceID"] = o.GetInstanceID() };
                case IList list: return new JArray(list.Cast<object>().Select(x => Write(x, depth + 1)));
            }
            if (v.GetType().IsPrimitive) return new JValue(v);
            var obj = new JObject();
            if (depth > 10) return obj;
            foreach (var f in Cloner.SerializedFields(v.GetType())) obj[f.Name] = Write(f.GetValue(v), depth + 1);
            return obj;
        }
    }
}
