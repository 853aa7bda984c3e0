/*
 * Behaviour-tree leaf that switches the guard to checking: checking speed, agent moving, agent
 * rotation only off walls, a yellow material and a "?" alert; it always succeeds.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Set Checking Config")]
    public class SetCheckingConfig : Leaf
    {
        private GuardAI guard;
        void Awake() { guard = GetComponent<GuardAI>(); }
        public override NodeResult Execute()
        {
            guard.agent.speed = guard.checkingSpeed;
            guard.agent.isStopped = false;
            guard.agent.updateRotation = !guard.IsOnWall;
            guard.GetComponent<MeshRenderer>().material.color = Color.yellow;
            guard._alertText.text = "?"; 
            
            return NodeResult.success;
        }
    }
}
