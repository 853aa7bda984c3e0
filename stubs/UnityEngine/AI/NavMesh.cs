// Stand-in for the Unity engine (see README.md): NavMesh queries over a world that is walkable everywhere.
using System;

namespace UnityEngine.AI
{
    /// <summary>
    /// The navigation mesh covers the whole world (area 0, "Walkable"): it lies on the tops of the
    /// static solid colliders (no trigger, no Rigidbody) under or over a point, as a baked mesh would,
    /// and where no such collider stands in the point's vertical line every point is on it. Every path
    /// is the straight line and nothing blocks a ray along it.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The one area there is: "Walkable", area 0, bit 0 of an area mask.</summary>
        private const int WalkableMask = 1;

        /// <summary>How far above and below a point its vertical line is searched for static tops.</summary>
        private const float ColumnHalfHeight = 1000f;

        private static bool Walkable(int areaMask)
        {
            return (areaMask & WalkableMask) != 0;
        }

        /// <summary>
        /// Finds the nearest surface in the point's vertical line within maxDistance, or the point itself
        /// (distance 0, floor normal) where no static collider stands in that line, when the mask allows
        /// the walkable area.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();
            Vector3 position = sourcePosition;
            Vector3 normal = Vector3.up;
            if (!Walkable(areaMask) || maxDistance < 0f || !NearestSurface(ref position, ref normal, maxDistance))
            {
                hit.position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
                hit.distance = float.PositiveInfinity;
                return false;
            }
            hit.position = position;
            hit.normal = normal;
            hit.distance = Vector3.Distance(sourcePosition, position);
            hit.mask = WalkableMask;
            hit.hit = true;
            return true;
        }

        /// <summary>Moves the point onto the nearest static top in its vertical line; false when there are tops but none within reach.</summary>
        private static bool NearestSurface(ref Vector3 position, ref Vector3 normal, float maxDistance)
        {
            Vector3 top = position + Vector3.up * ColumnHalfHeight;
            bool anySurface = false;
            float best = float.PositiveInfinity;
            Vector3 found = position;
            foreach (RaycastHit surface in Physics.RaycastAll(top, Vector3.down, ColumnHalfHeight * 2f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                // Bodies and agents move, so the mesh is not baked on them.
                if (surface.collider.attachedRigidbody != null || surface.collider.GetComponentInParent<NavMeshAgent>() != null)
                {
                    continue;
                }
                anySurface = true;
                float distance = Mathf.Abs(surface.point.y - position.y);
                if (distance < best)
                {
                    best = distance;
                    found = new Vector3(position.x, surface.point.y, position.z);
                    normal = surface.normal;
                }
            }
            if (!anySurface)
            {
                return true;
            }
            position = found;
            return best <= maxDistance;
        }

        /// <summary>The straight path: corners at the start and the end, status complete.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            if (!Walkable(areaMask))
            {
                path.Set(Array.Empty<Vector3>(), NavMeshPathStatus.PathInvalid);
                return false;
            }
            path.Set(new[] { sourcePosition, targetPosition }, NavMeshPathStatus.PathComplete);
            return true;
        }

        /// <summary>Nothing stops a ray along the mesh: returns false, and the hit lies at the target.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit();
            hit.position = targetPosition;
            hit.normal = Vector3.zero;
            hit.distance = Vector3.Distance(sourcePosition, targetPosition);
            hit.mask = Walkable(areaMask) ? WalkableMask : 0;
            hit.hit = false;
            return false;
        }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public sealed class NavMeshPath
    {
        private Vector3[] _corners = Array.Empty<Vector3>();

        public NavMeshPath()
        {
            status = NavMeshPathStatus.PathInvalid;
        }

        /// <summary>The corner points of the path; a new array on each read, as Unity gives.</summary>
        public Vector3[] corners
        {
            get { return (Vector3[])_corners.Clone(); }
        }

        public NavMeshPathStatus status { get; private set; }

        internal void Set(Vector3[] points, NavMeshPathStatus pathStatus)
        {
            _corners = points;
            status = pathStatus;
        }
    }

    /// <summary>The off-mesh link an agent stands on. Agents never stand on one here, so it is the empty, invalid one.</summary>
    public struct OffMeshLinkData
    {
        public Vector3 startPos { get; }
        public Vector3 endPos { get; }
        public Object owner { get; }
    }
}
