/*
 * Behaviour-tree leaf that makes the guard flee its current target each tick until it is at least
 * fleeDistance away, then succeeds; it fails with no target or no enabled agent.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Action/Panic Run Away")]
    public class PanicRunAway : Leaf
    {
        private GuardAI guard;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
        }

        public override NodeResult Execute()
        {
            if (guard.currentTarget == null)
                return NodeResult.failure;

            if (guard.agent == null || !guard.agent.enabled)
                return NodeResult.failure;

            // Straight-line distance, not path length; e.g. with fleeDistance 10, a guard exactly
            // 10 units away already succeeds because of >=.
            if (Vector3.Distance(transform.position, guard.currentTarget.position) >= guard.fleeDistance)
                return NodeResult.success;

            guard.FleeFrom(guard.currentTarget.position);
            return NodeResult.running;
        }

        private NodeResult TryRandomFlee()
        {
            if (UnityEngine.AI.NavMesh.SamplePosition(Random.insideUnitSphere * 10f + transform.position, out var hit, 2f, UnityEngine.AI.NavMesh.AllAreas))
            {
                guard.agent.speed = guard.panicSpeed;
                guard.agent.updateRotation = !guard.IsOnWall;
                guard.agent.SetDestination(hit.position);
                return NodeResult.success;
            }
            return NodeResult.failure;
        }
    }
}
