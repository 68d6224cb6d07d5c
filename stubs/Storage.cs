// Stand-in for the Unity engine: PlayerPrefs (a JSON file) and JsonUtility (through System.Text.Json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// A key/value store read from its file on first use; Save() writes the file. The file is
    /// $PLAYERPREFS_PATH, else <LocalApplicationData>/ClickerGame/playerprefs.json, holding
    /// { "key": { "type": "int" | "float" | "string", "value": ... } }.
    public static class PlayerPrefs
    {
        private sealed class Entry
        {
            public string type;
            public JsonNode value;
        }

        private static Dictionary<string, Entry> cache;

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PLAYERPREFS_PATH");

                if (!string.IsNullOrEmpty(path))
                {
                    return path;
                }

                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ClickerGame",
                    "playerprefs.json");
            }
        }

        internal static void DropCache() => cache = null;

        private static Dictionary<string, Entry> Store
        {
            get
            {
                if (cache != null)
                {
                    return cache;
                }

                cache = new Dictionary<string, Entry>();
                string path = FilePath;

                if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root)
                {
                    foreach (KeyValuePair<string, JsonNode> pair in root)
                    {
                        cache[pair.Key] = new Entry
                        {
                            type = (string)pair.Value["type"],
                            value = pair.Value["value"]?.DeepClone()
                        };
                    }
                }

                return cache;
            }
        }

        public static bool HasKey(string key) => Store.ContainsKey(key);

        public static float GetFloat(string key, float defaultValue)
        {
            return Store.TryGetValue(key, out Entry entry) && entry.type == "float" ? (float)entry.value : defaultValue;
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Store.TryGetValue(key, out Entry entry) && entry.type == "int" ? (int)entry.value : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            return Store.TryGetValue(key, out Entry entry) && entry.type == "string" ? (string)entry.value : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            Store[key] = new Entry { type = "float", value = JsonValue.Create(value) };
        }

        public static void SetInt(string key, int value)
        {
            Store[key] = new Entry { type = "int", value = JsonValue.Create(value) };
        }

        public static void SetString(string key, string value)
        {
            Store[key] = new Entry { type = "string", value = JsonValue.Create(value ?? "") };
        }

        public static void DeleteKey(string key) => Store.Remove(key);

        /// <summary>
        /// Nothing else writes the file, whereas Unity also writes PlayerPrefs on its own when the
        /// application quits.
        /// </summary>
        public static void Save()
        {
            JsonObject root = new JsonObject();

            foreach (KeyValuePair<string, Entry> pair in Store)
            {
                root[pair.Key] = new JsonObject
                {
                    ["type"] = pair.Value.type,
                    ["value"] = pair.Value.value?.DeepClone()
                };
            }

            string path = Path.GetFullPath(FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// The fields Unity serializes (public, or [SerializeField], not [NonSerialized]) of this program's
    /// classes and structs; lists, arrays and nested classes included; enums as numbers. Fields that
    /// hold engine objects are left out.
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UseSerializedFields } }
        };

        public static string ToJson(object obj)
        {
            return obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);
        }

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);

        private static void UseSerializedFields(JsonTypeInfo info)
        {
            // Any class or struct of this assembly is written by its fields, including nested
            // types without [Serializable], which Unity's JsonUtility skips; types of other
            // assemblies, such as a Dictionary field, keep System.Text.Json's default handling
            // here, while Unity leaves dictionaries out.
            if (info.Kind != JsonTypeInfoKind.Object || info.Type.Assembly != typeof(JsonUtility).Assembly)
            {
                return;
            }

            info.Properties.Clear();

            if (info.CreateObject == null && !info.Type.IsValueType)
            {
                Type type = info.Type;
                info.CreateObject = () => Activator.CreateInstance(type, true);
            }

            for (Type type = info.Type; type != null && type != typeof(object) && type != typeof(ValueType); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!ObjectCopier.IsSerialized(field) || typeof(Object).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }

                    JsonPropertyInfo property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    property.Get = field.GetValue;
                    property.Set = field.SetValue;
                    info.Properties.Add(property);
                }
            }
        }
    }
}
