// Stand-in for the Unity engine (see README.md): Rigidbody, its forces and the enums that go with it.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    /// <summary>
    /// A body moved by the fixed step: gravity, forces and velocity are integrated, then it is pushed out of
    /// the solid colliders it overlaps (plain: no bounce, no rotation from contacts).
    /// </summary>
    public class Rigidbody : Component
    {
        private float _mass = 1f;
        private float _drag;
        private float _angularDrag = 0.05f;
        private bool _useGravity = true;
        private bool _isKinematic;
        private bool _detectCollisions = true;
        private Vector3 _velocity;
        private Vector3 _angularVelocity;
        private RigidbodyConstraints _constraints;
        private RigidbodyInterpolation _interpolation;
        private CollisionDetectionMode _collisionDetectionMode;

        // What the next fixed step applies: forces (per second), velocity changes (at once) and a move.
        internal Vector3 pendingAcceleration;
        internal Vector3 pendingVelocityChange;
        internal Vector3 pendingAngularVelocityChange;
        internal bool hasPendingMove;
        internal Vector3 pendingMove;

        /// <summary>The velocity the body had in the last step before contacts changed it (for Collision.relativeVelocity).</summary>
        internal Vector3 stepVelocity;

        public Rigidbody()
        {
            PhysicsWorld.Register(this);
        }

        public float mass
        {
            get { return _mass; }
            set { _mass = Mathf.Max(1e-7f, value); }
        }

        public float drag
        {
            get { return _drag; }
            set { _drag = Mathf.Max(0f, value); }
        }

        public float angularDrag
        {
            get { return _angularDrag; }
            set { _angularDrag = Mathf.Max(0f, value); }
        }

        public bool useGravity
        {
            get { return _useGravity; }
            set { _useGravity = value; }
        }

        public bool isKinematic
        {
            get { return _isKinematic; }
            set { _isKinematic = value; }
        }

        public bool detectCollisions
        {
            get { return _detectCollisions; }
            set { _detectCollisions = value; }
        }

        public Vector3 velocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return _angularVelocity; }
            set { _angularVelocity = value; }
        }

        public RigidbodyConstraints constraints
        {
            get { return _constraints; }
            set { _constraints = value; }
        }

        public RigidbodyInterpolation interpolation
        {
            get { return _interpolation; }
            set { _interpolation = value; }
        }

        public CollisionDetectionMode collisionDetectionMode
        {
            get { return _collisionDetectionMode; }
            set { _collisionDetectionMode = value; }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        /// <summary>Plain: the centre of the live colliders that belong to this body, or its position if it has none.</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = Vector3.zero;
                int count = 0;
                foreach (Collider c in PhysicsWorld.colliders)
                {
                    if (!PhysicsWorld.IsLive(c) || c.attachedRigidbody != this)
                    {
                        continue;
                    }
                    WorldShape shape = c.Shape();
                    if (shape.valid)
                    {
                        sum += (shape.min + shape.max) * 0.5f;
                        count++;
                    }
                }
                return count == 0 ? transform.position : sum / count;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    pendingAcceleration += force / _mass;
                    break;
                case ForceMode.Acceleration:
                    pendingAcceleration += force;
                    break;
                case ForceMode.Impulse:
                    pendingVelocityChange += force / _mass;
                    break;
                case ForceMode.VelocityChange:
                    pendingVelocityChange += force;
                    break;
            }
        }

        /// <summary>The force moves the body as AddForce does and also spins it about its centre of mass (plain inertia of a solid ball around its colliders).</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            Vector3 center = worldCenterOfMass;
            Vector3 torque = Vector3.Cross(position - center, force);
            float inertia = 0.4f * _mass * Mathf.Max(0.01f, SqrRadius(center));
            Vector3 spin = mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange ? torque * _mass / inertia : torque / inertia;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration)
            {
                spin *= Time.fixedDeltaTime;
            }
            pendingAngularVelocityChange += spin;
        }

        /// <summary>
        /// A push away from the explosion (lifted by upwardsModifier), falling off linearly to nothing at the
        /// radius; a radius of 0 pushes at full force at any distance.
        /// </summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 center = worldCenterOfMass;
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            float distance = Vector3.Distance(center, explosionPosition);
            float scale = 1f;
            if (explosionRadius > 0f)
            {
                if (distance > explosionRadius)
                {
                    return;
                }
                scale = 1f - distance / explosionRadius;
            }
            Vector3 dir = center - from;
            dir = dir.sqrMagnitude > 1e-10f ? dir.normalized : Vector3.up;
            AddForce(dir * (explosionForce * scale), mode);
        }

        /// <summary>Moves the body to the position in the next fixed step, kinematic or not.</summary>
        public void MovePosition(Vector3 position)
        {
            pendingMove = position;
            hasPendingMove = true;
        }

        /// <summary>Plain: bodies never sleep, so there is nothing to wake.</summary>
        public void WakeUp()
        {
        }

        private float SqrRadius(Vector3 center)
        {
            float best = 0f;
            foreach (Collider c in PhysicsWorld.colliders)
            {
                if (!PhysicsWorld.IsLive(c) || c.attachedRigidbody != this)
                {
                    continue;
                }
                WorldShape shape = c.Shape();
                if (shape.valid)
                {
                    best = Mathf.Max(best, ((shape.max - shape.min) * 0.5f).sqrMagnitude);
                }
            }
            return best;
        }

        internal void ClearPending()
        {
            pendingAcceleration = Vector3.zero;
            pendingVelocityChange = Vector3.zero;
            pendingAngularVelocityChange = Vector3.zero;
            hasPendingMove = false;
        }

        internal override void AfterClone(Component source)
        {
            // A new body starts at rest, as an instantiated one does in Unity.
            _velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
            stepVelocity = Vector3.zero;
            ClearPending();
        }

        internal override void OnRemoved()
        {
            PhysicsWorld.Unregister(this);
        }
    }
}
