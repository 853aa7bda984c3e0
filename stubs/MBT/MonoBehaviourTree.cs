// Stand-in for the MBT behaviour-tree library (see README.md): the tree component and the executor that ticks it.
using System.Collections.Generic;
using UnityEngine;

namespace MBT
{
    /// <summary>
    /// A behaviour tree. Its nodes are components, normally all on the tree's own object (the
    /// game's nodes look up GuardAI there), with a Blackboard and its variables beside them.
    /// Assembling a tree in code, as a scene would hold it:
    /// <code>
    /// var tree = guard.AddComponent&lt;MonoBehaviourTree&gt;();   // MBTExecutor adds it too
    /// guard.AddComponent&lt;MBTExecutor&gt;();                     // ticks the tree each Update
    /// var bb = guard.AddComponent&lt;Blackboard&gt;();
    /// bb.AddVariable&lt;TransformVariable&gt;("Target");
    /// var root = guard.AddComponent&lt;Root&gt;();
    /// var top = guard.AddComponent&lt;Selector&gt;();
    /// root.child = top;                                          // the Root has one child
    /// var visible = guard.AddComponent&lt;IsPlayerVisible&gt;();
    /// visible.abort = Abort.Both;
    /// var attack = guard.AddComponent&lt;Sequence&gt;();
    /// attack.children.Add(guard.AddComponent&lt;SetAttackConfig&gt;());
    /// attack.children.Add(guard.AddComponent&lt;ShootAction&gt;());
    /// visible.child = attack;                                    // a condition may guard one child
    /// top.children.Add(visible);                                 // composites: ordered children
    /// top.children.Add(guard.AddComponent&lt;SetPatrolConfig&gt;());
    /// </code>
    /// The tree finds its Root on its object (or below) unless <see cref="root"/> is set, and its
    /// Blackboard on its object unless <see cref="blackboard"/> is set. A reference field of a node
    /// (TransformReference...) reads the variable named by its key from that blackboard.
    /// Each Tick notifies the IMonoBehaviourTreeTickListener components of the tree's object, then
    /// walks from the Root: composites resume at the child they were running, a running leaf is
    /// stepped again (OnEnter once when entered, Execute each tick, OnExit when it finishes or is
    /// aborted). When the Root finishes, the next tick starts again from the Root. Aborts asked by
    /// observing conditions (see Condition) apply at once, or after the tick if one is in progress.
    /// A disabled tree keeps its place; MBTExecutor does not tick it until it is enabled again.
    /// </summary>
    [DisallowMultipleComponent]
    public class MonoBehaviourTree : MonoBehaviour
    {
        public Blackboard blackboard;
        public Root root;

        private bool _ticking;
        private bool _validated;
        private readonly List<(Condition condition, Abort abort)> _pendingAborts = new List<(Condition, Abort)>();

        public void Tick()
        {
            if (_ticking)
            {
                return;
            }
            Root start = FindRoot();
            if (start == null)
            {
                return;
            }
            _ticking = true;
            try
            {
                if (!_validated)
                {
                    _validated = true;
                    Validate(start);
                }
                foreach (IMonoBehaviourTreeTickListener listener in GetComponents<IMonoBehaviourTreeTickListener>())
                {
                    listener.OnBehaviourTreeTick();
                }
                NodeResult result = start.Run(null, this);
                if (result.status != Status.Running)
                {
                    start.Disallow();
                }
            }
            finally
            {
                _ticking = false;
                ApplyPendingAborts();
            }
        }

        internal Blackboard FindBlackboard()
        {
            if (blackboard == null)
            {
                blackboard = GetComponent<Blackboard>();
            }
            return blackboard;
        }

        internal void RequestAbort(Condition condition, Abort abort)
        {
            if (_ticking)
            {
                _pendingAborts.Add((condition, abort));
                return;
            }
            if (isActiveAndEnabled && condition != null)
            {
                condition.TryAbort(abort);
            }
        }

        private void ApplyPendingAborts()
        {
            var pending = new List<(Condition condition, Abort abort)>(_pendingAborts);
            _pendingAborts.Clear();
            foreach (var request in pending)
            {
                RequestAbort(request.condition, request.abort);
            }
        }

        private Root FindRoot()
        {
            if (root == null)
            {
                root = GetComponentInChildren<Root>(true);
            }
            return root;
        }

        private static void Validate(Node node)
        {
            if (node == null)
            {
                return;
            }
            if (!node.IsValid())
            {
                Debug.LogWarning("MonoBehaviourTree: node " + node.GetType().Name + " on " + node.name + " is not valid.");
            }
            foreach (Node child in node.ChildNodes)
            {
                Validate(child);
            }
        }
    }

    /// <summary>Ticks the tree on its object once per Update while both are enabled.</summary>
    [RequireComponent(typeof(MonoBehaviourTree))]
    public class MBTExecutor : MonoBehaviour
    {
        public MonoBehaviourTree monoBehaviourTree;

        private void Awake()
        {
            if (monoBehaviourTree == null)
            {
                monoBehaviourTree = GetComponent<MonoBehaviourTree>();
            }
        }

        private void Update()
        {
            if (monoBehaviourTree != null && monoBehaviourTree.isActiveAndEnabled)
            {
                monoBehaviourTree.Tick();
            }
        }
    }
}
