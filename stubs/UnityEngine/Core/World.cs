// Stand-in for the Unity engine (see README.md): the live objects and the order in which their messages run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        private static readonly List<MonoBehaviour> _pendingStart = new List<MonoBehaviour>();
        private static readonly List<Component> _deferred = new List<Component>();
        private static readonly List<(Object target, float due)> _destroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static int _defer;
        private static int _creation;

        internal static int NextCreationIndex()
        {
            return ++_creation;
        }

        internal static void Clear()
        {
            objects.Clear();
            components.Clear();
            _pendingStart.Clear();
            _deferred.Clear();
            _destroys.Clear();
            _defer = 0;
        }

        internal static void Register(GameObject go)
        {
            if (EngineHost.buildingAsset)
            {
                go.isAsset = true;
                return;
            }
            go.sceneHandle = SceneManagement.SceneManager.activeHandle;
            objects.Add(go);
        }

        internal static IEnumerable<GameObject> LiveObjects()
        {
            return objects.Where(g => !g.destroyed).ToList();
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                return LiveObjects().Where(g => includeInactive || g.activeInHierarchy).Cast<Object>().ToList();
            }
            return components.Where(c => !c.destroyed && !c.gameObjectValue.isAsset && type.IsInstanceOfType(c)
                && (includeInactive || c.gameObjectValue.activeInHierarchy)).Cast<Object>().ToList();
        }

        internal static void BeginDefer()
        {
            _defer++;
        }

        internal static void EndDefer()
        {
            if (--_defer > 0)
            {
                return;
            }
            // As a scene loads: Awake and OnEnable of each script in execution order, then the Starts later.
            List<Component> batch = _deferred.OrderBy(c => c is MonoBehaviour mb ? ExecutionOrder(mb) : 0).ToList();
            _deferred.Clear();
            foreach (Component c in batch)
            {
                Refresh(c);
            }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c.gameObjectValue.isAsset)
            {
                return;
            }
            components.Add(c);
            if (_defer > 0)
            {
                _deferred.Add(c);
                return;
            }
            Refresh(c);
        }

        internal static void RefreshComponent(Component c)
        {
            if (_defer > 0 && _deferred.Contains(c))
            {
                return;
            }
            Refresh(c);
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go.isAsset)
            {
                return;
            }
            foreach (Component c in go.components.ToList())
            {
                if (_defer > 0 && _deferred.Contains(c))
                {
                    continue;
                }
                Refresh(c);
            }
            foreach (Transform child in go.transformValue.children.ToList())
            {
                RefreshTree(child.gameObjectValue);
            }
        }

        /// <summary>Delivers Awake, OnEnable and OnDisable as the component's state now asks.</summary>
        private static void Refresh(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed || mb.gameObjectValue.isAsset)
            {
                if (c is Behaviour b && !c.destroyed)
                {
                    b.EngineStateChanged();
                }
                return;
            }
            bool goActive = mb.gameObjectValue.activeInHierarchy;
            if (goActive && !mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
                if (mb.destroyed)
                {
                    return;
                }
                goActive = mb.gameObjectValue.activeInHierarchy;
            }
            bool shouldEnable = goActive && mb.enabled && mb.awoken;
            if (shouldEnable == mb.enableDelivered)
            {
                return;
            }
            mb.enableDelivered = shouldEnable;
            if (shouldEnable)
            {
                if (!mb.started && !_pendingStart.Contains(mb))
                {
                    _pendingStart.Add(mb);
                }
                Call(mb, "OnEnable");
            }
            else
            {
                Call(mb, "OnDisable");
                if (!mb.gameObjectValue.activeInHierarchy)
                {
                    mb.StopAllCoroutines();
                }
            }
        }

        internal static void RunStarts()
        {
            while (_pendingStart.Count > 0)
            {
                List<MonoBehaviour> batch = Ordered(_pendingStart).ToList();
                _pendingStart.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    if (mb.destroyed || mb.started || !mb.isActiveAndEnabled)
                    {
                        continue;
                    }
                    mb.started = true;
                    MethodInfo m = FindMethod(mb.GetType(), "Start");
                    if (m == null)
                    {
                        continue;
                    }
                    if (m.ReturnType == typeof(System.Collections.IEnumerator))
                    {
                        System.Collections.IEnumerator routine = Invoke(mb, m) as System.Collections.IEnumerator;
                        if (routine != null && !mb.destroyed)
                        {
                            mb.StartCoroutine(routine);
                        }
                    }
                    else
                    {
                        Invoke(mb, m);
                    }
                }
            }
        }

        private static IEnumerable<MonoBehaviour> Ordered(IEnumerable<MonoBehaviour> list)
        {
            // Scripts with the same execution order run here in the order their objects were
            // created, while Unity promises no order among such scripts.
            return list.OrderBy(ExecutionOrder).ThenBy(m => m.gameObjectValue.creationIndex);
        }

        private static readonly Dictionary<Type, int> _order = new Dictionary<Type, int>();

        private static int ExecutionOrder(MonoBehaviour mb)
        {
            Type t = mb.GetType();
            if (!_order.TryGetValue(t, out int order))
            {
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                _order[t] = order;
            }
            return order;
        }

        internal static List<MonoBehaviour> ActiveBehaviours()
        {
            return Ordered(components.OfType<MonoBehaviour>().Where(m => m.enableDelivered && !m.destroyed)).ToList();
        }

        /// <summary>Sends a message to every active and enabled script that has it, in execution order.</summary>
        internal static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in ActiveBehaviours())
            {
                if (mb.enableDelivered && !mb.destroyed && mb.started)
                {
                    Call(mb, message);
                }
            }
        }

        internal static void TickCoroutines(Coroutine.Phase phase)
        {
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().Where(m => !m.destroyed && m.coroutines.Count > 0).ToList())
            {
                foreach (Coroutine co in mb.coroutines.ToList())
                {
                    co.Tick(phase);
                }
            }
        }

        internal static void RunInvokes()
        {
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().Where(m => !m.destroyed && m.invocations.Count > 0).ToList())
            {
                mb.RunInvocations();
            }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length <= 1)
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
                if (found != null)
                {
                    break;
                }
            }
            _methods[(type, name)] = found;
            return found;
        }

        /// <summary>Calls a message by name, as Unity does; an exception is logged and the frame goes on.</summary>
        internal static object Call(Component target, string message, object arg = null)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            return m == null ? null : Invoke(target, m, arg);
        }

        private static object Invoke(Component target, MethodInfo m, object arg = null)
        {
            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb && m.Name != "Start")
                {
                    mb.StartCoroutine(routine);
                }
                return result;
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException);
                return null;
            }
        }

        internal static void Report(Exception e)
        {
            EngineHost.Exceptions.Add(e);
            Debug.LogException(e);
        }

        /// <summary>Sends a message to every script on the object that has it, enabled or not, as physics and SendMessage do.</summary>
        internal static void SendMessage(GameObject go, string message, object arg)
        {
            if (go == null)
            {
                return;
            }
            // If no script on the object has the message, nothing happens here. Unity's
            // SendMessage by default logs an error when a message has no receiver.
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (!mb.destroyed && go.activeInHierarchy)
                {
                    Call(mb, message, arg);
                }
            }
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            _destroys.Add((target, Time.time + Mathf.Max(0f, delay)));
        }

        internal static void RunDestroys()
        {
            foreach (var pending in _destroys.ToList())
            {
                if (Time.time + 1e-5f >= pending.due)
                {
                    _destroys.Remove(pending);
                    if (pending.target)
                    {
                        DestroyNow(pending.target);
                    }
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed)
            {
                return;
            }
            if (target is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (target is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + target.name + "'.");
            }
            else if (target is Component c)
            {
                DestroyComponent(c);
                c.gameObjectValue.components.Remove(c);
            }
            else
            {
                target.destroyed = true;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed)
            {
                return;
            }
            bool wasActive = go.activeInHierarchy;
            // OnDisable runs on the whole hierarchy first, then OnDestroy, as Unity does.
            if (wasActive)
            {
                go.activeSelfValue = false;
                RefreshTree(go);
                go.activeSelfValue = true;
            }
            DestroyTree(go);
            Transform t = go.transformValue;
            if (t.parentValue != null)
            {
                t.parentValue.children.Remove(t);
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transformValue.children.ToList())
            {
                DestroyTree(child.gameObjectValue);
            }
            foreach (Component c in go.components.ToList())
            {
                DestroyComponent(c);
            }
            go.destroyed = true;
            objects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                if (mb.enableDelivered)
                {
                    mb.enableDelivered = false;
                    Call(mb, "OnDisable");
                }
                if (mb.awoken)
                {
                    Call(mb, "OnDestroy");
                }
                mb.coroutines.Clear();
                mb.invocations.Clear();
            }
            c.OnRemoved();
            c.destroyed = true;
            components.Remove(c);
            _pendingStart.Remove(c as MonoBehaviour);
        }
    }
}
