// Stand-in for the MBT behaviour-tree library (see README.md): the blackboard and its observable variables.
using System.Collections.Generic;
using UnityEngine;

namespace MBT
{
    /// <summary>The tree's named values: the BlackboardVariable components on the blackboard's object.</summary>
    public class Blackboard : MonoBehaviour
    {
        /// <summary>The variable with this key and type, or null.</summary>
        public T GetVariable<T>(string key) where T : BlackboardVariable
        {
            foreach (BlackboardVariable variable in GetComponents<BlackboardVariable>())
            {
                if (variable.key == key && variable is T found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Adds a variable with this key to the blackboard's object, as the editor does.</summary>
        public T AddVariable<T>(string key) where T : BlackboardVariable
        {
            T variable = gameObject.AddComponent<T>();
            variable.key = key;
            return variable;
        }
    }

    /// <summary>A named value on a blackboard.</summary>
    public abstract class BlackboardVariable : MonoBehaviour
    {
        public string key;
    }

    /// <summary>A blackboard value of type T; setting a different value tells every listener the old and the new value.</summary>
    public abstract class Variable<T> : BlackboardVariable, Observable<T>
    {
        [SerializeField]
        protected T val;

        private readonly List<ChangeListener<T>> _listeners = new List<ChangeListener<T>>();

        public T Value
        {
            get { return val; }
            set
            {
                T old = val;
                val = value;
                if (!EqualityComparer<T>.Default.Equals(old, value))
                {
                    foreach (ChangeListener<T> listener in _listeners.ToArray())
                    {
                        listener(old, value);
                    }
                }
            }
        }

        public void AddListener(ChangeListener<T> listener)
        {
            if (listener != null && !_listeners.Contains(listener))
            {
                _listeners.Add(listener);
            }
        }

        public void RemoveListener(ChangeListener<T> listener)
        {
            _listeners.Remove(listener);
        }
    }

    [AddComponentMenu("")]
    public class TransformVariable : Variable<Transform>
    {
    }

    [AddComponentMenu("")]
    public class BoolVariable : Variable<bool>
    {
    }

    [AddComponentMenu("")]
    public class FloatVariable : Variable<float>
    {
    }

    [AddComponentMenu("")]
    public class Vector3Variable : Variable<Vector3>
    {
    }
}
