// Stand-in for the Unity engine (see README.md): GameObject with its components, active state, tag and layer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformValue;
        internal string tagValue = "Untagged";
        internal bool activeSelfValue = true;
        internal bool keptOnLoad;
        internal int sceneHandle;
        internal readonly int creationIndex;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, (Type)null)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components != null && components.Length > 0 && typeof(Transform).IsAssignableFrom(components[0]) ? components[0] : null)
        {
            if (components == null)
            {
                return;
            }
            foreach (Type t in components)
            {
                if (t != null && !typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            creationIndex = World.NextCreationIndex();
            transformValue = (Transform)Activator.CreateInstance(transformType ?? typeof(Transform), true);
            transformValue.gameObjectValue = this;
            components.Add(transformValue);
            World.Register(this);
        }

        public Transform transform
        {
            get { return transformValue; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return activeSelfValue; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformValue; t != null; t = t.parentValue)
                {
                    if (!t.gameObjectValue.activeSelfValue)
                    {
                        return false;
                    }
                }
                return !destroyed && !isAsset;
            }
        }

        /// <summary>
        /// Any int is stored here with no check, whereas Unity accepts only layers 0 to 31 and
        /// rejects any other value with an error.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get { return tagValue; }
            set
            {
                ProjectSettings.CheckTag(value);
                tagValue = value;
            }
        }

        public Scene scene
        {
            get { return SceneManager.SceneOf(this); }
        }

        public bool CompareTag(string tag)
        {
            ProjectSettings.CheckTag(tag);
            return tagValue == tag;
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
            {
                return;
            }
            activeSelfValue = value;
            World.RefreshTree(this);
        }

        internal void SetActiveSilently(bool value)
        {
            activeSelfValue = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            return AddComponentInternal(componentType, true);
        }

        internal Component AddComponentInternal(Type componentType, bool requirements)
        {
            if (destroyed)
            {
                throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                throw new ArgumentException("Cannot add component of type " + componentType.Name);
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transformValue))
                {
                    return transformValue;
                }
                transformValue.ReplaceWith((Transform)Activator.CreateInstance(componentType, true));
                return transformValue;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                Component existing = components.FirstOrDefault(c => c.GetType() == componentType && !c.destroyed);
                if (existing != null)
                {
                    return existing;
                }
            }
            if (requirements)
            {
                foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                {
                    foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    {
                        if (needed != null && GetComponent(needed) == null)
                        {
                            AddComponentInternal(needed, true);
                        }
                    }
                }
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObjectValue = this;
            components.Add(component);
            World.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            return components.Where(c => !c.destroyed).OfType<T>().ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            return ComponentsInChildren(type, includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        internal IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in components.ToList())
            {
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    yield return c;
                }
            }
            foreach (Transform child in transformValue.children.ToList())
            {
                if (!includeInactive && !child.gameObjectValue.activeSelfValue)
                {
                    continue;
                }
                foreach (Component c in child.gameObjectValue.ComponentsInChildren(type, includeInactive))
                {
                    yield return c;
                }
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transformValue; t != null; t = t.parentValue)
            {
                GameObject go = t.gameObjectValue;
                if (!includeInactive && !go.activeInHierarchy && !go.isAsset)
                {
                    continue;
                }
                found.AddRange(go.GetComponents<T>());
            }
            return found.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                string first = path.Split('/')[0];
                foreach (GameObject root in World.LiveObjects().Where(g => g.transformValue.parentValue == null && g.name == first && g.activeInHierarchy))
                {
                    Transform found = path.Length == first.Length ? root.transformValue : root.transformValue.Find(path.Substring(first.Length + 1));
                    if (found != null && found.gameObjectValue.activeInHierarchy)
                    {
                        return found.gameObjectValue;
                    }
                }
                return null;
            }
            return World.LiveObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        public static GameObject FindWithTag(string tag)
        {
            return FindGameObjectWithTag(tag);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            ProjectSettings.CheckTag(tag);
            return World.LiveObjects().FirstOrDefault(g => g.tagValue == tag && g.activeInHierarchy);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            ProjectSettings.CheckTag(tag);
            return World.LiveObjects().Where(g => g.tagValue == tag && g.activeInHierarchy).ToArray();
        }

    }


    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }
}
