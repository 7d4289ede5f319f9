/*
 * Persists string settings as one flat JSON object in config.json under the roaming
 * application-data folder. Every read reloads and parses the whole file, and every write loads,
 * edits and rewrites it, so there is no cache and the next call sees any change. Writing null
 * deletes a key, and a JSON null reads back as missing, so callers only ever get a string or null.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ScaleTool.Core
{
    public static class Storage
    {
        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScaleTool");
        private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");

        /// <summary>
        /// A missing, blank or corrupt file reads as empty settings, so every key returns null.
        /// For a write, a file that cannot be read throws instead, so the save does not wipe it.
        /// </summary>
        private static JObject Load(bool forWrite = false)
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return new JObject();
                }
                var text = File.ReadAllText(ConfigPath);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return new JObject();
                }
                return JObject.Parse(text);
            }
            catch (Exception e) when (!forWrite || e is JsonException)
            {
                // On a read, any failure ends here. On a write, only malformed JSON does, and
                // file-system errors propagate to the caller of Set.
                return new JObject();
            }
        }

        private static void Save(JObject obj)
        {
            if (!Directory.Exists(ConfigDir))
            {
                Directory.CreateDirectory(ConfigDir);
            }
            // The full object is written, so the file holds every key that was loaded plus the one
            // change.
            File.WriteAllText(ConfigPath, obj.ToString(Formatting.Indented));
        }

        public static string GetToken()
        {
            return ReadField("token");
        }

        public static void SaveToken(string token)
        {
            WriteField("token", token);
        }

        public static void ClearToken()
        {
            WriteField("token", null);
        }

        public static string Get(string key)
        {
            return ReadField(key);
        }

        public static void Set(string key, string value)
        {
            WriteField(key, value);
        }

        private static string ReadField(string key)
        {
            JToken token;
            if (Load().TryGetValue(key, out token) && token.Type != JTokenType.Null)
            {
                // ToString on a string token gives the raw text without quotes, while other token
                // types come back as their JSON text.
                return token.ToString();
            }
            return null;
        }

        private static void WriteField(string key, string value)
        {
            var obj = Load(true);
            // Null removes the key instead of storing a JSON null, so ClearToken leaves no token
            // entry behind.
            if (value == null)
            {
                obj.Remove(key);
            }
            else
            {
                obj[key] = value;
            }
            Save(obj);
        }
    }
}
