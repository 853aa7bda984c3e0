// Stand-in for the MBT behaviour-tree library (see README.md): node fields that hold a constant or name a blackboard variable.
using System;
using UnityEngine;

namespace MBT
{
    /// <summary>
    /// A node's field that holds either a constant (useConstant) or the key of a blackboard
    /// variable. The blackboard is the one set here, else the one of the node's tree.
    /// </summary>
    [Serializable]
    public abstract class BaseReference
    {
        public bool useConstant = true;
        public string key;
        public Blackboard blackboard;

        internal Node owner;

        /// <summary>True when the reference names a variable that cannot be found.</summary>
        public bool isInvalid
        {
            get { return !useConstant && FindVariable() == null; }
        }

        internal abstract BlackboardVariable FindVariable();

        protected Blackboard FindBlackboard()
        {
            if (blackboard != null)
            {
                return blackboard;
            }
            return owner != null ? owner.FindBlackboard() : null;
        }
    }

    /// <summary>A reference to a value of type T, kept in a variable of type V.</summary>
    [Serializable]
    public abstract class Reference<T, V> : BaseReference where V : Variable<T>
    {
        public T constantValue;

        protected Reference()
        {
        }

        /// <summary>EnableConstant starts as a constant; DisableConstant must name a variable.</summary>
        protected Reference(VarRefMode mode)
        {
            useConstant = mode == VarRefMode.EnableConstant;
        }

        protected Reference(T constant)
        {
            useConstant = true;
            constantValue = constant;
        }

        protected Reference(string key)
        {
            useConstant = false;
            this.key = key;
        }

        /// <summary>The constant, or the variable's value (default when it is missing); setting writes the same place.</summary>
        public T Value
        {
            get
            {
                if (useConstant)
                {
                    return constantValue;
                }
                V variable = Find();
                return variable != null ? variable.Value : default;
            }
            set
            {
                if (useConstant)
                {
                    constantValue = value;
                    return;
                }
                V variable = Find();
                if (variable != null)
                {
                    variable.Value = value;
                }
            }
        }

        internal override BlackboardVariable FindVariable()
        {
            return Find();
        }

        private V Find()
        {
            Blackboard board = FindBlackboard();
            return board != null ? board.GetVariable<V>(key) : null;
        }
    }

    [Serializable]
    public class TransformReference : Reference<Transform, TransformVariable>
    {
        public TransformReference()
        {
        }

        public TransformReference(string key) : base(key)
        {
        }
    }

    [Serializable]
    public class FloatReference : Reference<float, FloatVariable>
    {
        public FloatReference()
        {
        }

        public FloatReference(float constant) : base(constant)
        {
        }

    }

    [Serializable]
    public class Vector3Reference : Reference<Vector3, Vector3Variable>
    {
        public Vector3Reference()
        {
        }

        public Vector3Reference(VarRefMode mode) : base(mode)
        {
        }

    }
}
