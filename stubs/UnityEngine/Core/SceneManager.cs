// Stand-in for the Unity engine (see README.md): scenes by name and build index; the host builds their contents.
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal int handle;

        public string name { get; internal set; }

        public int buildIndex { get; internal set; }

        /// <summary>
        /// Only the active scene counts as loaded in this stub, while in Unity any loaded scene
        /// reports true, additively loaded ones included.
        /// </summary>
        public bool isLoaded
        {
            get { return handle != 0 && handle == SceneManager.activeHandle; }
        }

        public bool IsValid()
        {
            return handle != 0;
        }

        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return World.LiveObjects().Where(g => g.transformValue.parentValue == null && g.sceneHandle == h).ToArray();
        }

        public static bool operator ==(Scene a, Scene b)
        {
            return a.handle == b.handle;
        }

        public static bool operator !=(Scene a, Scene b)
        {
            return a.handle != b.handle;
        }

        public override bool Equals(object other)
        {
            return other is Scene s && s.handle == handle;
        }

        public override int GetHashCode()
        {
            return handle;
        }
    }

    public static class SceneManager
    {
        internal static int activeHandle;
        private static int _nextHandle;
        private static Scene _active;
        private static Scene? _pending;
        private static readonly Scene _dontDestroyOnLoad = new Scene { name = "DontDestroyOnLoad", buildIndex = -1, handle = -1 };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene()
        {
            return _active;
        }

        internal static Scene SceneOf(GameObject go)
        {
            go = go.transformValue.root.gameObjectValue;
            return go.keptOnLoad ? _dontDestroyOnLoad : (go.sceneHandle == _active.handle ? _active : default);
        }

        public static void LoadScene(string sceneName)
        {
            // Only an exact name from the scene list is matched here, whereas Unity's LoadScene
            // also accepts a scene's path.
            int index = ProjectSettings.Scenes.ToList().IndexOf(sceneName);
            if (index < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            LoadScene(index);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= ProjectSettings.Scenes.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it is not in the build settings.");
                return;
            }
            // As in the player, the load happens at the start of the next frame.
            _pending = new Scene { name = ProjectSettings.Scenes[sceneBuildIndex], buildIndex = sceneBuildIndex };
        }

        internal static void Reset()
        {
            activeHandle = 0;
            _active = default;
            _pending = null;
            sceneLoaded = null;
            activeSceneChanged = null;
        }

        internal static void LoadPending()
        {
            if (_pending == null)
            {
                return;
            }
            Scene scene = _pending.Value;
            _pending = null;
            LoadNow(scene.name, scene.buildIndex);
        }

        internal static void LoadNow(string name, int buildIndex)
        {
            foreach (GameObject go in World.LiveObjects().Where(g => g.transformValue.parentValue == null && !g.keptOnLoad))
            {
                World.DestroyNow(go);
            }
            Scene previous = _active;
            var scene = new Scene { name = name, buildIndex = buildIndex, handle = ++_nextHandle };
            _active = scene;
            activeHandle = scene.handle;
            World.BeginDefer();
            try
            {
                EngineHost.BuildScene(name);
            }
            finally
            {
                World.EndDefer();
            }
            // The mode passed is always Single because this stub has no additive loading, while
            // Unity passes the mode the load was requested with.
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(previous, scene);
        }
    }
}
