/*
 * Behaviour-tree leaf that switches the guard to escort: the agent moves at escortSpeed, the
 * material turns blue and the alert shows "O.O"; rotation is left unchanged, and it always
 * succeeds.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Set Escort Config")]
    public class SetEscortConfig : Leaf
    {
        private GuardAI guard;
        void Awake() { guard = GetComponent<GuardAI>(); }
        public override NodeResult Execute()
        {
            guard.agent.isStopped = false;
            guard.agent.speed = guard.escortSpeed;
            guard.GetComponent<MeshRenderer>().material.color = Color.blue;
            guard._alertText.text = "O.O"; 
            
            return NodeResult.success;
        }
    }
}
