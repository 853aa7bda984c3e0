// Stand-in for the Unity engine (see README.md): Object with Unity's null rule, Instantiate, Destroy and Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        internal bool isAsset;
        private string _name = "";

        public string name
        {
            get { return this is Component c && c.gameObjectValue != null ? c.gameObjectValue.name : _name; }
            set
            {
                if (this is Component c && c.gameObjectValue != null)
                {
                    c.gameObjectValue.name = value;
                    return;
                }
                _name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return _id;
        }

        public override int GetHashCode()
        {
            return _id;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            // Only a non-Object is unequal outright; a destroyed Object still equals itself (and, as with ==, any other destroyed one).
            if (other != null && ReferenceEquals(o, null))
            {
                return false;
            }
            return this == o;
        }

        public override string ToString()
        {
            return destroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++_nextId);
            copy.isAsset = isAsset;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        public static Object Instantiate(Object original)
        {
            return Cloner.Clone(original, null, true, null, null);
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            World.ScheduleDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null && go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            }
            else if (go != null)
            {
                go.keptOnLoad = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectOfType<T>(false);
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return (T)World.Find(typeof(T), includeInactive).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>(false);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return World.Find(typeof(T), includeInactive).Cast<T>().ToArray();
        }

    }

    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Only this member exists here. Unity's HideFlags also defines None, HideInHierarchy,
        /// HideInInspector, DontSaveInEditor, NotEditable, DontSaveInBuild, DontUnloadUnusedAsset
        /// and DontSave.
        /// </summary>
        HideAndDontSave = 61
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Instantiate: clones a GameObject hierarchy with its components, copies the serialized fields and
    /// remaps references that point inside the original to the clone.
    /// </summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original.destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                Object copy = original.CloneAsset();
                copy.isAsset = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            World.BeginDefer();
            GameObject clone;
            try
            {
                clone = CloneTree(sourceRoot, map);
                foreach (var pair in map.ToList())
                {
                    if (pair.Key is Component source && !(source is Transform))
                    {
                        CopyFields(source, pair.Value, map);
                    }
                }
                foreach (var pair in map)
                {
                    if (pair.Key is Component source && pair.Value is Component copy)
                    {
                        copy.AfterClone(source);
                    }
                }
                clone.name = sourceRoot.name + "(Clone)";
                Transform t = clone.transform;
                Transform src = sourceRoot.transform;
                if (parent != null)
                {
                    // In world space the clone keeps the original's world position and rotation,
                    // but localScale stays the original's local value. Under a scaled parent the
                    // clone's world scale therefore changes, while Unity adjusts the local scale
                    // so the world scale is kept as well.
                    if (worldSpace)
                    {
                        t.SetParent(parent, false);
                        t.position = src.position;
                        t.rotation = src.rotation;
                    }
                    else
                    {
                        t.SetParent(parent, false);
                    }
                }
                else
                {
                    t.localPosition = position ?? src.position;
                    t.localRotation = rotation ?? src.rotation;
                    t.localScale = src.localScale;
                }
            }
            finally
            {
                World.EndDefer();
            }
            if (original is GameObject)
            {
                return clone;
            }
            return (Object)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType() == typeof(Transform) ? null : source.transform.GetType());
            map[source] = go;
            go.SetActiveSilently(source.activeSelf);
            go.tagValue = source.tagValue;
            go.layer = source.layer;
            Transform t = go.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            map[source.transform] = t;
            foreach (Component c in source.components.ToList())
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }
                Component copy = go.AddComponentInternal(c.GetType(), false);
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).SetEnabledSilently(b.enabled);
                }
                map[c] = copy;
            }
            if (t.GetType() != typeof(Transform))
            {
                CopyFields(source.transform, t, map);
            }
            foreach (Transform child in source.transform.children.ToList())
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(t, false);
            }
            return go;
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute)))
            {
                return false;
            }
            return f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference));
        }

        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return f;
                }
            }
        }

        public static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            bool engineType = source.GetType().Assembly == typeof(Object).Assembly;
            foreach (FieldInfo f in Fields(source.GetType()))
            {
                if (f.IsStatic || f.IsLiteral)
                {
                    continue;
                }
                // The engine's own components copy their whole state; game scripts copy what Unity serializes.
                if (!engineType && !IsSerialized(f))
                {
                    continue;
                }
                if (engineType && (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(Behaviour) || f.DeclaringType == typeof(MonoBehaviour) || f.DeclaringType == typeof(Transform)))
                {
                    continue;
                }
                if (TryCopyValue(f.GetValue(source), map, engineType, out object copy))
                {
                    f.SetValue(target, copy);
                }
            }
        }

        /// <summary>
        /// Copies a value as Unity's serializer would. A value Unity does not serialize (a delegate, a
        /// dictionary, a class that is not [Serializable]) is not copied: the clone keeps its own
        /// initial value. UnityEvents come over without their runtime listeners.
        /// </summary>
        private static bool TryCopyValue(object value, Dictionary<object, object> map, bool engineType, out object copy)
        {
            copy = value;
            if (value == null || value is string)
            {
                return true;
            }
            if (value is Object o)
            {
                copy = map.TryGetValue(o, out object mapped) ? mapped : o;
                return true;
            }
            Type type = value.GetType();
            if (value is Delegate)
            {
                return engineType;
            }
            if (type.IsPrimitive || type.IsEnum || type.IsValueType)
            {
                return true;
            }
            if (value is Array array)
            {
                Array copied = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (!TryCopyValue(array.GetValue(i), map, engineType, out object element))
                    {
                        return engineType;
                    }
                    copied.SetValue(element, i);
                }
                copy = copied;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    if (!TryCopyValue(item, map, engineType, out object element))
                    {
                        return engineType;
                    }
                    list.Add(element);
                }
                copy = list;
                return true;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || value is IEnumerable)
            {
                return engineType;
            }
            copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (IsUnityEvent(type))
            {
                return true;
            }
            bool engineValue = type.Assembly == typeof(Object).Assembly;
            foreach (FieldInfo f in Fields(type))
            {
                if (!f.IsStatic && !f.IsLiteral && (engineValue || IsSerialized(f))
                    && TryCopyValue(f.GetValue(value), map, engineValue, out object fieldCopy))
                {
                    f.SetValue(copy, fieldCopy);
                }
            }
            return true;
        }

        private static bool IsUnityEvent(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t == typeof(Events.UnityEvent) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Events.UnityEvent<>)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
