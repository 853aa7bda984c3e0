// Stand-in for the Unity engine (see README.md): RaycastHit, QueryTriggerInteraction, Collision and ContactPoint.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        internal Collider colliderValue;

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider
        {
            get { return colliderValue; }
        }

        public Transform transform
        {
            get
            {
                if (colliderValue == null)
                {
                    return null;
                }
                Rigidbody body = colliderValue.attachedRigidbody;
                return body != null ? body.transform : colliderValue.transform;
            }
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }

        /// <summary>Points out of the other collider's surface, toward this one.</summary>
        public Vector3 normal { get; internal set; }
    }

    /// <summary>What a collision message tells its receiver about the other side.</summary>
    public class Collision
    {
        private readonly ContactPoint[] _contacts;

        internal Collision(Collider other, Vector3 relativeVelocity, ContactPoint[] contacts)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
            _contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider { get; }

        /// <summary>The other side's velocity minus this side's: a body landing on the floor reads an upward one.</summary>
        public Vector3 relativeVelocity { get; }

        public GameObject gameObject
        {
            get
            {
                if (ReferenceEquals(collider, null))
                {
                    return null;
                }
                Rigidbody body = collider.attachedRigidbody;
                return body != null ? body.gameObject : collider.gameObject;
            }
        }

        public Transform transform
        {
            get
            {
                GameObject go = gameObject;
                return ReferenceEquals(go, null) ? null : go.transform;
            }
        }

        public int contactCount
        {
            get { return _contacts.Length; }
        }

        public ContactPoint[] contacts
        {
            get { return (ContactPoint[])_contacts.Clone(); }
        }

        public ContactPoint GetContact(int index)
        {
            return _contacts[index];
        }
    }
}
