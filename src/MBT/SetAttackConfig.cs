/*
 * Behaviour-tree leaf that prepares the attack state: the agent stops turning itself, halts unless
 * the guard is on a wall, the alert text shows "!", and it always succeeds.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Set Attack Config")]
    public class SetAttackConfig : Leaf
    {
        private GuardAI guard;
        void Awake() { guard = GetComponent<GuardAI>(); }
        public override NodeResult Execute()
        {
            guard.agent.updateRotation = false;
            guard.agent.isStopped = !guard.IsOnWall;
            guard._alertText.text = "!";
            
            return NodeResult.success;
        }
    }
}
