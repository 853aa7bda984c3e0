// Stand-in for the MBT behaviour-tree library (see README.md): the blackboard and its variables.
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

    /// <summary>A blackboard value of type T.</summary>
    public abstract class Variable<T> : BlackboardVariable
    {
        [SerializeField]
        protected T val;

        public T Value
        {
            get { return val; }
            set { val = value; }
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
