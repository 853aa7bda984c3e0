// Stand-in for the Unity engine (see README.md): Animator runtime state (parameters, the state each layer plays and its time); no bones are posed.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }

        public int nameHash
        {
            get { return Animator.StringToHash(name); }
        }

        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>The controller asset an Animator runs; here it only marks that the Animator has one (EngineHost.DeclareAnimator* gives it one).</summary>
    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController(string name)
        {
            this.name = name;
            isAsset = true;
        }
    }

    public struct AnimatorStateInfo
    {
        internal string stateName;
        internal int layerIndex;
        internal float lengthValue;
        internal float normalizedTimeValue;

        public int shortNameHash
        {
            get { return stateName == null ? 0 : Animator.StringToHash(stateName); }
        }

        /// <summary>Seconds the state lasts at speed 1.</summary>
        public float length
        {
            get { return lengthValue; }
        }

        /// <summary>Time in the state, in lengths: 0.5 is half way, past 1 once it has played through.</summary>
        public float normalizedTime
        {
            get { return normalizedTimeValue; }
        }

        /// <summary>True for the state's name or its full path ("Base Layer.Name").</summary>
        public bool IsName(string name)
        {
            return stateName != null && (name == stateName || name == Animator.LayerName(layerIndex) + "." + stateName);
        }
    }

    public sealed class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();

        private sealed class Parameter
        {
            public string name;
            public AnimatorControllerParameterType type;
            public float value;
        }

        private sealed class State
        {
            public string name;
            public float length;
        }

        // Parameters in the order they were first set; the value of a Bool or Trigger is 0 or 1.
        private List<Parameter> _parameters = new List<Parameter>();
        // Per layer: the states it holds, the first being the default state.
        private Dictionary<int, List<State>> _states = new Dictionary<int, List<State>>();
        // Per layer: the state playing and its normalized time.
        private Dictionary<int, KeyValuePair<State, float>> _current = new Dictionary<int, KeyValuePair<State, float>>();
        private bool _wasActive;

        public float speed { get; set; } = 1f;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                return _parameters.Select(p => new AnimatorControllerParameter { name = p.name, type = p.type }).ToArray();
            }
        }

        /// <summary>The CRC-32 of the name, the same number for the same name on every run.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            int hash = (int)~crc;
            _names[hash] = name ?? "";
            return hash;
        }

        internal static string LayerName(int layer)
        {
            return layer == 0 ? "Base Layer" : "Layer " + layer;
        }

        private static string NameOf(int hash)
        {
            return _names.TryGetValue(hash, out string name) ? name : hash.ToString();
        }

        private Parameter Find(string name)
        {
            return _parameters.FirstOrDefault(p => p.name == name);
        }

        private Parameter Find(int hash)
        {
            return _parameters.FirstOrDefault(p => StringToHash(p.name) == hash);
        }

        private void SetValue(string name, AnimatorControllerParameterType type, float value)
        {
            Parameter p = Find(name);
            if (p == null)
            {
                p = new Parameter { name = name, type = type };
                _parameters.Add(p);
            }
            p.value = value;
        }

        private float GetValue(string name)
        {
            Parameter p = Find(name);
            return p != null ? p.value : 0f;
        }

        public void SetBool(string name, bool value)
        {
            SetValue(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        }

        public void SetBool(int id, bool value)
        {
            SetBool(Find(id)?.name ?? NameOf(id), value);
        }

        public bool GetBool(string name)
        {
            return GetValue(name) != 0f;
        }

        public void SetFloat(string name, float value)
        {
            SetValue(name, AnimatorControllerParameterType.Float, value);
        }

        /// <summary>Moves the value toward the target, covering deltaTime / dampTime of the way (all of it when dampTime is 0).</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float current = GetValue(name);
            float t = dampTime > 0f ? Mathf.Clamp01(deltaTime / dampTime) : 1f;
            SetFloat(name, current + (value - current) * t);
        }

        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            SetFloat(Find(id)?.name ?? NameOf(id), value, dampTime, deltaTime);
        }

        /// <summary>Sets the trigger; with no state machine to use it up, it stays set until ResetTrigger.</summary>
        public void SetTrigger(string name)
        {
            SetValue(name, AnimatorControllerParameterType.Trigger, 1f);
        }

        public void SetTrigger(int id)
        {
            SetTrigger(Find(id)?.name ?? NameOf(id));
        }

        public void ResetTrigger(string name)
        {
            SetValue(name, AnimatorControllerParameterType.Trigger, 0f);
        }

        private List<State> StatesOf(int layer)
        {
            if (!_states.TryGetValue(layer, out List<State> list))
            {
                list = new List<State>();
                _states[layer] = list;
            }
            return list;
        }

        private State FindState(int layer, int hash)
        {
            return _states.TryGetValue(layer, out List<State> list) ? list.FirstOrDefault(s => StringToHash(s.name) == hash) : null;
        }

        internal void DeclareState(int layer, string name, float length)
        {
            State s = FindState(layer, StringToHash(name));
            if (s == null)
            {
                StatesOf(layer).Add(new State { name = name, length = length });
            }
            else
            {
                s.length = length;
            }
        }

        /// <summary>True for a state the host declared, or one played on the layer.</summary>
        public bool HasState(int layerIndex, int stateID)
        {
            return FindState(layerIndex, stateID) != null;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        /// <summary>Switches the layer to the state at once. A state not declared is added with a length of 1 second.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Enter(stateNameHash, layer, normalizedTime, false);
        }

        /// <summary>No blending here: the state plays at once, fixedTimeOffset seconds in.</summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            Enter(StringToHash(stateName), layer, fixedTimeOffset, true);
        }

        // Layer -1 is the first layer holding the state (the base layer if none does). An offset of
        // negative infinity keeps the time of a state already playing and starts any other from 0.
        private void Enter(int hash, int layer, float offset, bool inSeconds)
        {
            if (layer < 0)
            {
                layer = _states.Where(p => p.Value.Any(s => StringToHash(s.name) == hash)).Select(p => p.Key).DefaultIfEmpty(0).Min();
            }
            State state = FindState(layer, hash);
            if (state == null)
            {
                state = new State { name = NameOf(hash), length = 1f };
                StatesOf(layer).Add(state);
            }
            bool same = _current.TryGetValue(layer, out KeyValuePair<State, float> run) && run.Key == state;
            float time;
            if (float.IsNegativeInfinity(offset))
            {
                time = same ? run.Value : 0f;
            }
            else if (inSeconds)
            {
                time = state.length > 0f ? offset / state.length : 0f;
            }
            else
            {
                time = offset;
            }
            _current[layer] = new KeyValuePair<State, float>(state, time);
        }

        public bool IsInTransition(int layerIndex)
        {
            return false;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!_current.TryGetValue(layerIndex, out KeyValuePair<State, float> run))
            {
                // Before anything was played the layer is in its default state, the first it holds.
                State first = _states.TryGetValue(layerIndex, out List<State> list) ? list.FirstOrDefault() : null;
                if (first == null)
                {
                    return new AnimatorStateInfo { layerIndex = layerIndex };
                }
                run = new KeyValuePair<State, float>(first, 0f);
                _current[layerIndex] = run;
            }
            return new AnimatorStateInfo { stateName = run.Key.name, layerIndex = layerIndex, lengthValue = run.Key.length, normalizedTimeValue = run.Value };
        }

        /// <summary>There are no transitions, so there is never a next state.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo { layerIndex = layerIndex };
        }

        /// <summary>Moves every layer's state on by deltaTime at this Animator's speed.</summary>
        public void Update(float deltaTime)
        {
            foreach (int layer in _current.Keys.ToList())
            {
                KeyValuePair<State, float> run = _current[layer];
                if (run.Key.length > 0f)
                {
                    _current[layer] = new KeyValuePair<State, float>(run.Key, run.Value + deltaTime * speed / run.Key.length);
                }
            }
        }

        /// <summary>As in Unity, an Animator that is disabled or whose object goes inactive forgets its state: parameters go back to their defaults, layers to their default state.</summary>
        internal override void EngineStateChanged()
        {
            bool active = isActiveAndEnabled;
            if (active == _wasActive)
            {
                return;
            }
            _wasActive = active;
            if (!active)
            {
                _current.Clear();
                foreach (Parameter p in _parameters)
                {
                    p.value = 0f;
                }
            }
        }

        /// <summary>A clone starts afresh, as a new Animator does: its layers in their default states, its parameters at their defaults.</summary>
        internal override void AfterClone(Component source)
        {
            _parameters = _parameters.Select(p => new Parameter { name = p.name, type = p.type, value = 0f }).ToList();
            _states = _states.ToDictionary(p => p.Key, p => p.Value.Select(s => new State { name = s.name, length = s.length }).ToList());
            _current = new Dictionary<int, KeyValuePair<State, float>>();
            _wasActive = false;
        }
    }
}
