// Stand-in for the Unity engine (see README.md): ParticleSystem with its play state, emission and particle lifetimes; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    /// <summary>
    /// Unity's enum also has Disable and Callback. Only None and Destroy exist here, and
    /// DoStopAction acts only on Destroy.
    /// </summary>
    public enum ParticleSystemStopAction
    {
        None = 0,
        Destroy = 2
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    /// <summary>
    /// Unity defines many more shapes. Only Sphere and Cone exist here, and the shape module has no
    /// effect because particles carry no position.
    /// </summary>
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4
    }

    public enum ParticleSystemAnimationMode
    {
        Grid = 0,
        Sprites = 1
    }

    /// <summary>
    /// Unity also has TwoCurves at value 2, which is absent here.
    /// </summary>
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoConstants = 3
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Main module.
        private float _duration = 5f;
        private bool _loop = true;
        private bool _playOnAwake = true;
        private MinMaxCurve _startLifetime = 5f;
        private MinMaxCurve _startSpeed = 5f;
        private MinMaxCurve _startSize = 1f;
        private MinMaxGradient _startColor = Color.white;
        private MinMaxCurve _gravityModifier = 0f;
        private ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        private ParticleSystemStopAction _stopAction = ParticleSystemStopAction.None;
        private int _maxParticles = 1000;

        // Emission module.
        private bool _emissionEnabled = true;
        private MinMaxCurve _rateOverTime = 10f;
        private Burst[] _bursts = new Burst[0];

        // Shape module.
        private bool _shapeEnabled = true;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _shapeRadius = 1f;

        // Colour and size over lifetime.
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime = Color.white;
        private bool _sizeOverLifetimeEnabled;
        private MinMaxCurve _sizeOverLifetime = 1f;

        // Texture sheet animation.
        private bool _textureSheetEnabled;
        private ParticleSystemAnimationMode _textureSheetMode = ParticleSystemAnimationMode.Grid;
        private List<Sprite> _sprites = new List<Sprite>();

        // Run state: the seconds left of each live particle, the time into the current cycle.
        private List<float> _particles = new List<float>();
        private bool _playing;
        private bool _emitting;
        private bool _finishing;
        private float _time;
        private float _rateCarry;
        private bool[] _burstFired = new bool[0];
        private bool _activeSeen;

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        public SizeOverLifetimeModule sizeOverLifetime
        {
            get { return new SizeOverLifetimeModule(this); }
        }

        public TextureSheetAnimationModule textureSheetAnimation
        {
            get { return new TextureSheetAnimationModule(this); }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.PlayOne();
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.StopOne(stopBehavior);
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.SyncActive();
                ps._particles.Clear();
            }
        }

        /// <summary>
        /// Only startLifetime is taken from EmitParams. Position, velocity, size and rotation are
        /// ignored, unlike Unity, which applies each value that was set. Without a set lifetime,
        /// every particle gets the largest start lifetime rather than a value picked per particle.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            SyncActive();
            EmitParticles(count, emitParams.startLifetimeSet ? emitParams.startLifetime : MaxOf(_startLifetime));
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren)
            {
                return new[] { this };
            }
            var list = new List<ParticleSystem> { this };
            foreach (ParticleSystem ps in gameObject.GetComponentsInChildren<ParticleSystem>())
            {
                if (ps != this)
                {
                    list.Add(ps);
                }
            }
            return list;
        }

        private void PlayOne()
        {
            SyncActive();
            if (_playing || !gameObject.activeInHierarchy)
            {
                return;
            }
            _playing = true;
            _emitting = true;
            _finishing = false;
            _time = 0f;
            _rateCarry = 0f;
            _burstFired = new bool[_bursts.Length];
        }

        private void StopOne(ParticleSystemStopBehavior stopBehavior)
        {
            SyncActive();
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                _particles.Clear();
            }
            if (!_playing)
            {
                return;
            }
            _playing = false;
            _emitting = false;
            _finishing = true;
        }

        private void EmitParticles(int count, float lifetime)
        {
            for (int i = 0; i < count && _particles.Count < _maxParticles; i++)
            {
                _particles.Add(lifetime);
            }
        }

        /// <summary>
        /// Follows the object's active state: when it becomes active the system plays if playOnAwake,
        /// when it goes inactive the system stops and its particles vanish. Checked on each use and each frame.
        /// </summary>
        internal void SyncActive()
        {
            bool active = !destroyed && gameObjectValue.activeInHierarchy;
            if (active == _activeSeen)
            {
                return;
            }
            _activeSeen = active;
            if (active)
            {
                if (_playOnAwake)
                {
                    PlayOne();
                }
            }
            else
            {
                _particles.Clear();
                _playing = false;
                _emitting = false;
                _finishing = false;
            }
        }

        /// <summary>One frame of simulation: particles age, the emission runs, and a finished system stops and does its stopAction.</summary>
        internal void Advance(float dt)
        {
            SyncActive();
            if (!_activeSeen)
            {
                return;
            }
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                _particles[i] -= dt;
                if (_particles[i] <= 0f)
                {
                    _particles.RemoveAt(i);
                }
            }
            if (_playing)
            {
                RunEmission(dt);
                if (!_loop && !_emitting && _particles.Count == 0)
                {
                    _playing = false;
                    _finishing = true;
                }
            }
            if (_finishing && _particles.Count == 0)
            {
                _finishing = false;
                DoStopAction();
            }
        }

        private void RunEmission(float dt)
        {
            float remaining = dt;
            while (_emitting)
            {
                float step = Mathf.Min(remaining, Mathf.Max(0f, _duration - _time));
                if (_emissionEnabled)
                {
                    _rateCarry += MaxOf(_rateOverTime) * step;
                    int count = (int)_rateCarry;
                    _rateCarry -= count;
                    EmitParticles(count, MaxOf(_startLifetime));
                }
                _time += step;
                remaining -= step;
                for (int i = 0; i < _bursts.Length && i < _burstFired.Length; i++)
                {
                    if (!_burstFired[i] && _bursts[i].time <= _time)
                    {
                        _burstFired[i] = true;
                        if (_emissionEnabled)
                        {
                            EmitParticles(Mathf.RoundToInt(MaxOf(_bursts[i].count)), MaxOf(_startLifetime));
                        }
                    }
                }
                if (_time < _duration)
                {
                    break;
                }
                if (!_loop || _duration <= 0f)
                {
                    _emitting = false;
                    break;
                }
                // A looping system starts its next cycle, bursts again included.
                _time = 0f;
                _burstFired = new bool[_bursts.Length];
                if (remaining <= 0f)
                {
                    break;
                }
            }
        }

        private void DoStopAction()
        {
            switch (_stopAction)
            {
                case ParticleSystemStopAction.Destroy:
                    Destroy(gameObject);
                    break;
            }
        }

        // The largest value the curve gives: a particle's lifetime and the emission use it, so the system never ends early.
        private static float MaxOf(MinMaxCurve curve)
        {
            // Unity picks a random value between two constants for each particle and evaluates
            // curves over time. Here every particle and every second of emission use one fixed
            // maximum. With TwoConstants 2 and 6, every lifetime is 6.
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.TwoConstants:
                    return Mathf.Max(curve.constantMin, curve.constantMax);
                case ParticleSystemCurveMode.Curve:
                    // Only keyframe values are compared, never the curve between keys. Since the
                    // running maximum starts at 0, a curve whose keys are all negative yields 0
                    // before the multiplier is applied.
                    float max = 0f;
                    if (curve.curve != null)
                    {
                        foreach (Keyframe k in curve.curve.keys)
                        {
                            max = Mathf.Max(max, k.value);
                        }
                    }
                    return max * curve.curveMultiplier;
                default:
                    return curve.constant;
            }
        }

        internal override void AfterClone(Component source)
        {
            _bursts = (Burst[])_bursts.Clone();
            _sprites = new List<Sprite>(_sprites);
            _particles = new List<float>();
            _playing = false;
            _emitting = false;
            _finishing = false;
            _activeSeen = false;
            _burstFired = new bool[0];
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public float duration
            {
                get { return _ps._duration; }
                set { _ps._duration = Mathf.Max(0.05f, value); }
            }

            public bool loop
            {
                get { return _ps._loop; }
                set { _ps._loop = value; }
            }

            public bool playOnAwake
            {
                get { return _ps._playOnAwake; }
                set { _ps._playOnAwake = value; }
            }

            public MinMaxCurve startLifetime
            {
                get { return _ps._startLifetime; }
                set { _ps._startLifetime = value; }
            }

            public MinMaxCurve startSpeed
            {
                get { return _ps._startSpeed; }
                set { _ps._startSpeed = value; }
            }

            public MinMaxCurve startSize
            {
                get { return _ps._startSize; }
                set { _ps._startSize = value; }
            }

            public MinMaxGradient startColor
            {
                get { return _ps._startColor; }
                set { _ps._startColor = value; }
            }

            public MinMaxCurve gravityModifier
            {
                get { return _ps._gravityModifier; }
                set { _ps._gravityModifier = value; }
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return _ps._simulationSpace; }
                set { _ps._simulationSpace = value; }
            }

            public ParticleSystemStopAction stopAction
            {
                get { return _ps._stopAction; }
                set { _ps._stopAction = value; }
            }

            public int maxParticles
            {
                get { return _ps._maxParticles; }
                set { _ps._maxParticles = Mathf.Max(0, value); }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._emissionEnabled; }
                set { _ps._emissionEnabled = value; }
            }

            /// <summary>Particles a second while the system emits.</summary>
            public MinMaxCurve rateOverTime
            {
                get { return _ps._rateOverTime; }
                set { _ps._rateOverTime = value; }
            }

            public void SetBursts(Burst[] bursts)
            {
                _ps._bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
                _ps._burstFired = new bool[_ps._bursts.Length];
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;

            internal ShapeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._shapeEnabled; }
                set { _ps._shapeEnabled = value; }
            }

            public ParticleSystemShapeType shapeType
            {
                get { return _ps._shapeType; }
                set { _ps._shapeType = value; }
            }

            public float radius
            {
                get { return _ps._shapeRadius; }
                set { _ps._shapeRadius = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._colorOverLifetimeEnabled; }
                set { _ps._colorOverLifetimeEnabled = value; }
            }

            public MinMaxGradient color
            {
                get { return _ps._colorOverLifetime; }
                set { _ps._colorOverLifetime = value; }
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._sizeOverLifetimeEnabled; }
                set { _ps._sizeOverLifetimeEnabled = value; }
            }

            public MinMaxCurve size
            {
                get { return _ps._sizeOverLifetime; }
                set { _ps._sizeOverLifetime = value; }
            }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem _ps;

            internal TextureSheetAnimationModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._textureSheetEnabled; }
                set { _ps._textureSheetEnabled = value; }
            }

            public ParticleSystemAnimationMode mode
            {
                get { return _ps._textureSheetMode; }
                set { _ps._textureSheetMode = value; }
            }

            public int spriteCount
            {
                get { return _ps._sprites.Count; }
            }

            public void AddSprite(Sprite sprite)
            {
                _ps._sprites.Add(sprite);
            }

            public void RemoveSprite(int index)
            {
                _ps._sprites.RemoveAt(index);
            }
        }

        [Serializable]
        public struct Burst
        {
            public Burst(float _time, short _count)
            {
                time = _time;
                count = _count;
            }

            /// <summary>Seconds into the cycle.</summary>
            public float time { get; set; }

            public MinMaxCurve count { get; set; }
        }

        /// <summary>What one Emit call sets for its particles instead of the main module's values; each value counts once set.</summary>
        public struct EmitParams
        {
            private Vector3 _position;
            private Vector3 _velocity;
            private float _startLifetime;
            private float _startSize;
            private float _rotation;

            internal bool startLifetimeSet;

            public Vector3 position
            {
                get { return _position; }
                set { _position = value; }
            }

            public Vector3 velocity
            {
                get { return _velocity; }
                set { _velocity = value; }
            }

            public float startLifetime
            {
                get { return _startLifetime; }
                set
                {
                    _startLifetime = value;
                    startLifetimeSet = true;
                }
            }

            public float startSize
            {
                get { return _startSize; }
                set { _startSize = value; }
            }

            /// <summary>Degrees.</summary>
            public float rotation
            {
                get { return _rotation; }
                set { _rotation = value; }
            }
        }

        /// <summary>A value given as a constant, a random pick between two constants, or a curve (times a multiplier).</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            /// <summary>
            /// In Unity, constant and constantMax read and write the same stored value. Here they
            /// are separate properties, so setting one later leaves the other unchanged.
            /// </summary>
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constant = max;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constant = 0f;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public ParticleSystemCurveMode mode { get; set; }

            public float constant { get; set; }

            public float constantMin { get; set; }

            public float constantMax { get; set; }

            public float curveMultiplier { get; set; }

            public AnimationCurve curve { get; set; }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>A colour given as one colour, a random pick between two, or a gradient.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            /// <summary>
            /// Unity keeps both colours and picks between them at random. This stub keeps only max,
            /// and it has no mode property.
            /// </summary>
            public MinMaxGradient(Color min, Color max)
            {
                color = max;
            }

            /// <summary>
            /// The gradient is discarded and the colour becomes white. Unity stores the gradient
            /// for evaluation.
            /// </summary>
            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
            }

            public Color color { get; set; }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }
    }
}
