// Stand-in for the Unity engine (see README.md): the host's navigation step, moving every active NavMeshAgent.
using System.Linq;
using UnityEngine.AI;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        static partial void UpdateNavigation(float deltaTime)
        {
            foreach (NavMeshAgent agent in World.components.OfType<NavMeshAgent>().ToList())
            {
                if (!agent.destroyed)
                {
                    agent.Simulate(deltaTime);
                }
            }
        }
    }
}
