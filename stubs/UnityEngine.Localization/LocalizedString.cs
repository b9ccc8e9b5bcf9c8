// Stand-in for the Unity Localization package: LocalizedString, table references, locales and string tables.
// String tables are data: Resources/Localization/<TableName>.json next to the program (AppContext.BaseDirectory),
// and Resources/Localization/<localeCode>/<TableName>.json for a locale of its own (its entries override the root table, the "en" fallback); each file is one flat JSON object
//   { "KEY": "text with {smart} {0} arguments", ... }
// An entry is formatted with SmartFormat: named placeholders from the string's persistent variables, then its arguments.
// A missing table or entry yields the key itself.
// In serialized data a LocalizedString is { "m_TableReference": { "m_TableCollectionName": "Table" },
//   "m_TableEntryReference": { "m_Key": "KEY" }, "m_LocalVariables": [ { "name": "x", "variable": <IVariable> } ] }.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SmartFormat;
using SmartFormat.Core.Extensions;
using SmartFormat.Core.Settings;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference
    {
        public enum Type { Empty, Name }

        [SerializeField] private string m_TableCollectionName;

        public string TableCollectionName => m_TableCollectionName;
        public Type ReferenceType => string.IsNullOrEmpty(m_TableCollectionName) ? Type.Empty : Type.Name;

        public static implicit operator TableReference(string name) => new TableReference { m_TableCollectionName = name };
        public override string ToString() => m_TableCollectionName;
    }

    [Serializable]
    public struct TableEntryReference
    {
        public enum Type { Empty, Name }

        [SerializeField] private string m_Key;

        public string Key => m_Key;
        public Type ReferenceType => string.IsNullOrEmpty(m_Key) ? Type.Empty : Type.Name;

        public static implicit operator TableEntryReference(string key) => new TableEntryReference { m_Key = key };
        public override string ToString() => m_Key;
    }

    /// <summary>A string table read from its JSON file.</summary>
    public class StringTable
    {
        static readonly Dictionary<string, StringTable> s_Loaded = new Dictionary<string, StringTable>();
        readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        public string TableCollectionName { get; private set; }

        public static StringTable Load(string localeCode, string tableName)
        {
            string cacheKey = localeCode + "/" + tableName;
            if (s_Loaded.TryGetValue(cacheKey, out var table)) return table;
            string root = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization");
            // The root table is the fallback ("en"); a locale's own table overrides its entries.
            foreach (var path in new[] { Path.Combine(root, tableName + ".json"), Path.Combine(root, localeCode ?? "", tableName + ".json") })
            {
                if (!File.Exists(path)) continue;
                table ??= new StringTable { TableCollectionName = tableName };
                foreach (var property in JObject.Parse(File.ReadAllText(path)).Properties())
                    table.entries[property.Name] = property.Value.ToString();
            }
            s_Loaded[cacheKey] = table;
            return table;
        }

        public bool TryGetEntry(string key, out string text) => entries.TryGetValue(key, out text);
    }
}

namespace UnityEngine.Localization
{
    using UnityEngine.Localization.Tables;

    [Serializable]
    public class VariableNameValuePair
    {
        public string name;
        [SerializeReference] public IVariable variable;
    }

    [Serializable]
    public class LocalizedString : IDictionary<string, IVariable>, IVariable
    {
        public delegate void ChangeHandler(string value);

        [SerializeField] private TableReference m_TableReference;
        [SerializeField] private TableEntryReference m_TableEntryReference;
        [SerializeField] private List<VariableNameValuePair> m_LocalVariables = new List<VariableNameValuePair>();

        [NonSerialized] ChangeHandler changeHandlers;
        [NonSerialized] bool listeningToLocale;

        public LocalizedString() { }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference
        {
            get => m_TableReference;
            set { m_TableReference = value; RefreshString(); }
        }

        public TableEntryReference TableEntryReference
        {
            get => m_TableEntryReference;
            set { m_TableEntryReference = value; RefreshString(); }
        }

        public bool IsEmpty => m_TableReference.ReferenceType == TableReference.Type.Empty
                               || m_TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;

