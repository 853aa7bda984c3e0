/*
 * Behaviour-tree leaf that walks the guard to the target's last known position while the target is
 * unseen, failing as soon as it becomes visible and succeeding once the chase is no longer active.
 * The destination is re-sent only when it has moved or the agent was stopped.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MBT
{
    [AddComponentMenu("")]
    [MBTNode("Guard/Action/Move To Last Known")]
    public class MoveToLastKnownPlayerPosition : Leaf
    {
        public float stopDistance = 1f;
        private GuardAI guard;
        /// <summary>
        /// NaN marks that nothing was sent: its squared distance is NaN, which fails the 0.25 test,
        /// forcing a fresh SetDestination.
        /// </summary>
        private Vector3 sentDestination;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
        }

        public override void OnEnter()
        {
            sentDestination = new Vector3(float.NaN, float.NaN, float.NaN);
            guard.agent.isStopped = false;
            guard.agent.speed = guard.chaseSpeed;
            guard.agent.updateRotation = !guard.IsOnWall;
            TryRepath();
        }

        public override NodeResult Execute()
        {
            if (guard.isTargetVisible)
                return NodeResult.failure;

            if (!guard.IsChaseActive)
                return NodeResult.success;

            TryRepath();
            return NodeResult.running;
        }

        private void TryRepath()
        {
            if (guard.agent == null || !guard.agent.enabled || !guard.agent.isOnNavMesh)
                return;

            Vector3 lastKnownPos = guard.lastKnownTargetPosition;
            // Within stopDistance the agent is halted, but the leaf keeps running until the chase
            // ends.
            if (Vector3.Distance(transform.position, lastKnownPos) <= stopDistance)
            {
                if (!guard.agent.isStopped)
                    guard.agent.isStopped = true;
                return;
            }

            if (guard.agent.isStopped)
            {
                guard.agent.isStopped = false;
                sentDestination = new Vector3(float.NaN, float.NaN, float.NaN);
            }

            if (guard.agent.hasPath)
            {
                // A squared limit of 0.25 means a move of the last known position under 0.5 units
                // keeps the current path.
                if ((sentDestination - lastKnownPos).sqrMagnitude < 0.25f) return;
            }

            guard.agent.SetDestination(lastKnownPos);
            sentDestination = lastKnownPos;
        }
    }
}
