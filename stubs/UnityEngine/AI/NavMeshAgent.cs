// Stand-in for the Unity engine (see README.md): NavMeshAgent, walking straight to its destination.
namespace UnityEngine.AI
{
    /// <summary>
    /// An agent on a navigation mesh that covers the whole world. Each frame (EngineHost.Step, after
    /// Update and coroutines) an active agent with a path that is not stopped walks straight toward
    /// its destination at <see cref="speed"/>, halting once it is within <see cref="stoppingDistance"/>.
    /// The agent keeps its own position on the mesh (<see cref="nextPosition"/>); the transform
    /// stands <see cref="baseOffset"/> above it and follows it while <see cref="updatePosition"/> is on.
    /// A transform moved by a script is taken up as the agent's new position. Paths are computed at
    /// once: pathPending is always false and off-mesh links are never entered.
    /// </summary>
    public sealed class NavMeshAgent : Behaviour
    {
        private const string NotPlaced = " can only be called on an active agent that has been placed on a NavMesh.";

        private bool _placed;
        private Vector3 _position;
        private Vector3 _writtenTransform;
        private bool _hasPath;
        private Vector3 _destination;
        private Vector3 _velocity;
        private bool _isStopped;
        private bool _updatePosition = true;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public float baseOffset { get; set; }
        public float radius { get; set; } = 0.5f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public bool autoTraverseOffMeshLink { get; set; } = true;

        /// <summary>When off, the agent moves only its own position and leaves the transform to scripts; turning it on puts the transform back on the agent.</summary>
        public bool updatePosition
        {
            get { return _updatePosition; }
            set
            {
                bool turnedOn = value && !_updatePosition;
                _updatePosition = value;
                if (turnedOn && Ready())
                {
                    WriteTransform();
                }
            }
        }

        public Vector3 destination
        {
            get
            {
                Ready();
                return _hasPath ? _destination : _position;
            }
            set { SetDestination(value); }
        }

        public bool isStopped
        {
            get { return _isStopped; }
            set
            {
                if (!Ready())
                {
                    Debug.LogError("\"isStopped\"" + NotPlaced);
                    return;
                }
                _isStopped = value;
                if (value)
                {
                    _velocity = Vector3.zero;
                }
            }
        }

        public bool isOnNavMesh
        {
            get { return Ready(); }
        }

        public bool pathPending
        {
            get { return false; }
        }

        public bool hasPath
        {
            get { return Ready() && _hasPath; }
        }

        /// <summary>The straight distance from the agent to its destination; 0 without a path.</summary>
        public float remainingDistance
        {
            get { return Ready() && _hasPath ? Vector3.Distance(_position, _destination) : 0f; }
        }

        public NavMeshPathStatus pathStatus
        {
            get { return NavMeshPathStatus.PathComplete; }
        }

        /// <summary>The path is one straight segment, so the next corner is the destination.</summary>
        public Vector3 steeringTarget
        {
            get
            {
                Ready();
                return _hasPath ? _destination : _position;
            }
        }

        public Vector3 velocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }

        /// <summary>The agent's own position on the mesh (the transform is <see cref="baseOffset"/> above it).</summary>
        public Vector3 nextPosition
        {
            get
            {
                Ready();
                return _position;
            }
            set
            {
                if (!Ready())
                {
                    return;
                }
                _position = value;
                if (_updatePosition)
                {
                    WriteTransform();
                }
            }
        }

        public bool isOnOffMeshLink
        {
            get { return false; }
        }

        public OffMeshLinkData currentOffMeshLinkData
        {
            get { return new OffMeshLinkData(); }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!Ready())
            {
                Debug.LogError("\"SetDestination\"" + NotPlaced);
                return false;
            }
            // The path ends on the mesh: at the surface nearest the target in its vertical line.
            _destination = NavMesh.SamplePosition(target, out NavMeshHit onMesh, float.PositiveInfinity, areaMask) ? onMesh.position : target;
            _hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            if (!Ready())
            {
                Debug.LogError("\"ResetPath\"" + NotPlaced);
                return;
            }
            _hasPath = false;
            _velocity = Vector3.zero;
        }

        /// <summary>Teleports the agent (and its transform) to the point; the path is dropped.</summary>
        public bool Warp(Vector3 newPosition)
        {
            if (!Ready())
            {
                return false;
            }
            _position = newPosition;
            _hasPath = false;
            _velocity = Vector3.zero;
            WriteTransform();
            return true;
        }

        /// <summary>Moves the agent by the offset, keeping its path.</summary>
        public void Move(Vector3 offset)
        {
            if (!Ready())
            {
                Debug.LogError("\"Move\"" + NotPlaced);
                return;
            }
            _position += offset;
            if (_updatePosition)
            {
                WriteTransform();
            }
        }

        /// <summary>The agent is never on a link, so there is nothing to complete.</summary>
        public void CompleteOffMeshLink()
        {
        }

        /// <summary>The agent is never on a link, so there is nothing to switch.</summary>
        public void ActivateCurrentOffMeshLink(bool activated)
        {
        }

        /// <summary>
        /// True while the agent is enabled on an active object. Places the agent at its transform
        /// the first time, and takes up a transform that a script has moved since the agent last
        /// wrote it.
        /// </summary>
        private bool Ready()
        {
            if (!isActiveAndEnabled)
            {
                return false;
            }
            Vector3 current = transform.position;
            if (!_placed || (_updatePosition && (current - _writtenTransform).sqrMagnitude > 1e-10f))
            {
                _placed = true;
                _position = current - Vector3.up * baseOffset;
                _writtenTransform = current;
            }
            return true;
        }

        private void WriteTransform()
        {
            transform.position = _position + Vector3.up * baseOffset;
            _writtenTransform = transform.position;
        }

        /// <summary>An agent that is switched off or whose object goes inactive leaves the mesh and loses its path; switched on again, it is placed where its transform stands.</summary>
        internal override void EngineStateChanged()
        {
            if (isActiveAndEnabled)
            {
                Ready();
                return;
            }
            _placed = false;
            _hasPath = false;
            _velocity = Vector3.zero;
        }

        internal override void AfterClone(Component source)
        {
            _placed = false;
            _hasPath = false;
            _velocity = Vector3.zero;
        }

        /// <summary>One frame of walking: straight at speed toward the destination, turning toward the motion.</summary>
        internal void Simulate(float deltaTime)
        {
            if (!Ready())
            {
                return;
            }
            if (!_hasPath || _isStopped || deltaTime <= 0f)
            {
                _velocity = Vector3.zero;
                return;
            }
            Vector3 toDestination = _destination - _position;
            float distance = toDestination.magnitude;
            if (distance <= stoppingDistance || distance < 1e-5f)
            {
                _velocity = Vector3.zero;
                return;
            }
            Vector3 direction = toDestination / distance;
            float step = speed * deltaTime;
            Vector3 start = _position;
            if (autoBraking && step > distance - stoppingDistance)
            {
                // Braking, the agent halts just inside the stopping distance.
                _position = _destination - direction * (stoppingDistance * 0.9999f);
            }
            else if (step >= distance)
            {
                _position = _destination;
            }
            else
            {
                _position += direction * step;
            }
            _velocity = (_position - start) / deltaTime;

            if (updateRotation)
            {
                Vector3 flat = new Vector3(direction.x, 0f, direction.z);
                if (flat.sqrMagnitude > 1e-8f)
                {
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * deltaTime);
                }
            }
            if (_updatePosition)
            {
                WriteTransform();
            }
        }
    }
}
