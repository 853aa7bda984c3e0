// Stand-in for the MBT behaviour-tree library (see README.md): nodes, their results, conditions and composites.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MBT
{
    /// <summary>What a node reports after a tick: success, failure, or running (ask again next tick).</summary>
    public sealed class NodeResult
    {
        public static readonly NodeResult success = new NodeResult(Status.Success);
        public static readonly NodeResult failure = new NodeResult(Status.Failure);
        public static readonly NodeResult running = new NodeResult(Status.Running);

        public readonly Status status;

        private NodeResult(Status status)
        {
            this.status = status;
        }
    }

    /// <summary>The node's name in the editor's node menu, and its place in that menu.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class MBTNodeAttribute : Attribute
    {
        public readonly string name;
        public readonly int order;

        public MBTNodeAttribute(string name = null, int order = 1000)
        {
            this.name = name;
            this.order = order;
        }
    }

    /// <summary>
    /// A node of a behaviour tree: a component, normally on the tree's own object (the game's nodes
    /// find GuardAI with GetComponent). The tree walks the nodes from its Root each tick (see
    /// MonoBehaviourTree). A node is entered (OnAllowInterrupt the first time in its parent's run,
    /// then OnEnter), stepped each tick while it is running, and exited (OnExit) when it finishes
    /// or is aborted; OnDisallowInterrupt follows when its parent's run ends, so a condition keeps
    /// observing while the branches it guards, or those after it, run.
    /// </summary>
    public abstract class Node : MonoBehaviour
    {
        private static readonly Dictionary<Type, FieldInfo[]> _referenceFields = new Dictionary<Type, FieldInfo[]>();

        internal Node parentNode;
        internal MonoBehaviourTree runningTree;
        internal bool entered;
        internal bool interruptAllowed;

        protected Node()
        {
            PrepareReferences();
        }

        public virtual void OnAllowInterrupt()
        {
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void OnDisallowInterrupt()
        {
        }

        /// <summary>Whether the node is set up well enough to run; the tree checks it once, before its first tick.</summary>
        public virtual bool IsValid()
        {
            return true;
        }

        internal virtual IEnumerable<Node> ChildNodes
        {
            get { return Array.Empty<Node>(); }
        }

        /// <summary>One tick of this node's own work, once it is entered.</summary>
        internal abstract NodeResult Step();

        /// <summary>Runs the node for one tick under its parent: enters it if needed, steps it, and exits it when it is done.</summary>
        internal NodeResult Run(Node parent, MonoBehaviourTree tree)
        {
            parentNode = parent;
            runningTree = tree;
            if (!entered)
            {
                PrepareReferences();
                if (!interruptAllowed)
                {
                    interruptAllowed = true;
                    OnAllowInterrupt();
                }
                entered = true;
                OnEnter();
            }
            NodeResult result = Step() ?? NodeResult.failure;
            if (result.status != Status.Running)
            {
                Exit();
            }
            return result;
        }

        /// <summary>Leaves the node: a running child is left first, then every child stops observing, then OnExit.</summary>
        internal void Exit()
        {
            if (!entered)
            {
                return;
            }
            foreach (Node child in ChildNodes)
            {
                if (child != null)
                {
                    child.Exit();
                    child.Disallow();
                }
            }
            entered = false;
            ResetProgress();
            OnExit();
        }

        /// <summary>Ends the node's observation (its parent's run is over).</summary>
        internal void Disallow()
        {
            if (!interruptAllowed)
            {
                return;
            }
            interruptAllowed = false;
            OnDisallowInterrupt();
            ForgetSnapshot();
        }

        internal virtual void ResetProgress()
        {
        }

        internal virtual void ForgetSnapshot()
        {
        }

        internal virtual int IndexOfChild(Node child)
        {
            return 0;
        }

        /// <summary>The index of the child this node is running or will run next.</summary>
        internal virtual int CurrentIndex
        {
            get { return 0; }
        }

        /// <summary>Aborts the running work from the child at this index on: the next tick resumes at that child.</summary>
        internal virtual void AbortFrom(int index)
        {
            foreach (Node child in ChildNodes)
            {
                if (child != null)
                {
                    child.Exit();
                }
            }
        }

        /// <summary>The blackboard the node's references read: its tree's, else one on its object or above.</summary>
        internal Blackboard FindBlackboard()
        {
            MonoBehaviourTree tree = runningTree;
            if (tree == null)
            {
                tree = GetComponentInParent<MonoBehaviourTree>(true);
            }
            if (tree != null)
            {
                Blackboard found = tree.FindBlackboard();
                if (found != null)
                {
                    return found;
                }
            }
            return GetComponentInParent<Blackboard>(true);
        }

        /// <summary>
        /// As Unity's serializer does for a component's serialized fields of a serializable class,
        /// every reference field left null gets an instance; each reference learns its node, so it
        /// finds the blackboard through the node's tree.
        /// </summary>
        private void PrepareReferences()
        {
            Type type = GetType();
            if (!_referenceFields.TryGetValue(type, out FieldInfo[] fields))
            {
                var found = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Node); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(BaseReference).IsAssignableFrom(f.FieldType))
                        {
                            found.Add(f);
                        }
                    }
                }
                fields = found.ToArray();
                _referenceFields[type] = fields;
            }
            foreach (FieldInfo f in fields)
            {
                var reference = (BaseReference)f.GetValue(this);
                bool serialized = !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)));
                if (reference == null && serialized && !f.FieldType.IsAbstract)
                {
                    reference = (BaseReference)Activator.CreateInstance(f.FieldType);
                    f.SetValue(this, reference);
                }
                if (reference != null)
                {
                    reference.owner = this;
                }
            }
        }
    }

    /// <summary>A node that does the work: Execute is called each tick while it runs.</summary>
    public abstract class Leaf : Node
    {
        public abstract NodeResult Execute();

        internal override NodeResult Step()
        {
            return Execute();
        }
    }

    /// <summary>
    /// A check. Without a child it is a leaf that succeeds when Check holds and fails otherwise;
    /// with a child it guards it, running the child only when Check holds.
    /// A condition that observes a value (see IsPlayerVisible) calls ObtainTreeSnapshot when it is
    /// allowed to interrupt, and EvaluateConditionAndTryAbort(abort) when the value changes. When
    /// Check now gives the other answer than when it last ran:
    /// Self: if it held and no longer does while the branch that needed it runs (its child, or the
    /// nodes after it in a Sequence), that branch is aborted;
    /// LowerPriority: if it failed and now holds while a node after it in a Selector runs, that node
    /// is aborted; Both: either. After an abort the parent resumes at the condition on the next tick.
    /// </summary>
    public abstract class Condition : Node
    {
        /// <summary>The node this condition guards, or null for a plain check.</summary>
        public Node child;

        internal bool lastResult;
        private MonoBehaviourTree _snapshotTree;
        private Node _snapshotParent;

        public abstract bool Check();

        internal override IEnumerable<Node> ChildNodes
        {
            get { return child == null ? Array.Empty<Node>() : new[] { child }; }
        }

        internal override NodeResult Step()
        {
            if (child == null || !child.entered)
            {
                lastResult = Check();
                if (!lastResult)
                {
                    return NodeResult.failure;
                }
                if (child == null)
                {
                    return NodeResult.success;
                }
            }
            return child.Run(this, runningTree);
        }

        /// <summary>Records where in the running tree this condition stands, so that a later change can abort there.</summary>
        protected void ObtainTreeSnapshot()
        {
            _snapshotTree = runningTree;
            _snapshotParent = parentNode;
        }

        /// <summary>Checks again and aborts as the abort mode says (see the class summary); a tick in progress finishes first.</summary>
        protected void EvaluateConditionAndTryAbort(Abort abortType)
        {
            if (abortType == Abort.None || _snapshotTree == null)
            {
                return;
            }
            _snapshotTree.RequestAbort(this, abortType);
        }

        internal override void ForgetSnapshot()
        {
            _snapshotTree = null;
            _snapshotParent = null;
        }

        internal void TryAbort(Abort abortType)
        {
            Node parent = _snapshotParent;
            if (!interruptAllowed || parent == null || !parent.entered)
            {
                return;
            }
            bool now = Check();
            if (now == lastResult)
            {
                return;
            }
            int index = parent.IndexOfChild(this);
            int running = parent.CurrentIndex;
            var composite = parent as Composite;
            bool self = abortType == Abort.Self || abortType == Abort.Both;
            bool lower = abortType == Abort.LowerPriority || abortType == Abort.Both;
            bool guardedRuns = running == index ? entered : running > index && composite != null && composite.ContinueOn == Status.Success;
            bool lowerRuns = running > index && composite != null && composite.ContinueOn == Status.Failure;
            if ((self && lastResult && !now && guardedRuns) || (lower && !lastResult && now && lowerRuns))
            {
                parent.AbortFrom(index);
            }
        }
    }

    /// <summary>A node with an ordered list of children, the first the highest priority.</summary>
    public abstract class Composite : Node
    {
        public List<Node> children = new List<Node>();

        internal int current;

        /// <summary>The child result on which the composite goes on to the next child; any other result ends it with that result.</summary>
        internal abstract Status ContinueOn { get; }

        internal override IEnumerable<Node> ChildNodes
        {
            get { return children; }
        }

        internal override NodeResult Step()
        {
            while (current < children.Count)
            {
                Node next = children[current];
                if (next != null)
                {
                    NodeResult result = next.Run(this, runningTree);
                    if (result.status == Status.Running)
                    {
                        return NodeResult.running;
                    }
                    if (result.status != ContinueOn)
                    {
                        return result;
                    }
                }
                current++;
            }
            return ContinueOn == Status.Success ? NodeResult.success : NodeResult.failure;
        }

        internal override void ResetProgress()
        {
            current = 0;
        }

        internal override int IndexOfChild(Node child)
        {
            return children.IndexOf(child);
        }

        internal override int CurrentIndex
        {
            get { return current; }
        }

        internal override void AbortFrom(int index)
        {
            if (current < children.Count && children[current] != null)
            {
                children[current].Exit();
            }
            for (int i = index + 1; i <= current && i < children.Count; i++)
            {
                if (children[i] != null)
                {
                    children[i].Disallow();
                }
            }
            current = index;
        }
    }

    /// <summary>Runs its children in order while they succeed: fails with the first that fails, succeeds when all did.</summary>
    [AddComponentMenu("")]
    [MBTNode("Sequence", 10)]
    public class Sequence : Composite
    {
        internal override Status ContinueOn
        {
            get { return Status.Success; }
        }
    }

    /// <summary>Runs its children in order until one succeeds: succeeds with it, fails when all failed.</summary>
    [AddComponentMenu("")]
    [MBTNode("Selector", 10)]
    public class Selector : Composite
    {
        internal override Status ContinueOn
        {
            get { return Status.Failure; }
        }
    }

    /// <summary>Where the tree starts: it runs its one child.</summary>
    [AddComponentMenu("")]
    public class Root : Node
    {
        public Node child;

        internal override IEnumerable<Node> ChildNodes
        {
            get { return child == null ? Array.Empty<Node>() : new[] { child }; }
        }

        internal override NodeResult Step()
        {
            return child == null ? NodeResult.failure : child.Run(this, runningTree);
        }
    }
}
