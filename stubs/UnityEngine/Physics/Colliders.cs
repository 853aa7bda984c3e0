// Stand-in for the Unity engine (see README.md): Collider and the box, sphere, capsule and mesh colliders as world-space shapes.
namespace UnityEngine
{
    public class Collider : Component
    {
        private bool _enabled = true;
        private bool _isTrigger;

        protected Collider()
        {
            PhysicsWorld.Register(this);
        }

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool isTrigger
        {
            get { return _isTrigger; }
            set { _isTrigger = value; }
        }

        /// <summary>The Rigidbody on this collider's object or its nearest parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                if (gameObjectValue == null)
                {
                    return null;
                }
                for (Transform t = gameObjectValue.transformValue; t != null; t = t.parentValue)
                {
                    Rigidbody body = PhysicsWorld.RigidbodyOn(t.gameObjectValue);
                    if (body != null)
                    {
                        return body;
                    }
                }
                return null;
            }
        }

        /// <summary>The world-space box around the collider; empty when it is disabled or its object inactive, as in Unity.</summary>
        public Bounds bounds
        {
            get
            {
                if (!PhysicsWorld.IsLive(this))
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                WorldShape shape = Shape();
                return shape.valid ? shape.bounds : new Bounds(transform.position, Vector3.zero);
            }
        }

        /// <summary>The point of the collider nearest to position; a position inside is returned as it is.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            WorldShape shape = Shape();
            return shape.valid ? Geometry.ClosestPoint(shape, position) : position;
        }

        /// <summary>The collider's shape in world space, read from its transform now.</summary>
        internal virtual WorldShape Shape()
        {
            return default;
        }

        internal override void OnRemoved()
        {
            PhysicsWorld.Unregister(this);
        }

        /// <summary>A local box (centre and size) on the transform, as the axis-aligned world box around it.</summary>
        internal WorldShape LocalBox(Vector3 center, Vector3 size)
        {
            Transform t = transform;
            Vector3 worldCenter = t.TransformPoint(center);
            Vector3 half = Vector3.Scale(size * 0.5f, t.lossyScale);
            Quaternion r = t.rotation;
            Vector3 x = r * new Vector3(half.x, 0f, 0f);
            Vector3 y = r * new Vector3(0f, half.y, 0f);
            Vector3 z = r * new Vector3(0f, 0f, half.z);
            var extents = new Vector3(
                Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return WorldShape.Box(worldCenter, extents);
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 _center = Vector3.zero;
        private Vector3 _size = Vector3.one;

        public Vector3 center
        {
            get { return _center; }
            set { _center = value; }
        }

        public Vector3 size
        {
            get { return _size; }
            set { _size = value; }
        }

        internal override WorldShape Shape()
        {
            return LocalBox(_center, _size);
        }
    }

    public class SphereCollider : Collider
    {
        private Vector3 _center = Vector3.zero;
        private float _radius = 0.5f;

        public Vector3 center
        {
            get { return _center; }
            set { _center = value; }
        }

        public float radius
        {
            get { return _radius; }
            set { _radius = value; }
        }

        internal override WorldShape Shape()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3 c = t.TransformPoint(_center);
            return WorldShape.Capsule(c, c, _radius * scale);
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 _center = Vector3.zero;
        private float _radius = 0.5f;
        private float _height = 2f;
        private int _direction = 1;

        public Vector3 center
        {
            get { return _center; }
            set { _center = value; }
        }

        public float radius
        {
            get { return _radius; }
            set { _radius = value; }
        }

        public float height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>The axis the capsule lies along: 0 for X, 1 for Y, 2 for Z.</summary>
        public int direction
        {
            get { return _direction; }
            set { _direction = value; }
        }

        internal override WorldShape Shape()
        {
            Transform t = transform;
            Vector3 s = WorldShape.Abs(t.lossyScale);
            int axis = Mathf.Clamp(_direction, 0, 2);
            float along = Geometry.Get(s, axis);
            float across = axis == 0 ? Mathf.Max(s.y, s.z) : axis == 1 ? Mathf.Max(s.x, s.z) : Mathf.Max(s.x, s.y);
            float r = Mathf.Abs(_radius) * across;
            float halfSegment = Mathf.Max(0f, Mathf.Abs(_height) * along * 0.5f - r);
            Vector3 c = t.TransformPoint(_center);
            Vector3 dir = t.rotation * Geometry.Axis(axis, 1f);
            return WorldShape.Capsule(c - dir * halfSegment, c + dir * halfSegment, r);
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh _sharedMesh;
        private bool _meshSet;
        private bool _convex;

        /// <summary>The mesh the collider takes its shape from; until one is set, the MeshFilter's mesh on the same object, as Unity assigns it.</summary>
        public Mesh sharedMesh
        {
            get
            {
                if (!_meshSet && gameObjectValue != null)
                {
                    MeshFilter filter = gameObjectValue.GetComponent<MeshFilter>();
                    if (filter != null)
                    {
                        return filter.sharedMesh;
                    }
                }
                return _sharedMesh;
            }
            set
            {
                _sharedMesh = value;
                _meshSet = true;
            }
        }

        public bool convex
        {
            get { return _convex; }
            set { _convex = value; }
        }

        /// <summary>Plain: the mesh's bounds on the transform, as a box.</summary>
        internal override WorldShape Shape()
        {
            Mesh mesh = sharedMesh;
            if (mesh == null)
            {
                return default;
            }
            Bounds b = mesh.bounds;
            return LocalBox(b.center, b.size);
        }
    }
}
