// Stand-in for the Unity engine (see README.md): the fixed physics step (bodies, push-out, sweeps) and the trigger and collision messages.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        static partial void SimulatePhysics(float fixedDeltaTime)
        {
            PhysicsWorld.Step(fixedDeltaTime);
        }

        static partial void ResetPhysics()
        {
            PhysicsWorld.Reset();
        }
    }

    internal static class PhysicsWorld
    {
        /// <summary>Solid shapes this close count as touching, so a body resting on a floor stays in contact.</summary>
        internal const float Skin = 0.01f;

        private const int PushOutPasses = 4;

        /// <summary>Unity's default dynamic friction.</summary>
        private const float Friction = 0.6f;

        /// <summary>Overlaps shallower than this are left alone (rounding after a push-out).</summary>
        private const float ResolveTolerance = 1e-5f;
        private const int MaxSweepSteps = 256;

        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private static readonly HashSet<long> _ignored = new HashSet<long>();

        // The step's live colliders and bodies (objects reused from step to step).
        private static readonly List<Entry> _entries = new List<Entry>();
        private static readonly List<Entry> _entryPool = new List<Entry>();
        private static readonly List<BodyState> _states = new List<BodyState>();
        private static readonly List<BodyState> _statePool = new List<BodyState>();
        private static readonly Dictionary<Rigidbody, BodyState> _stateOf = new Dictionary<Rigidbody, BodyState>();

        // The touching pairs of the last step and of this one, in the order found.
        private static List<Pair> _previous = new List<Pair>();
        private static Dictionary<long, Pair> _previousByKey = new Dictionary<long, Pair>();
        private static List<Pair> _current = new List<Pair>();
        private static Dictionary<long, Pair> _currentByKey = new Dictionary<long, Pair>();
        private static readonly HashSet<long> _swept = new HashSet<long>();

        private static readonly List<Entry> _sorted = new List<Entry>();
        private static readonly List<Entry> _candidates = new List<Entry>();
        private static readonly List<float> _startSeparation = new List<float>();
        private static float _sinkLimit;

        private sealed class Entry
        {
            internal Collider collider;
            internal BodyState state;
            internal WorldShape shape;
            internal bool trigger;
            internal int order;
            internal Vector3 min;
            internal Vector3 max;

            internal void Refresh()
            {
                shape = collider.Shape();
                UpdateBox();
            }

            internal void Translate(Vector3 delta)
            {
                shape.Translate(delta);
                min += delta;
                max += delta;
            }

            internal void UpdateBox()
            {
                if (shape.valid)
                {
                    min = shape.min;
                    max = shape.max;
                }
            }

            /// <summary>The body's collisions are on (a collider without a body always collides).</summary>
            internal bool simulated
            {
                get { return state == null || state.body.detectCollisions; }
            }

            internal bool dynamic
            {
                get { return state != null && state.dynamic; }
            }
        }

        private sealed class BodyState
        {
            internal Rigidbody body;
            internal bool dynamic;
            internal readonly List<Entry> entries = new List<Entry>();
        }

        private sealed class Pair
        {
            internal long key;
            internal Collider a;
            internal Collider b;
            internal Rigidbody bodyA;
            internal Rigidbody bodyB;
            internal bool trigger;
            internal Vector3 normal;
            internal Vector3 point;
            internal Vector3 velocityA;
            internal Vector3 velocityB;
        }

        internal static void Register(Collider c)
        {
            colliders.Add(c);
        }

        internal static void Unregister(Collider c)
        {
            colliders.Remove(c);
        }

        internal static void Register(Rigidbody body)
        {
            bodies.Add(body);
        }

        internal static void Unregister(Rigidbody body)
        {
            bodies.Remove(body);
        }

        /// <summary>An enabled collider on an active object in the scene.</summary>
        internal static bool IsLive(Collider c)
        {
            if (ReferenceEquals(c, null) || c.destroyed || !c.enabled)
            {
                return false;
            }
            GameObject go = c.gameObjectValue;
            return go != null && !go.isAsset && go.activeInHierarchy;
        }

        private static bool IsLive(Rigidbody body)
        {
            if (ReferenceEquals(body, null) || body.destroyed)
            {
                return false;
            }
            GameObject go = body.gameObjectValue;
            return go != null && !go.isAsset && go.activeInHierarchy;
        }

        internal static Rigidbody RigidbodyOn(GameObject go)
        {
            return go.GetComponent(typeof(Rigidbody)) as Rigidbody;
        }

        private static long PairKey(Collider a, Collider b)
        {
            long x = a.GetInstanceID();
            long y = b.GetInstanceID();
            if (x > y)
            {
                long swap = x;
                x = y;
                y = swap;
            }
            return (x << 32) | (uint)y;
        }

        internal static void SetIgnored(Collider a, Collider b, bool ignore)
        {
            long key = PairKey(a, b);
            if (ignore)
            {
                _ignored.Add(key);
            }
            else
            {
                _ignored.Remove(key);
            }
        }

        private static bool IsIgnored(Collider a, Collider b)
        {
            return _ignored.Count > 0 && _ignored.Contains(PairKey(a, b));
        }

        internal static void Reset()
        {
            colliders.Clear();
            bodies.Clear();
            _ignored.Clear();
            _previous.Clear();
            _previousByKey.Clear();
            _current.Clear();
            _currentByKey.Clear();
            _swept.Clear();
            ReleaseStep();
            Physics.Reset();
        }

        /// <summary>One fixed step: move the bodies, push them out of what they overlap, then send the messages.</summary>
        internal static void Step(float dt)
        {
            Gather();
            _swept.Clear();
            for (int i = 0; i < _states.Count; i++)
            {
                Integrate(_states[i], dt);
            }
            // Bodies moved: their shapes are read again from their transforms (a body inside a moved body included).
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].state != null)
                {
                    _entries[i].Refresh();
                }
            }
            for (int i = 0; i < _states.Count; i++)
            {
                BodyState s = _states[i];
                if (s.dynamic && s.body.detectCollisions)
                {
                    PushOut(s);
                }
            }
            FindPairs();
            Dispatch();
            ReleaseStep();
        }

        private static void Gather()
        {
            ReleaseStep();
            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody body = bodies[i];
                if (!IsLive(body))
                {
                    continue;
                }
                BodyState s = _statePool.Count > 0 ? Pop(_statePool) : new BodyState();
                s.body = body;
                s.dynamic = !body.isKinematic;
                s.entries.Clear();
                _states.Add(s);
                _stateOf[body] = s;
            }
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider c = colliders[i];
                if (!IsLive(c))
                {
                    continue;
                }
                Entry e = _entryPool.Count > 0 ? Pop(_entryPool) : new Entry();
                e.collider = c;
                e.trigger = c.isTrigger;
                e.order = _entries.Count;
                Rigidbody body = c.attachedRigidbody;
                e.state = null;
                if (body != null && _stateOf.TryGetValue(body, out BodyState s))
                {
                    e.state = s;
                    s.entries.Add(e);
                }
                e.Refresh();
                _entries.Add(e);
            }
        }

        private static T Pop<T>(List<T> list)
        {
            T item = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return item;
        }

        private static void ReleaseStep()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                _entries[i].collider = null;
                _entries[i].state = null;
                _entryPool.Add(_entries[i]);
            }
            _entries.Clear();
            for (int i = 0; i < _states.Count; i++)
            {
                _states[i].body = null;
                _states[i].entries.Clear();
                _statePool.Add(_states[i]);
            }
            _states.Clear();
            _stateOf.Clear();
        }

        private static Vector3 MaskRotation(Vector3 w, RigidbodyConstraints constraints)
        {
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0)
            {
                w.x = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0)
            {
                w.y = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0)
            {
                w.z = 0f;
            }
            return w;
        }

        /// <summary>A pending MovePosition, then (dynamic bodies) gravity, forces, drag and the move by the velocity, swept so it cannot tunnel.</summary>
        private static void Integrate(BodyState s, float dt)
        {
            Rigidbody body = s.body;
            Transform t = body.transform;
            Vector3 moved = Vector3.zero;
            if (body.hasPendingMove)
            {
                Vector3 before = t.position;
                t.position = body.pendingMove;
                moved = body.pendingMove - before;
                for (int i = 0; i < s.entries.Count; i++)
                {
                    s.entries[i].Translate(moved);
                }
            }
            if (!s.dynamic)
            {
                // A kinematic body only goes where it is put; its motion this step is its velocity for contacts.
                body.stepVelocity = dt > 0f ? moved / dt : Vector3.zero;
                body.ClearPending();
                return;
            }
            // Only the FreezeRotation flags are read here, through MaskRotation. The
            // FreezePosition flags are never applied to the velocity or the move, so a body
            // constrained on an axis still moves along it. Unity instead holds a dynamic body's
            // position on every frozen axis.
            RigidbodyConstraints constraints = body.constraints;
            Vector3 v = body.velocity;
            if (body.useGravity)
            {
                v += Physics.gravity * dt;
            }
            v += body.pendingAcceleration * dt + body.pendingVelocityChange;
            v *= Mathf.Clamp01(1f - body.drag * dt);
            Vector3 w = body.angularVelocity + body.pendingAngularVelocityChange;
            w *= Mathf.Clamp01(1f - body.angularDrag * dt);
            // The angular velocity is damped, masked and stored, but this step never turns the
            // transform by it, and no contact adds spin. Unity rotates a dynamic body by its
            // angular velocity each step, so here a body keeps whatever rotation it was given.
            body.angularVelocity = MaskRotation(w, constraints);
            body.velocity = v;
            body.stepVelocity = v;
            body.ClearPending();
            Vector3 delta = v * dt;
            if (delta.sqrMagnitude <= 0f)
            {
                return;
            }
            if (body.detectCollisions && s.entries.Count > 0)
            {
                // Every body whose collisions are on is swept here, and no collision detection
                // mode is read. A fast body is therefore stopped by thin colliders and counted as
                // touching triggers it passes through, where Unity's default discrete mode can let
                // it pass through both unnoticed.
                Sweep(s, delta);
            }
            else
            {
                Move(s, delta);
            }
        }

        private static void Move(BodyState s, Vector3 delta)
        {
            s.body.transform.position += delta;
            for (int i = 0; i < s.entries.Count; i++)
            {
                s.entries[i].Translate(delta);
            }
        }

        /// <summary>Whether two colliders can touch at all: not the same body, not ignored, collisions on for both.</summary>
        private static bool CanInteract(Entry a, Entry b)
        {
            if (a.state != null && a.state == b.state)
            {
                return false;
            }
            if (!a.shape.valid || !b.shape.valid || !a.simulated || !b.simulated)
            {
                return false;
            }
            return !IsIgnored(a.collider, b.collider);
        }

        private static bool BoxesTouch(Entry a, Entry b, float margin)
        {
            return a.min.x <= b.max.x + margin && a.max.x >= b.min.x - margin
                && a.min.y <= b.max.y + margin && a.max.y >= b.min.y - margin
                && a.min.z <= b.max.z + margin && a.max.z >= b.min.z - margin;
        }

        /// <summary>
        /// A body moving more than half its size in a step moves in small steps: it stops where it first enters a
        /// solid (found by halving the last step), is pushed back out of it with its motion into it stopped, and
        /// every trigger it crosses on the way counts as touched this step.
        /// </summary>
        private static void Sweep(BodyState s, Vector3 delta)
        {
            float size = float.PositiveInfinity;
            Vector3 lo = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 hi = -lo;
            for (int i = 0; i < s.entries.Count; i++)
            {
                Entry e = s.entries[i];
                if (!e.shape.valid)
                {
                    continue;
                }
                Vector3 extent = e.max - e.min;
                size = Mathf.Min(size, Mathf.Min(extent.x, Mathf.Min(extent.y, extent.z)));
                lo = Vector3.Min(lo, e.min);
                hi = Vector3.Max(hi, e.max);
            }
            float length = delta.magnitude;
            float stepLength = Mathf.Max(size * 0.5f, 0.005f);
            if (float.IsInfinity(size) || length <= stepLength)
            {
                Move(s, delta);
                return;
            }
            int steps = Mathf.Min(Mathf.CeilToInt(length / stepLength), MaxSweepSteps);
            _sinkLimit = Mathf.Max(Skin, stepLength * 0.25f);

            // What the whole motion could reach, and how near the body already was to each before it moved.
            Vector3 sweptLo = Vector3.Min(lo, lo + delta) - new Vector3(Skin, Skin, Skin);
            Vector3 sweptHi = Vector3.Max(hi, hi + delta) + new Vector3(Skin, Skin, Skin);
            _candidates.Clear();
            _startSeparation.Clear();
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry c = _entries[i];
                if (c.state == s || !c.shape.valid
                    || c.min.x > sweptHi.x || c.max.x < sweptLo.x
                    || c.min.y > sweptHi.y || c.max.y < sweptLo.y
                    || c.min.z > sweptHi.z || c.max.z < sweptLo.z)
                {
                    continue;
                }
                float nearest = float.PositiveInfinity;
                bool any = false;
                for (int j = 0; j < s.entries.Count; j++)
                {
                    Entry e = s.entries[j];
                    if (!CanInteract(e, c))
                    {
                        continue;
                    }
                    any = true;
                    if (BoxesTouch(e, c, Skin))
                    {
                        nearest = Mathf.Min(nearest, Geometry.Separation(e.shape, c.shape, out _, out _));
                    }
                }
                if (any)
                {
                    _candidates.Add(c);
                    _startSeparation.Add(nearest);
                }
            }
            if (_candidates.Count == 0)
            {
                Move(s, delta);
                return;
            }
            Vector3 part = delta / steps;
            for (int k = 0; k < steps; k++)
            {
                Move(s, part);
                if (!Blocked(s))
                {
                    continue;
                }
                // Halving the last step finds where the body first got in; it stays just inside and is pushed out.
                float inside = 1f;
                float outside = 0f;
                float at = 1f;
                for (int n = 0; n < 12; n++)
                {
                    float mid = (inside + outside) * 0.5f;
                    Move(s, part * (mid - at));
                    at = mid;
                    if (Blocked(s))
                    {
                        inside = mid;
                    }
                    else
                    {
                        outside = mid;
                    }
                }
                Move(s, part * (inside - at));
                ResolveCandidates(s);
                return;
            }
        }

        /// <summary>Whether the body, where it is now, has got into a solid candidate (and notes the triggers it touches).</summary>
        private static bool Blocked(BodyState s)
        {
            bool blocked = false;
            for (int j = 0; j < s.entries.Count; j++)
            {
                Entry e = s.entries[j];
                for (int i = 0; i < _candidates.Count; i++)
                {
                    Entry c = _candidates[i];
                    if (!CanInteract(e, c) || !BoxesTouch(e, c, 0f))
                    {
                        continue;
                    }
                    float sep = Geometry.Separation(e.shape, c.shape, out _, out _);
                    if (sep > 0f)
                    {
                        continue;
                    }
                    if (e.trigger || c.trigger)
                    {
                        _swept.Add(PairKey(e.collider, c.collider));
                    }
                    else if (sep < Mathf.Min(0f, _startSeparation[i] - _sinkLimit))
                    {
                        // What it already touched (a floor it slides on) stops it only when it sinks in further.
                        blocked = true;
                    }
                }
            }
            return blocked;
        }

        private static void ResolveCandidates(BodyState s)
        {
            for (int j = 0; j < s.entries.Count; j++)
            {
                Entry e = s.entries[j];
                if (e.trigger)
                {
                    continue;
                }
                for (int i = 0; i < _candidates.Count; i++)
                {
                    Entry c = _candidates[i];
                    if (c.trigger || !CanInteract(e, c) || !BoxesTouch(e, c, 0f))
                    {
                        continue;
                    }
                    float sep = Geometry.Separation(e.shape, c.shape, out Vector3 normal, out _);
                    if (sep < 0f)
                    {
                        Resolve(s, c, normal, -sep);
                    }
                }
            }
        }

        /// <summary>Pushes a dynamic body out of the solid colliders it overlaps, along the least penetration, and stops its motion into them.</summary>
        private static void PushOut(BodyState s)
        {
            Rigidbody body = s.body;
            for (int pass = 0; pass < PushOutPasses; pass++)
            {
                bool moved = false;
                for (int j = 0; j < s.entries.Count; j++)
                {
                    Entry e = s.entries[j];
                    if (e.trigger)
                    {
                        continue;
                    }
                    for (int i = 0; i < _entries.Count; i++)
                    {
                        Entry c = _entries[i];
                        if (c.trigger || !BoxesTouch(e, c, 0f) || !CanInteract(e, c))
                        {
                            continue;
                        }
                        float sep = Geometry.Separation(e.shape, c.shape, out Vector3 normal, out _);
                        if (sep > -ResolveTolerance)
                        {
                            continue;
                        }
                        Resolve(s, c, normal, -sep);
                        moved = true;
                    }
                }
                if (!moved)
                {
                    break;
                }
            }
        }

        private static void Resolve(BodyState s, Entry other, Vector3 normal, float depth)
        {
            Rigidbody body = s.body;
            BodyState o = other.state;
            bool otherDynamic = o != null && o.dynamic && o.body.detectCollisions;
            float share = 1f;
            if (otherDynamic)
            {
                share = o.body.mass / (body.mass + o.body.mass);
            }
            Move(s, normal * (depth * share));
            if (otherDynamic)
            {
                Move(o, -normal * (depth * (1f - share)));
                // The bodies stop approaching each other, momentum kept.
                Vector3 relative = body.velocity - o.body.velocity;
                float approach = Vector3.Dot(relative, normal);
                if (approach < 0f)
                {
                    float impulse = -approach / (1f / body.mass + 1f / o.body.mass);
                    body.velocity += normal * (impulse / body.mass);
                    o.body.velocity -= normal * (impulse / o.body.mass);
                }
                return;
            }
            // The motion into the surface stops (relative to a kinematic body's own motion), and friction
            // takes from the sliding motion in proportion, as Unity's default material does.
            Vector3 surface = o != null ? o.body.stepVelocity : Vector3.zero;
            Vector3 relativeVelocity = body.velocity - surface;
            float into = Vector3.Dot(relativeVelocity, normal);
            if (into < 0f)
            {
                relativeVelocity -= normal * into;
                Vector3 slide = relativeVelocity - normal * Vector3.Dot(relativeVelocity, normal);
                float slideSpeed = slide.magnitude;
                if (slideSpeed > 1e-6f)
                {
                    relativeVelocity -= slide * (Mathf.Min(slideSpeed, Friction * -into) / slideSpeed);
                }
                body.velocity = relativeVelocity + surface;
            }
        }

        /// <summary>Every pair of live colliders that touch this step, by Unity's rule about bodies.</summary>
        private static void FindPairs()
        {
            _current.Clear();
            _currentByKey.Clear();
            // Sweep and prune along x: entries sorted by their low x, each checked only against those that start before it ends.
            _sorted.Clear();
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].shape.valid)
                {
                    _sorted.Add(_entries[i]);
                }
            }
            for (int i = 1; i < _sorted.Count; i++)
            {
                Entry key = _sorted[i];
                int j = i - 1;
                while (j >= 0 && _sorted[j].min.x > key.min.x)
                {
                    _sorted[j + 1] = _sorted[j];
                    j--;
                }
                _sorted[j + 1] = key;
            }
            int count = _sorted.Count;
            for (int i = 0; i < count; i++)
            {
                Entry a = _sorted[i];
                float reach = a.max.x + Skin;
                for (int j = i + 1; j < count; j++)
                {
                    Entry b = _sorted[j];
                    if (b.min.x > reach)
                    {
                        break;
                    }
                    // A message needs a Rigidbody on at least one side.
                    if (a.state == null && b.state == null)
                    {
                        continue;
                    }
                    bool trigger = a.trigger || b.trigger;
                    // A collision needs a body that physics moves (kinematic counts only for triggers).
                    if (!trigger && !a.dynamic && !b.dynamic)
                    {
                        continue;
                    }
                    if (!BoxesTouch(a, b, Skin) || !CanInteract(a, b))
                    {
                        continue;
                    }
                    // The pair keeps the order in which the colliders were created.
                    Entry first = a.order < b.order ? a : b;
                    Entry second = a.order < b.order ? b : a;
                    long key = PairKey(first.collider, second.collider);
                    float sep = Geometry.Separation(first.shape, second.shape, out Vector3 normal, out Vector3 point);
                    bool touching = trigger ? sep <= 0f || _swept.Contains(key) : sep <= Skin;
                    if (!touching)
                    {
                        continue;
                    }
                    AddPair(first, second, key, trigger, normal, point, sep);
                }
            }
            // Triggers crossed during a sweep but left behind are touched for this step too.
            if (_swept.Count > 0)
            {
                AddSweptTriggers();
            }
        }

        private static void AddPair(Entry a, Entry b, long key, bool trigger, Vector3 normal, Vector3 point, float sep)
        {
            var pair = new Pair
            {
                key = key * 2 + (trigger ? 1 : 0),
                a = a.collider,
                b = b.collider,
                bodyA = a.state?.body,
                bodyB = b.state?.body,
                trigger = trigger,
                normal = normal,
                point = point,
                velocityA = a.state != null ? a.state.body.stepVelocity : Vector3.zero,
                velocityB = b.state != null ? b.state.body.stepVelocity : Vector3.zero
            };
            if (_currentByKey.ContainsKey(pair.key))
            {
                return;
            }
            _current.Add(pair);
            _currentByKey[pair.key] = pair;
        }

        private static void AddSweptTriggers()
        {
            int count = _entries.Count;
            for (int i = 0; i < count; i++)
            {
                Entry a = _entries[i];
                for (int j = i + 1; j < count; j++)
                {
                    Entry b = _entries[j];
                    if (!(a.trigger || b.trigger))
                    {
                        continue;
                    }
                    long key = PairKey(a.collider, b.collider);
                    if (!_swept.Contains(key) || _currentByKey.ContainsKey(key * 2 + 1) || !CanInteract(a, b))
                    {
                        continue;
                    }
                    float sep = Geometry.Separation(a.shape, b.shape, out Vector3 normal, out Vector3 point);
                    AddPair(a, b, key, true, normal, point, sep);
                }
            }
        }

        /// <summary>Enter or Stay for each touching pair, then Exit for each pair that no longer touches.</summary>
        private static void Dispatch()
        {
            for (int i = 0; i < _current.Count; i++)
            {
                Pair pair = _current[i];
                bool wasTouching = _previousByKey.ContainsKey(pair.key);
                // An earlier message this step may have switched one side off.
                if (!IsLive(pair.a) || !IsLive(pair.b))
                {
                    _currentByKey.Remove(pair.key);
                    _current.RemoveAt(i);
                    i--;
                    if (wasTouching)
                    {
                        if (!pair.trigger)
                        {
                            Send(pair, Exit);
                        }
                        _previousByKey.Remove(pair.key);
                    }
                    continue;
                }
                Send(pair, wasTouching ? Stay : Enter);
            }
            for (int i = 0; i < _previous.Count; i++)
            {
                Pair pair = _previous[i];
                // As Unity documents, a trigger gets no exit for a side switched off, deactivated or destroyed.
                bool dropped = pair.trigger && (!IsLive(pair.a) || !IsLive(pair.b));
                if (_previousByKey.ContainsKey(pair.key) && !_currentByKey.ContainsKey(pair.key) && !dropped)
                {
                    Send(pair, Exit);
                }
            }
            List<Pair> list = _previous;
            _previous = _current;
            _current = list;
            _current.Clear();
            Dictionary<long, Pair> map = _previousByKey;
            _previousByKey = _currentByKey;
            _currentByKey = map;
            _currentByKey.Clear();
        }

        private const int Enter = 0;
        private const int Stay = 1;
        private const int Exit = 2;
        private static readonly string[] TriggerMessages = { "OnTriggerEnter", "OnTriggerStay", "OnTriggerExit" };
        private static readonly string[] CollisionMessages = { "OnCollisionEnter", "OnCollisionStay", "OnCollisionExit" };

        private static void Send(Pair pair, int phase)
        {
            if (pair.trigger)
            {
                string message = TriggerMessages[phase];
                if (Receives(pair.a, pair.bodyA, message))
                {
                    SendTo(pair.a, pair.bodyA, message, pair.b);
                }
                if (Receives(pair.b, pair.bodyB, message))
                {
                    SendTo(pair.b, pair.bodyB, message, pair.a);
                }
                return;
            }
            string collisionMessage = CollisionMessages[phase];
            bool exit = phase == Exit;
            if (Receives(pair.a, pair.bodyA, collisionMessage))
            {
                // Each collision message carries at most one contact, the single point and normal
                // found for the pair. Unity can report several contact points for one pair and
                // also gives the collision's impulse, which this stub's Collision does not have.
                var forA = new Collision(pair.b, pair.velocityB - pair.velocityA, exit ? null : new[]
                {
                    new ContactPoint { point = pair.point, normal = pair.normal }
                });
                SendTo(pair.a, pair.bodyA, collisionMessage, forA);
            }
            if (Receives(pair.b, pair.bodyB, collisionMessage))
            {
                var forB = new Collision(pair.a, pair.velocityA - pair.velocityB, exit ? null : new[]
                {
                    new ContactPoint { point = pair.point, normal = -pair.normal }
                });
                SendTo(pair.b, pair.bodyB, collisionMessage, forB);
            }
        }

        /// <summary>Whether a script on the collider's object (or its Rigidbody's object) has the message, so nothing is built for no one.</summary>
        private static bool Receives(Collider self, Rigidbody body, string message)
        {
            GameObject go = self.gameObjectValue;
            if (HasReceiver(go, message))
            {
                return true;
            }
            return !ReferenceEquals(body, null) && !body.destroyed && body.gameObjectValue != go && HasReceiver(body.gameObjectValue, message);
        }

        private static bool HasReceiver(GameObject go, string message)
        {
            if (go == null || go.destroyed)
            {
                return false;
            }
            List<Component> list = go.components;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is MonoBehaviour mb && !mb.destroyed && World.FindMethod(mb.GetType(), message) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>To the collider's object and, if it is another object, to its Rigidbody's object.</summary>
        private static void SendTo(Collider self, Rigidbody body, string message, object arg)
        {
            GameObject go = self.gameObjectValue;
            if (HasReceiver(go, message))
            {
                World.SendMessage(go, message, arg);
            }
            if (!ReferenceEquals(body, null) && !body.destroyed && body.gameObjectValue != go && HasReceiver(body.gameObjectValue, message))
            {
                World.SendMessage(body.gameObjectValue, message, arg);
            }
        }
    }
}
