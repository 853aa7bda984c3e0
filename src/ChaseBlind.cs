/*
 * Behaviour-tree leaf that walks this object's NavMeshAgent toward a target without any sight
 * check. Execute re-sends the target's position each tick so a moving target is tracked, and fails
 * when there is no agent or target. OnExit clears the path so the agent stops.
 */
using UnityEngine;
using UnityEngine.AI;
using MBT;

[MBTNode("Ally Logic/Chase Blind (No Vision Check)")]
[AddComponentMenu("")]
public class ChaseBlind : Leaf
{
    public TransformReference targetToChase;
    public FloatReference speed;
    public float stopDistance = 2f;

    private NavMeshAgent agent;

    public override void OnEnter()
    {
        if (agent == null)
        {
            agent = GetComponent<NavMeshAgent>();
        }

        if (agent != null)
        {
            agent.speed = speed.Value;
            agent.stoppingDistance = stopDistance;
        }
    }

    public override NodeResult Execute()
    {
        if (agent == null) return NodeResult.failure;
        
        if (targetToChase.Value == null) return NodeResult.failure;

        agent.SetDestination(targetToChase.Value.position);


        // The pending check keeps a just-set destination, whose remainingDistance is not yet
        // settled, from counting as arrival.
        if (!agent.pathPending && agent.remainingDistance <= agent.stoppingDistance)
        {
            return NodeResult.success;
        }

        return NodeResult.running;
    }

    public override void OnExit()
    {

        if (agent != null && agent.enabled)
        {
            agent.ResetPath();
        }
    }
    
}
