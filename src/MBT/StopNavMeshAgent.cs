/*
 * Behaviour-tree leaf that halts the guard's agent and clears its path when it is on the NavMesh;
 * agent rotation is turned off in every case.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Action/Stop Agent")]
    public class StopNavMeshAgent : Leaf
    {
        private GuardAI guard;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
        }

        public override NodeResult Execute()
        {
            if(guard.agent.isOnNavMesh)
            {
                guard.agent.isStopped = true;
                guard.agent.ResetPath();
            }
            guard.agent.updateRotation = false;

            return NodeResult.success; // Всегда возвращает Success
        }
    }
}
