// Stand-in for the Unity engine (see README.md): Renderer and its kinds, and MeshFilter; they hold what is set, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _sharedMaterials = new Material[0];
        // The materials this renderer owns: instances it made on a read of material(s), or ones assigned through material(s).
        private List<Material> _owned = new List<Material>();
        private PropertyValues _block = new PropertyValues();

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null; }
            set
            {
                if (_sharedMaterials.Length == 0)
                {
                    _sharedMaterials = new Material[1];
                }
                _sharedMaterials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_sharedMaterials.Clone(); }
            set { _sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        /// <summary>This renderer's own copy of its first material, made on the first read, as Unity does.</summary>
        public Material material
        {
            get { return Instance(0); }
            set
            {
                sharedMaterial = value;
                Own(value);
            }
        }

        private Material Instance(int index)
        {
            if (index >= _sharedMaterials.Length)
            {
                return null;
            }
            Material shared = _sharedMaterials[index];
            if (shared == null || _owned.Contains(shared))
            {
                return shared;
            }
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            _sharedMaterials[index] = copy;
            _owned.Add(copy);
            return copy;
        }

        private void Own(Material m)
        {
            if (m != null && !_owned.Contains(m))
            {
                _owned.Add(m);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties != null ? properties.properties.Copy() : new PropertyValues();
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.properties = _block.Copy();
        }

        /// <summary>The world-space box around what the renderer shows: its local bounds carried through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                if (!LocalBounds(out Bounds local, out bool worldSpace))
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return worldSpace ? local : ToWorld(transform, local);
            }
        }

        /// <summary>The bounds of what is drawn, in local space (or world space when worldSpace is set); false when nothing is drawn.</summary>
        internal virtual bool LocalBounds(out Bounds local, out bool worldSpace)
        {
            local = default(Bounds);
            worldSpace = false;
            return false;
        }

        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            var world = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                world.Encapsulate(t.TransformPoint(corner));
            }
            return world;
        }

        internal override void AfterClone(Component source)
        {
            // The clone shares the original's materials as shared ones; it makes its own instance when it reads material.
            _owned = new List<Material>();
            _block = _block.Copy();
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = false;
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            local = mesh != null ? mesh.bounds : default(Bounds);
            return mesh != null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? _localBounds;

        public Mesh sharedMesh { get; set; }

        /// <summary>The mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get { return _localBounds ?? (sharedMesh != null ? sharedMesh.bounds : default(Bounds)); }
            set { _localBounds = value; }
        }

        internal override bool LocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = false;
            local = localBounds;
            return sharedMesh != null || _localBounds.HasValue;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        internal override bool LocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = false;
            local = sprite != null ? sprite.bounds : default(Bounds);
            return sprite != null;
        }
    }

    public class LineRenderer : Renderer
    {
        // A new line runs from the origin one unit forward.
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        private Gradient _colorGradient = new Gradient();
        private float _startWidth = 1f;
        private float _endWidth = 1f;

        public bool useWorldSpace { get; set; } = true;

        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get { return _positions.Length; }
            set
            {
                var resized = new Vector3[Mathf.Max(0, value)];
                System.Array.Copy(_positions, resized, Mathf.Min(_positions.Length, resized.Length));
                _positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            _positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }
            return _positions[index];
        }

        /// <summary>Copies the array into the positions, as many as positionCount holds.</summary>
        public void SetPositions(Vector3[] positions)
        {
            System.Array.Copy(positions, _positions, Mathf.Min(positions.Length, _positions.Length));
        }

        // The widths are the width curve's ends; widthMultiplier scales them, as Unity draws it.
        public float startWidth
        {
            get { return _startWidth * widthMultiplier; }
            set { _startWidth = widthMultiplier != 0f ? value / widthMultiplier : value; }
        }

        public float endWidth
        {
            get { return _endWidth * widthMultiplier; }
            set { _endWidth = widthMultiplier != 0f ? value / widthMultiplier : value; }
        }

        public Gradient colorGradient
        {
            get { return _colorGradient; }
            set { _colorGradient = value ?? new Gradient(); }
        }

        public Color startColor
        {
            get { return _colorGradient.Evaluate(0f); }
            set { SetEnds(value, endColor); }
        }

        public Color endColor
        {
            get { return _colorGradient.Evaluate(1f); }
            set { SetEnds(startColor, value); }
        }

        private void SetEnds(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            _colorGradient = g;
        }

        internal override bool LocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = useWorldSpace;
            local = default(Bounds);
            if (_positions.Length == 0)
            {
                return false;
            }
            local = new Bounds(_positions[0], Vector3.zero);
            foreach (Vector3 p in _positions)
            {
                local.Encapsulate(p);
            }
            return true;
        }
    }

    /// <summary>
    /// This stub has an empty body. It adds no members of its own and keeps Renderer's LocalBounds,
    /// which reports nothing drawn, so bounds here is always a zero-size box at the transform's
    /// position. Unity's ParticleSystemRenderer has its own settings, such as renderMode, and its
    /// bounds cover the particles it draws.
    /// </summary>
    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        private bool _meshOwned;

        public Mesh sharedMesh { get; set; }

        /// <summary>This filter's own copy of its mesh, made on the first read, as Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !_meshOwned)
                {
                    Mesh copy = Object.Instantiate(sharedMesh);
                    copy.name = sharedMesh.name + " Instance";
                    sharedMesh = copy;
                    _meshOwned = true;
                }
                return sharedMesh;
            }
            set
            {
                sharedMesh = value;
                _meshOwned = value != null;
            }
        }

        internal override void AfterClone(Component source)
        {
            _meshOwned = false;
        }
    }
}
