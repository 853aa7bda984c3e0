/*
 * Behaviour-tree leaf that advances on the target in short angled runs: each run aims moveDistance
 * units along a blend of the direction to the target and one side, picked at random on entry and
 * kept while the node runs. A new point is chosen every 3 seconds; the leaf succeeds within 1 unit
 * of its destination and fails when the target is lost or no path exists.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Action/Tactical Advance")]
    public class TacticalAdvance : Leaf
    {
        [Header("Настройки движения")]
        [Tooltip("Как сильно стремиться к игроку (1 = сильно, 0.5 = слабее)")]
        public float forwardWeight = 1.0f;
        [Tooltip("Как сильно смещаться вбок (1 = широкий стрейф, 0 = по прямой)")]
        public float sideWeight = 0.8f;
        [Tooltip("Дистанция одного тактического перебега")]
        public float moveDistance = 4.0f;
        private float repathInterval = 3f; // Менять курс каждые 3 секунды
        private float repathTimer = 0f;
        private float currentSideDirection = 1f;
        private GuardAI guard;

        void Awake() { guard = GetComponent<GuardAI>(); }

        public override void OnEnter()
        {
            guard.agent.isStopped = false;
            guard.agent.speed = guard.patrolSpeed; // Идем медленно и тактически
            guard.agent.updateRotation = !guard.IsOnWall;
            repathTimer = 0f;
            
            // Случайно выбираем сторону обхода: влево или вправо
            currentSideDirection = Random.Range(0, 2) == 0 ? 1f : -1f;
            // Without a target there is nowhere to advance; Execute then fails.
            if (guard.currentTarget != null) CalculateTacticalMove();
        }

        public override NodeResult Execute()
        {
            if (guard.currentTarget == null) return NodeResult.failure;

            repathTimer += Time.deltaTime;
            if (repathTimer > repathInterval)
            {
                CalculateTacticalMove();
                repathTimer = 0f;
            }

            if (!guard.agent.pathPending && guard.agent.remainingDistance < 1.0f)
                return NodeResult.success;

            if (!guard.agent.hasPath && !guard.agent.pathPending)
                return NodeResult.failure;

            return NodeResult.running;
        }

        private void CalculateTacticalMove()
        {
            Vector3 up = Vector3.up;
            guard.TryGetSurfaceUp(out up);

            Vector3 toPlayer = guard.ProjectOnSurface(guard.currentTarget.position - transform.position);
            // A target under 0.01 units away on the surface leaves the current destination
            // unchanged.
            if (toPlayer.sqrMagnitude < 0.0001f)
                return;                      

            toPlayer.Normalize();

            // With world up and the target due +Z, Cross gives +X; currentSideDirection -1 turns
            // it to -X.
            Vector3 sideDirection = Vector3.Cross(up, toPlayer) * currentSideDirection;

            // With the default weights, forward (0,0,1) plus side (0.8,0,0) normalizes to about
            // (0.62,0,0.78), roughly 39 degrees off the target line.
            Vector3 desiredDir = (toPlayer * forwardWeight + sideDirection * sideWeight).normalized;

            NavMeshHit hit;
            // The aimed point is snapped within 3 units; if no NavMesh lies there, the guard heads
            // straight for the target instead.
            if (UnityEngine.AI.NavMesh.SamplePosition(transform.position + desiredDir * moveDistance, out hit, 3.0f, UnityEngine.AI.NavMesh.AllAreas))
            {
                guard.agent.SetDestination(hit.position);
            }
            else
            {
                guard.agent.SetDestination(guard.currentTarget.position);
            }
        }
    }
}
