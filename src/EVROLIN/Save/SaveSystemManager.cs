/*
 * Stores save data as one JSON object on disk, with each key mapped to one serialized value, all
 * through a single shared Newtonsoft serializer. Every call parses the whole file again, and
 * nothing is cached, so calls may come in any order. Write and DeleteKey change one key and
 * rewrite the whole file as indented JSON. The serializer uses three nested helpers: a contract
 * resolver that picks fields the way Unity does, a binder that limits type names in the file to
 * the game's own assembly, and a converter for dictionaries with non-plain keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace EVROLIN.Save
{
    /// <summary>
    /// Reads and writes the save file: a JSON object of key -> save data in Application.persistentDataPath (the file Easy Save reads).
    /// Save data are written the way Unity serializes: public and [SerializeField] fields, no asset references.
    /// </summary>
    public static class SaveSystemManager
    {
        public const string FileName = "SaveFile.es3";

        /// <summary>
        /// Worked out on each access, so it follows Application.persistentDataPath at the time of
        /// the call.
        /// </summary>
        public static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>
        /// With TypeNameHandling.Auto, a $type name is written only where a value's runtime type
        /// differs from its declared type, and GameTypesBinder checks each such name on reading.
        /// </summary>
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new FieldsContractResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new GameTypesBinder(),
            Converters = { new ComplexKeyDictionaryConverter() },
        });

        public static void SaveGameSettings() => SaveDataSingleton<GameSettings>.ForceSave();

        /// <summary>Loads the game settings, or makes default ones when none were saved.</summary>
        public static GameSettings LoadGameSettings() => SaveDataSingleton<GameSettings>.Load() ?? SaveDataSingleton<GameSettings>.CreateNew();

        /// <summary>
        /// A missing file reads as an empty object, so this gives false rather than throwing.
        /// </summary>
        public static bool HasKey(string key) => ReadFile().ContainsKey(key);

        public static T Read<T>(string key) where T : class
        {
            // A missing key or missing file gives null, the same as a failed conversion below.
            if (!ReadFile().TryGetValue(key, out var token))
            {
                return null;
            }
            try
            {
                // A file that is not valid JSON throws inside ReadFile, before this try, so that
                // error reaches the caller.
                return token.ToObject<T>(serializer);
            }
            catch (JsonException e)
            {
                Debug.LogError($"Failed to read {key} from {FilePath}: {e.Message}");
                return null;
            }
        }

        public static void Write(string key, object data)
        {
            var file = ReadFile();
            // Replaces any earlier value under the key and keeps every other key as it was.
            file[key] = JToken.FromObject(data, serializer);
            File.WriteAllText(FilePath, file.ToString(Formatting.Indented));
        }

        public static void DeleteKey(string key)
        {
            var file = ReadFile();
            // Writes only when the key was present, so deleting an absent key never creates or
            // touches the file.
            if (file.Remove(key))
            {
                File.WriteAllText(FilePath, file.ToString(Formatting.Indented));
            }
        }

        private static JObject ReadFile()
        {
            // JObject.Parse throws if the top-level JSON is not an object.
            return File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
        }

        /// <summary>Fields only, as Unity's serializer: public or [SerializeField], not [NonSerialized], no asset references.</summary>
        private class FieldsContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                // Walks from the type up through its base types; DeclaredOnly lists each field
                // once, and private base fields show up only when their declaring type is walked.
                for (var type = objectType; type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Keeps public or attributed fields and drops readonly, [NonSerialized]
                        // and ES3NonSerializable fields, as well as UnityEngine.Object and
                        // delegate fields.
                        if ((field.IsPublic || field.IsDefined(typeof(SerializeField), true) || field.IsDefined(typeof(SerializeReference), true))
                            && !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), true)
                            && !field.IsDefined(typeof(ES3NonSerializableAttribute), true)
                            && !typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)
                            && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                        {
                            members.Add(field);
                        }
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // Forced on so that private [SerializeField] fields are read and written too, not
                // only public ones.
                property.Readable = true;
                property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                // Types with no parameterless constructor of any visibility are created without
                // running any constructor, so field initializers are skipped and fields missing
                // from the JSON keep default values.
                if (!objectType.IsValueType && !objectType.IsAbstract && objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                {
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                    // The creator is a delegate rather than a non-public constructor, so this flag
                    // stays false.
                    contract.DefaultCreatorNonPublic = false;
                }
                return contract;
            }
        }

        /// <summary>Type names in the file bind only to the game's own types: a save file can't choose any other type to create.</summary>
        private class GameTypesBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var gameAssembly = typeof(SaveSystemManager).Assembly;
                // The assembly name must match the game's exactly, otherwise type stays null and
                // the throw below stops reading.
                var type = assemblyName == gameAssembly.GetName().Name ? base.BindToType(assemblyName, typeName) : null;
                // Generic types are refused, even when their arguments are game types.
                if (type == null || type.Assembly != gameAssembly || type.IsGenericType)
                {
                    throw new JsonSerializationException($"{typeName}, {assemblyName} is not a type of the game's save data.");
                }
                return type;
            }
        }

        /// <summary>Dictionaries whose keys are not plain values: each key is written as its own JSON text.</summary>
        private class ComplexKeyDictionaryConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                var keyType = DictionaryKeyType(objectType);
                // Primitive, enum, string and decimal keys go to Newtonsoft's normal dictionary
                // handling. Any other key, such as a struct with fields a=1 and b=2, becomes the
                // property name {"a":1,"b":2}.
                return keyType != null && !(keyType.IsPrimitive || keyType.IsEnum || keyType == typeof(string) || keyType == typeof(decimal));
            }

            private static Type DictionaryKeyType(Type type)
            {
                // The type itself is added because GetInterfaces on an interface type such as
                // IDictionary<K,V> does not list that interface.
                var dictionary = type.GetInterfaces().Append(type)
                    .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
                return dictionary?.GetGenericArguments()[0];
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                // The value must also implement the non-generic IDictionary, as Dictionary<,>
                // does.
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    writer.WritePropertyName(JToken.FromObject(entry.Key, serializer).ToString(Formatting.None));
                    serializer.Serialize(writer, entry.Value);
                }
                writer.WriteEndObject();
            }

            public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                var arguments = objectType.GetInterfaces().Append(objectType)
                    .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>)).GetGenericArguments();
                // Creating the dictionary needs a public parameterless constructor. A reused
                // existing dictionary is cleared, so the file's entries replace its contents
                // instead of merging with them.
                var dictionary = (IDictionary)(existingValue ?? Activator.CreateInstance(objectType));
                dictionary.Clear();
                foreach (var property in JObject.Load(reader).Properties())
                {
                    // Each property name is parsed back as JSON and converted to the key type. If
                    // two names give equal keys, the later entry overwrites the earlier one.
                    dictionary[JToken.Parse(property.Name).ToObject(arguments[0], serializer)] = property.Value.ToObject(arguments[1], serializer);
                }
                return dictionary;
            }
        }
    }
}