        /// <summary>Arguments passed to the smart string (after the persistent variables).</summary>
        public IList<object> Arguments { get; set; }

        /// <summary>Raised with the current text when a handler is added, then on each refresh or locale change.</summary>
        public event ChangeHandler StringChanged
        {
            add
            {
                changeHandlers += value;
                WatchAll();
                if (!listeningToLocale)
                {
                    LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
                    listeningToLocale = true;
                }
                value(GetLocalizedString());
            }
            remove
            {
                changeHandlers -= value;
                if (changeHandlers == null && listeningToLocale)
                {
                    LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
                    listeningToLocale = false;
                }
            }
        }

        void OnLocaleChanged(Locale locale) => RefreshString();

        public bool RefreshString()
        {
            if (changeHandlers == null) return false;
            changeHandlers(GetLocalizedString());
            return true;
        }

        public string GetLocalizedString() => GetLocalizedString(Arguments);

        public string GetLocalizedString(IList<object> arguments)
        {
            if (IsEmpty) return string.Empty;
            return LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference, arguments, this);
        }

        object IVariable.GetSourceValue() => GetLocalizedString();

        // Persistent variables: the dictionary of named values that smart placeholders resolve against.
        VariableNameValuePair Find(string key) => m_LocalVariables.Find(p => p.name == key);

        void OnVariableChanged(IVariable variable) => RefreshString();

        [NonSerialized] HashSet<IVariableValueChanged> watched;

        void Watch(IVariable variable, bool on)
        {
            if (variable is not IVariableValueChanged changed) return;
            watched ??= new HashSet<IVariableValueChanged>();
            if (on && watched.Add(changed)) changed.ValueChanged += OnVariableChanged;
            else if (!on && watched.Remove(changed)) changed.ValueChanged -= OnVariableChanged;
        }

        // Variables filled in by the loader are watched once someone listens.
        void WatchAll()
        {
            foreach (var pair in m_LocalVariables) Watch(pair.variable, true);
        }

        public IVariable this[string key]
        {
            get => Find(key)?.variable ?? throw new KeyNotFoundException(key);
            set
            {
                var pair = Find(key);
                if (pair == null) { Add(key, value); return; }
                Watch(pair.variable, false);
                pair.variable = value;
                Watch(value, true);
                RefreshString();
            }
        }

        public void Add(string key, IVariable value)
        {
            // src/ adds the same variable again each time it shows a text (CharacterInformation's "name"): the new value replaces it
            if (Find(key) != null) { this[key] = value; return; }
            m_LocalVariables.Add(new VariableNameValuePair { name = key, variable = value });
            Watch(value, true);
            RefreshString();
        }

        public bool Remove(string key)
        {
            var pair = Find(key);
            if (pair == null) return false;
            Watch(pair.variable, false);
            m_LocalVariables.Remove(pair);
            RefreshString();
            return true;
        }

        public bool TryGetValue(string key, out IVariable value)
        {
            value = Find(key)?.variable;
            return value != null || Find(key) != null;
        }

        public bool ContainsKey(string key) => Find(key) != null;
        public ICollection<string> Keys => m_LocalVariables.ConvertAll(p => p.name);
        public ICollection<IVariable> Values => m_LocalVariables.ConvertAll(p => p.variable);
        public int Count => m_LocalVariables.Count;
        public bool IsReadOnly => false;
        public void Add(KeyValuePair<string, IVariable> item) => Add(item.Key, item.Value);
        public void Clear()
        {
            foreach (var pair in m_LocalVariables) Watch(pair.variable, false);
            m_LocalVariables.Clear();
            RefreshString();
        }
        public bool Contains(KeyValuePair<string, IVariable> item) => Find(item.Key)?.variable == item.Value;
        public void CopyTo(KeyValuePair<string, IVariable>[] array, int arrayIndex)
        {
            foreach (var pair in this) array[arrayIndex++] = pair;
        }
        public bool Remove(KeyValuePair<string, IVariable> item) => Contains(item) && Remove(item.Key);
        public IEnumerator<KeyValuePair<string, IVariable>> GetEnumerator()
        {
            foreach (var pair in m_LocalVariables) yield return new KeyValuePair<string, IVariable>(pair.name, pair.variable);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A language the game can be shown in.</summary>
    public class Locale : ScriptableObject
    {
        [SerializeField] private LocaleIdentifier m_Identifier;
        [SerializeField] private string m_LocaleName;

        public LocaleIdentifier Identifier { get => m_Identifier; set => m_Identifier = value; }
        public string LocaleName { get => m_LocaleName; set { m_LocaleName = value; name = value; } }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.LocaleName = code;
            return locale;
        }

        public override string ToString() => LocaleName;
    }

