/*
 * Behaviour-tree leaf that restores patrol settings, but fails without changing anything while the
 * target is visible, a chase is active or a conversation is running.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Set Patrol Config")]
    public class SetPatrolConfig : Leaf
    {
        private GuardAI guard;
        void Awake() { guard = GetComponent<GuardAI>(); }
        public override NodeResult Execute()
        {
            if (guard.isTargetVisible || guard.IsChaseActive || guard.conversationActive) return NodeResult.failure;

            guard.agent.speed = guard.patrolSpeed;
            guard.agent.isStopped = false;
            guard.agent.updateRotation = !guard.IsOnWall;
            guard._alertText.text = "";
            
            return NodeResult.success;
        }
    }
}
