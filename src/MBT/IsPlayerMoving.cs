/*
 * Behaviour-tree condition that passes while the guard's current target moves faster than
 * moveThreshold, measured by its Rigidbody velocity.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu("")]
    [MBTNode("Guard/Condition/Is Player Moving")]
    public class IsPlayerMoving : Condition
    {
        public float moveThreshold = 0.1f;
        private GuardAI guard;
        private Rigidbody playerRb;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
        }

        public override void OnEnter()
        {
            // The body is fetched only while nothing is cached, so once found it is kept across
            // entries; with none, Check returns false.
            if (playerRb == null && guard.currentTarget != null)
                playerRb = guard.currentTarget.GetComponent<Rigidbody>();
        }

        public override bool Check()
        {
            if (playerRb == null) 
                return false;
            return playerRb.velocity.magnitude > moveThreshold;
        }
    }
}