    [Serializable]
    public struct LocaleIdentifier
    {
        [SerializeField] private string m_Code;
        public LocaleIdentifier(string code) { m_Code = code; }
        public string Code => m_Code;
        public override string ToString() => m_Code;
    }
}

namespace UnityEngine.Localization.Settings
{
    using UnityEngine.Localization.Tables;

    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
        public Locale GetLocale(string code) => Locales.Find(l => l.Identifier.Code == code);
    }

    /// <summary>Looks up and formats table entries for the selected locale.</summary>
    public class LocalizedStringDatabase
    {
        [ThreadStatic] static IDictionary<string, IVariable> s_Variables;
        static SmartFormatter s_Formatter;

        static SmartFormatter Formatter
        {
            get
            {
                if (s_Formatter == null)
                {
                    var settings = new SmartSettings();
                    settings.Formatter.ErrorAction = FormatErrorAction.MaintainTokens;
                    settings.Parser.ErrorAction = ParseErrorAction.MaintainTokens;
                    s_Formatter = Smart.CreateDefaultSmartFormat(settings);
                    s_Formatter.InsertExtension(0, new PersistentVariablesSource());
                }
                return s_Formatter;
            }
        }

        /// <summary>Resolves a placeholder's first selector from the persistent variables of the string being formatted.</summary>
        class PersistentVariablesSource : Source
        {
            public override bool TryEvaluateSelector(ISelectorInfo selectorInfo)
            {
                if (s_Variables == null || selectorInfo.SelectorIndex != 0) return false;
                if (!s_Variables.TryGetValue(selectorInfo.SelectorText, out var variable)) return false;
                selectorInfo.Result = variable?.GetSourceValue();
                return true;
            }
        }

        public string GetLocalizedString(TableReference table, TableEntryReference entry, IList<object> arguments, IDictionary<string, IVariable> variables)
        {
            string key = entry.ToString();
            var stringTable = StringTable.Load(LocalizationSettings.SelectedLocale?.Identifier.Code, table.TableCollectionName);
            if (stringTable == null || !stringTable.TryGetEntry(key, out var text)) return key;
            var previous = s_Variables;
            s_Variables = variables;
            try
            {
                var args = arguments != null ? new List<object>(arguments).ToArray() : Array.Empty<object>();
                return Formatter.Format(text, args);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Localization: could not format '{key}' of {table}: {e.Message}");
                return text;
            }
            finally
            {
                s_Variables = previous;
            }
        }
    }

    /// <summary>The locales: "en" (the tables at the root of Resources/Localization) and one per sub-folder there; the selected one and the string database.</summary>
    public static class LocalizationSettings
    {
        static LocalesProvider s_Locales;
        static Locale s_Selected;

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        public static LocalesProvider AvailableLocales
        {
            get
            {
                if (s_Locales == null)
                {
                    s_Locales = new LocalesProvider();
                    s_Locales.Locales.Add(Locale.CreateLocale("en"));
                    string root = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization");
                    if (Directory.Exists(root))
                        foreach (var dir in Directory.GetDirectories(root))
                            if (Path.GetFileName(dir) != "en")
                                s_Locales.Locales.Add(Locale.CreateLocale(Path.GetFileName(dir)));
                }
                return s_Locales;
            }
        }

        public static Locale SelectedLocale
        {
            // With nothing selected, this stub picks "en" or else the first locale found, whereas
            // the Unity Localization package picks the starting locale by running its startup
            // locale selectors.
            get => s_Selected ??= AvailableLocales.GetLocale("en") ?? AvailableLocales.Locales[0];
            set
            {
                if (s_Selected == value) return;
                s_Selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
    }
}
