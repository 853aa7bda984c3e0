/*
 * Behaviour-tree leaf that walks the guard at patrol speed toward its current target, re-sending
 * the target's position every 0.2 seconds and succeeding within 1 unit.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Condition/Kite To Player")]
    public class MoveToPlayer : Leaf
    {
        private GuardAI guard;
        private float repathInterval = 0.2f;
        private float repathTimer = 0f;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
        }

        public override void OnEnter()
        {
            repathTimer = 0f;
            guard.agent.isStopped = false;
            guard.agent.speed = guard.patrolSpeed;
            // Without a target no destination is set here, and Execute fails on its first tick.
            if (guard.currentTarget != null)
                guard.agent.SetDestination(guard.currentTarget.position);
            guard.agent.updateRotation = !guard.IsOnWall;
        }

        public override NodeResult Execute()
        {
            if (guard.currentTarget == null) return NodeResult.failure;

            repathTimer += Time.deltaTime;
            // The timer is reset to zero, not reduced by the interval, so any overshoot is dropped
            // and the period runs a little over 0.2 seconds.
            if (repathTimer > repathInterval)
            {
                repathTimer = 0f;
                guard.agent.SetDestination(guard.currentTarget.position);
            }

            if (!guard.agent.pathPending && guard.agent.remainingDistance < 1.0f)
                return NodeResult.success;

            return NodeResult.running;
        }
    }
}
