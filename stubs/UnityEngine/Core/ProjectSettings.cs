// Stand-in for the Unity engine (see README.md): the project's tags, layers and scene list, read from ProjectSettings.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    internal static class ProjectSettings
    {
        private static HashSet<string> _tags;
        private static Dictionary<string, int> _layers;
        private static List<string> _scenes;

        private static void Load()
        {
            if (_tags != null)
            {
                return;
            }
            string path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "ProjectSettings.json");
            using (JsonDocument doc = JsonDocument.Parse(File.Exists(path) ? File.ReadAllText(path) : "{}"))
            {
                JsonElement root = doc.RootElement;
                _tags = new HashSet<string> { "Untagged", "MainCamera" };
                _layers = new Dictionary<string, int> { { "Default", 0 } };
                _scenes = new List<string>();
                if (root.TryGetProperty("tags", out JsonElement tags))
                {
                    _tags.UnionWith(tags.EnumerateArray().Select(t => t.GetString()));
                }
                if (root.TryGetProperty("layers", out JsonElement layers))
                {
                    foreach (JsonProperty p in layers.EnumerateObject())
                    {
                        _layers[p.Name] = p.Value.GetInt32();
                    }
                }
                if (root.TryGetProperty("scenes", out JsonElement scenes))
                {
                    _scenes.AddRange(scenes.EnumerateArray().Select(s => s.GetString()));
                }
            }
        }

        internal static void CheckTag(string tag)
        {
            Load();
            if (tag == null || !_tags.Contains(tag))
            {
                throw new UnityException("Tag: " + tag + " is not defined.");
            }
        }

        internal static int Layer(string name)
        {
            Load();
            return name != null && _layers.TryGetValue(name, out int layer) ? layer : -1;
        }

        internal static IReadOnlyList<string> Scenes
        {
            get
            {
                Load();
                return _scenes;
            }
        }
    }
}
