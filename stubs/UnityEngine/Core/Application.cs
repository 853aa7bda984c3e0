// Stand-in for the Unity engine (see README.md): Application, Cursor, Screen, PlayerPrefs and ScriptableObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        private static string _persistentDataPath;

        public static bool isPlaying
        {
            // Always true here, unlike Unity, which gives false in the editor outside play mode.
            get { return true; }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }

        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                {
                    _persistentDataPath = Environment.GetEnvironmentVariable("GAME_PERSISTENT_DATA")
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Game");
                }
                Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
            internal set { _persistentDataPath = value; }
        }

        public static bool isQuitting { get; internal set; }

        public static void Quit()
        {
            // Only sets the flag here, unlike Unity, where Quit closes the player.
            isQuitting = true;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size here, unlike Unity, which reports the actual window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
        }

        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values == null)
                {
                    _values = new Dictionary<string, object>();
                    if (File.Exists(FilePath))
                    {
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath));
                        foreach (var pair in loaded)
                        {
                            _values[pair.Key] = pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString()
                                : pair.Value.TryGetInt32(out int i) && !pair.Value.GetRawText().Contains(".") ? i
                                : (object)pair.Value.GetSingle();
                        }
                    }
                }
                return _values;
            }
        }

        public static void SetFloat(string key, float value)
        {
            Values[key] = value;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Values.TryGetValue(key, out object v) && (v is float || v is int) ? Convert.ToSingle(v) : defaultValue;
        }

        public static void DeleteAll()
        {
            Values.Clear();
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }

        /// <summary>Forgets what is in memory, so the next read loads the saved file again, as a new start would.</summary>
        internal static void Unload()
        {
            _values = null;
        }
    }

    public class ScriptableObject : Object
    {
    }
}
