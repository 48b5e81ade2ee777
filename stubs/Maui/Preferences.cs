// Stand-in for Microsoft.Maui.Storage.Preferences (the served Microsoft.Maui.Essentials throws NotImplementedInReferenceAssemblyException on net10.0):
// the values that SettingsManager reads and writes, kept in {application data}/mileVio/preferences.json so that they last between runs.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Maui.Storage
{
    /// <summary>
    /// Only string, bool and int values in one default store are handled here; MAUI's Preferences
    /// also takes double, float, long and DateTime values and a sharedName argument that names a
    /// separate store.
    /// </summary>
    public static class Preferences
    {
        private static readonly object FileLock = new object();

        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "mileVio", "preferences.json");

        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);

        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);

        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);

        public static void Set(string key, string value) => Update(values => values[key] = value);

        public static void Set(string key, bool value) => Update(values => values[key] = value);

        public static void Set(string key, int value) => Update(values => values[key] = value);

        public static void Remove(string key) => Update(values => values.Remove(key));

        private static T Get<T>(string key, T defaultValue)
        {
            lock (FileLock)
            {
                try
                {
                    return Load()[key] is JsonNode value ? value.GetValue<T>() : defaultValue;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException)
                {
                    return defaultValue;
                }
            }
        }

        private static void Update(Action<JsonObject> change)
        {
            lock (FileLock)
            {
                JsonObject values = Load();
                change(values);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private static JsonObject Load() => File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject() : new JsonObject();
    }
}
