// Stand-in for the Unity engine (see README.md): AudioSource, AudioClip, AudioListener and AudioMixer; play state and time are kept, nothing is heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private int _samples;
        private int _frequency;

        private AudioClip()
        {
        }

        /// <summary>A clip of lengthSamples samples per channel played at frequency samples a second.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (frequency <= 0)
            {
                throw new System.ArgumentException("AudioClip.Create: frequency must be > 0");
            }
            var clip = new AudioClip { _samples = lengthSamples, _frequency = frequency, channels = channels };
            clip.name = name;
            clip.isAsset = true;
            return clip;
        }

        /// <summary>Seconds.</summary>
        public float length
        {
            get { return (float)_samples / _frequency; }
        }

        public int channels { get; private set; }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _volume = 1f;
        private float _spatialBlend;
        private bool _playing;
        private bool _paused;
        private bool _wasActive;
        // One-shots play beside the main clip: each with its seconds left.
        private List<KeyValuePair<AudioClip, float>> _oneShots = new List<KeyValuePair<AudioClip, float>>();

        internal AudioClip lastOneShot;
        internal int oneShotCount;

        public AudioClip clip { get; set; }

        public float volume
        {
            get { return _volume; }
            set { _volume = Mathf.Clamp01(value); }
        }

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        /// <summary>0 is flat 2D sound, 1 is fully 3D.</summary>
        public float spatialBlend
        {
            get { return _spatialBlend; }
            set { _spatialBlend = Mathf.Clamp01(value); }
        }

        public bool playOnAwake { get; set; } = true;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        /// <summary>The playback position in the clip, in seconds.</summary>
        public float time { get; set; }

        /// <summary>True while the clip plays (until its end unless it loops) or a one-shot still sounds.</summary>
        public bool isPlaying
        {
            get { return (_playing && !_paused) || _oneShots.Count > 0; }
        }

        public void Play()
        {
            if (!CanPlay())
            {
                return;
            }
            if (clip == null)
            {
                return;
            }
            // A playing clip restarts; a paused one resumes; a stopped one starts from time (0 after Stop).
            if (_playing && !_paused)
            {
                time = 0f;
            }
            _playing = true;
            _paused = false;
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            time = 0f;
            _oneShots.Clear();
        }

        public void Pause()
        {
            if (_playing)
            {
                _paused = true;
            }
        }

        public void UnPause()
        {
            _paused = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogError("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!CanPlay())
            {
                return;
            }
            lastOneShot = clip;
            oneShotCount++;
            _oneShots.Add(new KeyValuePair<AudioClip, float>(clip, clip.length));
        }

        private bool CanPlay()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return false;
            }
            return true;
        }

        /// <summary>Plays the clip once from a temporary object at the position, destroyed when the clip ends.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            PlayClipAtPoint(clip, position, 1f);
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip != null ? clip.length : 0f);
        }

        /// <summary>A disabled source, or one on an inactive object, stops; enabled again it plays its clip if playOnAwake.</summary>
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
                Stop();
            }
            else if (playOnAwake && clip != null)
            {
                Play();
            }
        }

        /// <summary>Moves the clip and the one-shots on by the given seconds at this source's pitch.</summary>
        internal void Advance(float seconds)
        {
            float step = seconds * Mathf.Abs(pitch);
            if (_oneShots.Count > 0)
            {
                for (int i = _oneShots.Count - 1; i >= 0; i--)
                {
                    float left = _oneShots[i].Value - step;
                    if (left <= 0f)
                    {
                        _oneShots.RemoveAt(i);
                    }
                    else
                    {
                        _oneShots[i] = new KeyValuePair<AudioClip, float>(_oneShots[i].Key, left);
                    }
                }
            }
            if (!_playing || _paused)
            {
                return;
            }
            if (clip == null)
            {
                Stop();
                return;
            }
            float length = clip.length;
            time += step;
            if (time < length)
            {
                return;
            }
            if (loop && length > 0f)
            {
                time %= length;
            }
            else
            {
                _playing = false;
                time = 0f;
            }
        }

        internal override void AfterClone(Component source)
        {
            _oneShots = new List<KeyValuePair<AudioClip, float>>();
            _playing = false;
            _paused = false;
            _wasActive = false;
            time = 0f;
            lastOneShot = null;
            oneShotCount = 0;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>The master volume of everything heard, 0..1.</summary>
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        private Dictionary<string, float> _parameters = new Dictionary<string, float>();

        internal AudioMixer(string name)
        {
            this.name = name;
            isAsset = true;
        }

        /// <summary>Sets an exposed parameter (every name counts as exposed here).</summary>
        public bool SetFloat(string name, float value)
        {
            _parameters[name] = value;
            return true;
        }

        /// <summary>False for a parameter never set.</summary>
        public bool GetFloat(string name, out float value)
        {
            return _parameters.TryGetValue(name, out value);
        }

        internal override Object CloneAsset()
        {
            var copy = (AudioMixer)base.CloneAsset();
            copy._parameters = new Dictionary<string, float>(_parameters);
            return copy;
        }
    }
}
