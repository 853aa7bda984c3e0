/*
 * Behaviour-tree leaf that sends the guard to the last heard noise position, abandoning it and
 * clearing the path as soon as a chase is active or the target is visible.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Move To Noise")]
    public class MoveToNoise : Leaf
    {
        private GuardAI guard;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
        }

        public override void OnEnter()
        {
            if (ShouldIgnoreNoise())
                return;

            guard.agent.isStopped = false;
            guard.agent.SetDestination(guard.lastNoisePosition);
        }

        public override NodeResult Execute()
        {
            if (ShouldIgnoreNoise())
            {
                // The path is cleared only when the agent is enabled and on the NavMesh.
                if (guard.agent.enabled && guard.agent.isOnNavMesh)
                    guard.agent.ResetPath();
                return NodeResult.failure;
            }

            Debug.Log("иду к точке шума");
            // remainingDistance is trusted only once no path is pending; under 0.5 units counts as
            // arrival.
            if (!guard.agent.pathPending && guard.agent.remainingDistance < 0.5f)
            {
                Debug.Log("в точке шума");
                return NodeResult.success;
            }

            // No path and none pending means the request failed or the path was dropped.
            if (!guard.agent.hasPath && !guard.agent.pathPending)
            {
                Debug.Log("не смог дойти до точки шума...");
                return NodeResult.failure;
            }
            
            return NodeResult.running;
        }

        private bool ShouldIgnoreNoise()
        {
            return guard == null || guard.IsChaseActive || guard.isTargetVisible;
        }
    }
}
