// Stand-in for the Unity engine (see README.md): Material, MaterialPropertyBlock and Shader; properties held by name id, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();

        private Shader(string name)
        {
            this.name = name;
            isAsset = true;
        }

        /// <summary>Every shader name is found: nothing is compiled, so each name stands for one shader asset.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a name that matches no shader. This stub gives any non-empty
            // name a shader, made on the first request and then reused for that name, so a
            // misspelt name still yields a shader.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!_byName.TryGetValue(name, out Shader shader) || shader.destroyed)
            {
                shader = new Shader(name);
                _byName[name] = shader;
            }
            return shader;
        }

        /// <summary>The same name always gives the same id for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (!_ids.TryGetValue(name, out int id))
            {
                id = _ids.Count + 1;
                _ids[name] = id;
                _names[id] = name;
            }
            return id;
        }

        internal static string PropertyName(int id)
        {
            return _names.TryGetValue(id, out string name) ? name : null;
        }

        /// <summary>True for a shader of the Universal Render Pipeline, whose main colour and texture are _BaseColor and _BaseMap.</summary>
        internal bool IsUniversal
        {
            get { return name.StartsWith("Universal Render Pipeline", StringComparison.Ordinal); }
        }
    }

    /// <summary>Shader property values by id, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal PropertyValues Copy()
        {
            var copy = new PropertyValues();
            foreach (var pair in values)
            {
                copy.values[pair.Key] = pair.Value;
            }
            return copy;
        }

        internal void Set(int id, object value)
        {
            values[id] = value;
        }

        internal bool Has(int id)
        {
            return values.ContainsKey(id);
        }

        internal T Get<T>(int id, T fallback)
        {
            return values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        }
    }

    public class Material : Object
    {
        // The properties every lit or unlit shader of the game's pipelines declares; any other
        // property exists once it has been set.
        private static readonly string[] _standardProperties = { "_Color", "_BaseColor", "_MainTex", "_BaseMap", "_EmissionColor" };

        private Shader _shader;
        private PropertyValues _properties = new PropertyValues();
        private HashSet<string> _keywords = new HashSet<string>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private HashSet<string> _disabledPasses = new HashSet<string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null))
            {
                throw new ArgumentNullException(nameof(shader));
            }
            _shader = shader;
        }

        public Material(Material source)
        {
            if (ReferenceEquals(source, null))
            {
                throw new ArgumentNullException(nameof(source));
            }
            CopyFrom(source);
            name = source.name;
        }

        private void CopyFrom(Material source)
        {
            _shader = source._shader;
            _properties = source._properties.Copy();
            _keywords = new HashSet<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
            _disabledPasses = new HashSet<string>(source._disabledPasses);
            _renderQueue = source._renderQueue;
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyFrom(this);
            return copy;
        }

        public Shader shader
        {
            get { return _shader; }
            set { _shader = value; }
        }

        /// <summary>-1 until set: the shader's own queue applies (2000, geometry).</summary>
        public int renderQueue
        {
            // Unity reads an unset queue from the shader, so a transparent shader reports its own
            // queue. This stub gives 2000 for every shader until renderQueue is set.
            get { return _renderQueue >= 0 ? _renderQueue : (int)Rendering.RenderQueue.Geometry; }
            set { _renderQueue = value; }
        }

        private string MainColorName
        {
            get { return _shader != null && _shader.IsUniversal ? "_BaseColor" : "_Color"; }
        }

        private string MainTextureName
        {
            get { return _shader != null && _shader.IsUniversal ? "_BaseMap" : "_MainTex"; }
        }

        public Color color
        {
            get { return GetColor(MainColorName); }
            set { SetColor(MainColorName, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTextureName); }
            set { SetTexture(MainTextureName, value); }
        }

        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        public bool HasProperty(int nameID)
        {
            if (_properties.Has(nameID))
            {
                return true;
            }
            string name = Shader.PropertyName(nameID);
            return name != null && Array.IndexOf(_standardProperties, name) >= 0;
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            _properties.Set(nameID, value);
        }

        public float GetFloat(string name)
        {
            return GetFloat(Shader.PropertyToID(name));
        }

        public float GetFloat(int nameID)
        {
            return _properties.Get(nameID, 0f);
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            _properties.Set(nameID, value);
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        // A colour never set reads as the shader's default: white for the main colours, black for emission.
        public Color GetColor(int nameID)
        {
            string name = Shader.PropertyName(nameID);
            Color fallback = name == "_Color" || name == "_BaseColor" ? Color.white
                : name == "_EmissionColor" ? new Color(0f, 0f, 0f, 1f) : new Color(0f, 0f, 0f, 0f);
            return _properties.Get(nameID, fallback);
        }

        public void SetVector(string name, Vector4 value)
        {
            SetVector(Shader.PropertyToID(name), value);
        }

        public void SetVector(int nameID, Vector4 value)
        {
            _properties.Set(nameID, value);
        }

        public Vector4 GetVector(string name)
        {
            return GetVector(Shader.PropertyToID(name));
        }

        public Vector4 GetVector(int nameID)
        {
            return _properties.Get(nameID, default(Vector4));
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            _properties.Set(nameID, value);
        }

        public Texture GetTexture(string name)
        {
            return GetTexture(Shader.PropertyToID(name));
        }

        public Texture GetTexture(int nameID)
        {
            return _properties.Get<Texture>(nameID, null);
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            _keywords.Remove(keyword);
        }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                _tags.Remove(tag);
            }
            else
            {
                _tags[tag] = val;
            }
        }

        public string GetTag(string tag, bool searchFallbacks)
        {
            return GetTag(tag, searchFallbacks, "");
        }

        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            // Unity also returns tags that the shader itself declares and, when searchFallbacks is
            // true, tags from its fallback shaders. This stub knows only tags set through
            // SetOverrideTag and ignores searchFallbacks.
            return _tags.TryGetValue(tag, out string val) ? val : defaultValue;
        }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled)
            {
                _disabledPasses.Remove(passName);
            }
            else
            {
                _disabledPasses.Add(passName);
            }
        }
    }

    /// <summary>Per-renderer property values that override the material's without copying it.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal PropertyValues properties = new PropertyValues();

        public void SetFloat(string name, float value)
        {
            properties.Set(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            properties.Set(nameID, value);
        }

        public float GetFloat(string name)
        {
            return properties.Get(Shader.PropertyToID(name), 0f);
        }

        public float GetFloat(int nameID)
        {
            return properties.Get(nameID, 0f);
        }

        public void SetVector(string name, Vector4 value)
        {
            properties.Set(Shader.PropertyToID(name), value);
        }

        public void SetVector(int nameID, Vector4 value)
        {
            properties.Set(nameID, value);
        }

        public Vector4 GetVector(string name)
        {
            return properties.Get(Shader.PropertyToID(name), default(Vector4));
        }

        public Vector4 GetVector(int nameID)
        {
            return properties.Get(nameID, default(Vector4));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}
