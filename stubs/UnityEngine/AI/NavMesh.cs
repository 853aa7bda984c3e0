// Stand-in for the Unity engine (see README.md): NavMesh queries over a world that is walkable everywhere.
using System;

namespace UnityEngine.AI
{
    /// <summary>
    /// The navigation mesh covers the whole world: every point is on it (area 0, "Walkable"),
    /// every path is the straight line and nothing blocks a ray along it.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The one area there is: "Walkable", area 0, bit 0 of an area mask.</summary>
        private const int WalkableMask = 1;

        private static bool Walkable(int areaMask)
        {
            return (areaMask & WalkableMask) != 0;
        }

        /// <summary>Finds the given point itself (distance 0, floor normal) when the mask allows the walkable area.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();
            if (!Walkable(areaMask) || maxDistance < 0f)
            {
                hit.position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
                hit.distance = float.PositiveInfinity;
                return false;
            }
            hit.position = sourcePosition;
            hit.normal = Vector3.up;
            hit.distance = 0f;
            hit.mask = WalkableMask;
            hit.hit = true;
            return true;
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
        public bool valid { get; }
    }
}
