// Stand-in for the Unity engine (see README.md): Physics, its gravity and its scene queries over the live colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);
        private static readonly List<RaycastHit> _hits = new List<RaycastHit>();
        private static readonly List<Collider> _found = new List<Collider>();

        public static Vector3 gravity { get; set; } = DefaultGravity;

        /// <summary>Unity's default: queries hit triggers unless told otherwise.</summary>
        internal static bool queriesHitTriggers = true;

        internal static void Reset()
        {
            gravity = DefaultGravity;
            // Unity's Physics.queriesHitTriggers is a public setting that scripts can change; in
            // this stub the flag is internal, so game scripts cannot turn trigger hits off
            // globally.
            queriesHitTriggers = true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        /// <summary>Every collider along the ray, in no particular order (as in Unity).</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CollectRayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            return _hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>Fills results with the colliders along the ray, unsorted as in Unity; hits beyond its length are dropped.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CollectRayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Mathf.Min(_hits.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = _hits[i];
            }
            return count;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>The first collider a sphere moved along the ray touches; colliders it overlaps at the start are not hit.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (!Direction(direction, out Vector3 dir))
            {
                return false;
            }
            bool found = false;
            float best = float.PositiveInfinity;
            List<Collider> all = PhysicsWorld.colliders;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (Queryable(c, layerMask, queryTriggerInteraction, out WorldShape shape) && Geometry.SphereCast(shape, origin, radius, dir, Mathf.Min(maxDistance, best), out float distance, out Vector3 normal, out Vector3 point) && distance < best)
                {
                    best = distance;
                    found = true;
                    hitInfo = new RaycastHit { colliderValue = c, distance = distance, normal = normal, point = point };
                }
            }
            return found;
        }

        /// <summary>Every collider touching or inside the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            WorldShape query = WorldShape.Capsule(position, position, radius);
            return Overlapping(layerMask, queryTriggerInteraction, shape => Geometry.Separation(shape, query, out _, out _) <= 0f, false);
        }

        /// <summary>Every collider touching or inside the box (centre, half extents, orientation).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f)
            {
                orientation = Quaternion.identity;
            }
            return Overlapping(layerMask, queryTriggerInteraction, shape => Geometry.OverlapsOrientedBox(shape, center, halfExtents, orientation), false);
        }

        /// <summary>Whether any collider touches or is inside the sphere.</summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            WorldShape query = WorldShape.Capsule(position, position, radius);
            return Overlapping(layerMask, queryTriggerInteraction, shape => Geometry.Separation(shape, query, out _, out _) <= 0f, true).Length > 0;
        }

        /// <summary>The queryable colliders whose shape passes the test; with firstOnly, at most one.</summary>
        private static Collider[] Overlapping(int layerMask, QueryTriggerInteraction queryTriggerInteraction, Func<WorldShape, bool> touches, bool firstOnly)
        {
            _found.Clear();
            List<Collider> all = PhysicsWorld.colliders;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (Queryable(c, layerMask, queryTriggerInteraction, out WorldShape shape) && touches(shape))
                {
                    _found.Add(c);
                    if (firstOnly)
                    {
                        break;
                    }
                }
            }
            return _found.ToArray();
        }

        /// <summary>The two colliders neither collide nor trigger each other (or do again, with ignore false).</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                Debug.LogError("Physics.IgnoreCollision: a collider is null.");
                return;
            }
            PhysicsWorld.SetIgnored(collider1, collider2, ignore);
        }

        /// <summary>Colliders read their transforms live, so there is nothing to copy.</summary>
        public static void SyncTransforms()
        {
        }

        private static bool Direction(Vector3 direction, out Vector3 dir)
        {
            float length = direction.magnitude;
            if (length < 1e-9f || float.IsNaN(length))
            {
                dir = Vector3.zero;
                return false;
            }
            dir = direction / length;
            return true;
        }

        /// <summary>Whether the query sees the collider; if so, its world shape is given too.</summary>
        private static bool Queryable(Collider c, int layerMask, QueryTriggerInteraction interaction, out WorldShape shape)
        {
            shape = default;
            if (!PhysicsWorld.IsLive(c))
            {
                return false;
            }
            if ((layerMask & (1 << c.gameObjectValue.layer)) == 0)
            {
                return false;
            }
            if (c.isTrigger)
            {
                bool hitTriggers = interaction == QueryTriggerInteraction.Collide
                    || (interaction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
                if (!hitTriggers)
                {
                    return false;
                }
            }
            // Each query reads the collider's shape from its transform at the moment of the call,
            // so an object moved this frame is found at its new place at once. In Unity, transform
            // changes usually reach the physics scene only at the next simulation step or at
            // Physics.SyncTransforms, so a query made right after a move can still see the old
            // place.
            shape = c.Shape();
            return shape.valid;
        }

        private static void CollectRayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction interaction)
        {
            _hits.Clear();
            if (!Direction(direction, out Vector3 dir) || maxDistance < 0f)
            {
                return;
            }
            List<Collider> all = PhysicsWorld.colliders;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (Queryable(c, layerMask, interaction, out WorldShape shape) && Geometry.Raycast(shape, origin, dir, maxDistance, out float distance, out Vector3 normal))
                {
                    _hits.Add(new RaycastHit { colliderValue = c, distance = distance, normal = normal, point = origin + dir * distance });
                }
            }
        }

        private static bool Nearest(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction interaction, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (!Direction(direction, out Vector3 dir) || maxDistance < 0f)
            {
                return false;
            }
            bool found = false;
            float best = maxDistance;
            List<Collider> all = PhysicsWorld.colliders;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (Queryable(c, layerMask, interaction, out WorldShape shape) && Geometry.Raycast(shape, origin, dir, best, out float distance, out Vector3 normal) && (!found || distance < hitInfo.distance))
                {
                    found = true;
                    best = distance;
                    hitInfo = new RaycastHit { colliderValue = c, distance = distance, normal = normal, point = origin + dir * distance };
                }
            }
            return found;
        }
    }
}
