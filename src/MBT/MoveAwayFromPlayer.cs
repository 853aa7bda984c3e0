/*
 * Behaviour-tree leaf that steps the guard sideways across the line toward its visible target
 * while keeping line of sight, or sends it to a nearby wall link when it is not on a wall. OnEnter
 * picks the destination once, Execute reports progress while the guard keeps facing the target,
 * and OnExit restores the stopping distance and rotation and calls EndKite. The first side to try
 * is random from Awake and flips whenever that side is rejected, so the preference carries over
 * between runs.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Condition/Kite Away From Player")]
    public class MoveAwayFromPlayer : Leaf
    {
        [Tooltip("Длина шага строго вбок от линии на игрока.")]
        public float stepDistance = 2.5f;
        [Tooltip("Короче этого шага сторона считается непроходимой.")]
        public float minStepDistance = 1f;
        [Tooltip("Если линк на стену ближе этого пути, кайт уходит по нему.")]
        public float wallLinkRange = 6f;

        private GuardAI guard;
        private float sideSign = 1f;
        private bool stepAccepted;
        private bool _climbingToWall;
        private float previousStoppingDistance;
        /// <summary>
        /// Guards the saved stopping distance, so a second OnEnter before OnExit does not overwrite
        /// the original value with the 0.2 override.
        /// </summary>
        private bool stoppingDistanceOverridden;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
            sideSign = Random.value < 0.5f ? 1f : -1f;
        }

        public override void OnEnter()
        {
            stepAccepted = false;
            _climbingToWall = false;

            // Every early return from here on leaves stepAccepted false, so Execute fails on its
            // first tick.
            if (guard == null || guard.agent == null || guard.currentTarget == null || !guard.isTargetVisible)
                return;

            if (!guard.agent.enabled || !guard.agent.isOnNavMesh)
                return;

            if (!stoppingDistanceOverridden)
            {
                previousStoppingDistance = guard.agent.stoppingDistance;
                guard.agent.stoppingDistance = 0.2f;
                stoppingDistanceOverridden = true;
            }
            guard.agent.isStopped = false;
            guard.agent.speed = guard.chaseSpeed;
            guard.agent.updateRotation = false;
            guard.BeginKite();

            Vector3 linkPoint;
            // The wall escape takes priority over the side step; its arrival is judged by IsOnWall
            // rather than by distance.
            if (!guard.IsOnWall && guard.TryGetNearbyLinkToWall(wallLinkRange, out linkPoint))
            {
                guard.agent.SetDestination(linkPoint);
                stepAccepted = true;
                _climbingToWall = true;
                return;
            }

            NavMeshHit origin;
            // The origin is snapped to the NavMesh within 1.5 units so the raycasts in TrySide
            // start on the mesh.
            if (!NavMesh.SamplePosition(transform.position, out origin, 1.5f, NavMesh.AllAreas))
                return;

            Vector3 flat = guard.ProjectOnSurface(guard.currentTarget.position - transform.position);
            // A squared length under 0.04 means the projected distance to the target is under 0.2,
            // too short to define a side.
            if (flat.sqrMagnitude < 0.04f)
                return;

            Vector3 up = Vector3.up;
            // Off a wall the side axis is built on world up; on a wall, up is taken from
            // TryGetSurfaceUp's output.
            if (guard.IsOnWall)
                guard.TryGetSurfaceUp(out up);

            // Example: with world up and the target due +Z, Cross(up, forward) gives +X; sideSign
            // -1 turns it to -X.
            Vector3 sideDirection = Vector3.Cross(up, flat.normalized);

            Vector3 destination;
            // The preferred side is tried first, then the other; the flipped sign is kept, and if
            // both fail the path is cleared and the leaf fails.
            if (!TrySide(origin.position, sideDirection * sideSign, out destination))
            {
                sideSign = -sideSign;
                if (!TrySide(origin.position, sideDirection * sideSign, out destination))
                {
                    if (guard.agent.isOnNavMesh)
                        guard.agent.ResetPath();
                    return;
                }
            }

            guard.agent.SetDestination(destination);
            stepAccepted = true;
        }

        public override NodeResult Execute()
        {
            if (!stepAccepted || guard.currentTarget == null || !guard.isTargetVisible)
                return NodeResult.failure;

            guard.FaceCurrentTarget(10f);

            // A wall run succeeds once the guard is on the wall and fails only when there is no
            // path, none pending, and no off-mesh link in progress.
            if (_climbingToWall)
            {
                if (guard.IsOnWall)
                    return NodeResult.success;
                if (!guard.agent.pathPending && !guard.agent.hasPath && !guard.agent.isOnOffMeshLink)
                    return NodeResult.failure;
                return NodeResult.running;
            }

            if (guard.agent.pathPending)
                return NodeResult.running;
            if (!guard.agent.hasPath)
                return NodeResult.failure;

            // With the 0.2 override, the threshold is max(0.35, 0.2) + 0.05 = 0.4 units of
            // remaining distance.
            float reached = Mathf.Max(0.35f, guard.agent.stoppingDistance);
            if (guard.agent.remainingDistance <= reached + 0.05f)
                return NodeResult.success;

            return NodeResult.running;
        }

        public override void OnExit()
        {
            if (guard == null || guard.agent == null)
                return;

            if (stoppingDistanceOverridden)
            {
                guard.agent.stoppingDistance = previousStoppingDistance;
                stoppingDistanceOverridden = false;
            }
            if (guard.agent.enabled)
                guard.agent.updateRotation = !guard.IsOnWall;
            guard.EndKite();
        }

        /// <summary>
        /// Accepts a step only if the snapped point moved at least minStepDistance, points within
        /// about 45 degrees of the intended side (dot at least 0.7) and keeps line of sight.
        /// </summary>
        private bool TrySide(Vector3 start, Vector3 sideDirection, out Vector3 destination)
        {
            destination = start;
            Vector3 probePoint = start + sideDirection * stepDistance;
            Vector3 sampleCenter = probePoint;

            NavMeshHit edge;
            // When the mesh ends before the probe, the sample center is pulled back from the edge
            // toward the start by the agent radius (at least 0.2, or 0.3 without an agent), e.g.
            // radius 0.5 gives 0.5 back.
            if (NavMesh.Raycast(start, probePoint, out edge, NavMesh.AllAreas))
            {
                Vector3 back = guard.ProjectOnSurface(start - edge.position);
                if (back.sqrMagnitude < 0.0001f)
                    return false;
                float inset = guard.agent != null ? Mathf.Max(0.2f, guard.agent.radius) : 0.3f;
                sampleCenter = edge.position + back.normalized * inset;
            }

            NavMeshHit onNavMesh;
            // The sample radius is 0.4, so a center farther than that from any mesh rejects this
            // side.
            if (!NavMesh.SamplePosition(sampleCenter, out onNavMesh, 0.4f, NavMesh.AllAreas))
                return false;

            Vector3 pos = onNavMesh.position;
            Vector3 moved = guard.ProjectOnSurface(pos - start);

            if (moved.magnitude < minStepDistance)
                return false;
            if (Vector3.Dot(moved.normalized, sideDirection.normalized) < 0.7f)
                return false;
            if (!KeepsLineOfSight(start, pos))
                return false;

            destination = pos;
            return true;
        }

        /// <summary>
        /// Shifts the current eye by the step's offset and raycasts to half a unit above the target
        /// against obstructionMask, ignoring triggers; any hit means the new spot would lose sight.
        /// </summary>
        private bool KeepsLineOfSight(Vector3 start, Vector3 navPoint)
        {
            if (guard.currentTarget == null)
                return false;

            // Without an eye transform, the eye is taken as 1.6 units above the guard.
            Vector3 eyeNow = guard.eyePosition != null ? guard.eyePosition.position : transform.position + Vector3.up * 1.6f;
            Vector3 eye = eyeNow + (navPoint - start);
            Vector3 toTarget = guard.currentTarget.position + Vector3.up * 0.5f - eye;
            float length = toTarget.magnitude;

            // Under 0.05 the ray would have no usable direction, so the point counts as visible.
            if (length < 0.05f)
                return true;

            return !Physics.Raycast(eye, toTarget / length, length, guard.obstructionMask, QueryTriggerInteraction.Ignore);
        }
    }
}
