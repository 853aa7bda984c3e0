/*
 * Dissolves a mesh by growing up to four spherical holes, each stored as a local-space centre plus
 * radius, and sending them to a dissolve material. Dissolve or DissolveAt first swaps in a runtime
 * material built on the dissolve shader, carrying over the base texture and colour, then claims a
 * free hole slot. Update grows every active radius at _growSpeed local units per second. Once one
 * hole plus its edge band covers all eight corners of the cached local bounds, Update notifies a
 * GraffitiQuestMark in the parent chain and destroys the bound root object and the material.
 */
using UnityEngine;

public class SkinnedMeshDissolve : MonoBehaviour
{
    [SerializeField] private Shader _dissolveShader;

    [SerializeField] private float _growSpeed = 0.55f;
    [SerializeField] private float _startRadius = 0.05f;
    [SerializeField] private float _edge = 0.14f;
    [SerializeField] private float _noiseScale = 8f;

    /// <summary>
    /// Each hole is (x, y, z, radius) in the renderer's local space, and a radius of zero or less
    /// marks the slot as free. The four slots match the four _HoleN shader properties.
    /// </summary>
    private readonly Vector4[] _holes = new Vector4[4];
    /// <summary>
    /// Shader IDs run parallel to _holes, so Apply can loop over the slots by index.
    /// </summary>
    private readonly int[] _holeIds = new int[4];

    private Renderer _renderer;
    private Material _material;
    private Bounds _localBounds;
    /// <summary>
    /// Stays false until the first hole is placed, so Update does nothing before then.
    /// </summary>
    private bool _dissolving;
    /// <summary>
    /// Makes the material swap happen once. It stays false if no shader was found, so later calls
    /// try again.
    /// </summary>
    private bool _prepared;
    /// <summary>
    /// The object destroyed on completion. It defaults to this object, and BindDestroyRoot can
    /// point it at another.
    /// </summary>
    private GameObject _destroyRoot;

    private static readonly int Hole0Id = Shader.PropertyToID("_Hole0");
    private static readonly int Hole1Id = Shader.PropertyToID("_Hole1");
    private static readonly int Hole2Id = Shader.PropertyToID("_Hole2");
    private static readonly int Hole3Id = Shader.PropertyToID("_Hole3");
    private static readonly int EdgeId = Shader.PropertyToID("_Edge");
    private static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private void Awake()
    {
        // Search order is a skinned renderer, then a plain one, on this object, then the same two
        // among its children, inactive ones included. The first match wins.
        _renderer = GetComponent<SkinnedMeshRenderer>();
        if (_renderer == null)
        {
            _renderer = GetComponent<MeshRenderer>();
        }

        if (_renderer == null)
        {
            _renderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
        }

        if (_renderer == null)
        {
            _renderer = GetComponentInChildren<MeshRenderer>(true);
        }

        _holeIds[0] = Hole0Id;
        _holeIds[1] = Hole1Id;
        _holeIds[2] = Hole2Id;
        _holeIds[3] = Hole3Id;

        _destroyRoot = gameObject;

        if (_renderer != null)
        {
            // IsFullyDissolved uses these bounds when PrepareMaterial exits before it recaches
            // them, as it does with no shader.
            CacheLocalBounds();
        }
    }

    public void Dissolve()
    {
        if (_renderer == null)
        {
            return;
        }

        PrepareMaterial();
        // Re-read on each call so the hole starts at the current bounds centre, not the one read
        // in Awake.
        CacheLocalBounds();

        Vector3 localCenter = _localBounds.center;
        int slot = FindFreeSlot();

        // With all four slots busy the request is dropped, and the existing holes keep growing.
        if (slot < 0)
        {
            return;
        }

        // Example: with _startRadius 0.05 and _growSpeed 0.55, this hole reaches radius 0.6 one
        // second later.
        _holes[slot] = new Vector4(localCenter.x, localCenter.y, localCenter.z, _startRadius);
        _dissolving = true;
        Apply();
    }

    /// <summary>
    /// Lets the caller choose which object is destroyed at the end. Null keeps the current choice.
    /// </summary>
    public void BindDestroyRoot(GameObject root)
    {
        if (root != null)
        {
            _destroyRoot = root;
        }
    }

    /// <summary>
    /// Affects only a material that has not been prepared yet. Null is ignored.
    /// </summary>
    public void SetDissolveShader(Shader shader)
    {
        if (shader != null)
        {
            _dissolveShader = shader;
        }
    }

    public void DissolveAt(Vector3 worldPoint)
    {
        if (_renderer == null)
        {
            return;
        }

        PrepareMaterial();

        // Converted into the renderer's local space, the same space as _localBounds, so the
        // completion test compares like with like.
        Vector3 localPoint = _renderer.transform.InverseTransformPoint(worldPoint);
        int slot = FindFreeSlot();

        if (slot < 0)
        {
            return;
        }

        _holes[slot] = new Vector4(localPoint.x, localPoint.y, localPoint.z, _startRadius);
        _dissolving = true;
        Apply();
    }

    private void Update()
    {
        if (!_dissolving)
        {
            return;
        }

        float grow = _growSpeed * Time.deltaTime;

        for (int i = 0; i < _holes.Length; i++)
        {
            // Free slots stay at zero, so they never start growing on their own.
            if (_holes[i].w <= 0f)
            {
                continue;
            }

            // Example: at 60 fps with speed 0.55, each frame adds about 0.0092 to the radius.
            _holes[i].w += grow;
        }

        Apply();

        // Holes never shrink, so once this test is true, destruction is requested in the same
        // frame.
        if (IsFullyDissolved())
        {
            GraffitiQuestMark mark = GetComponentInParent<GraffitiQuestMark>();

            if (mark != null)
            {
                mark.MarkErased();
            }

            // Falls back to this object if the bound root has already been destroyed.
            Destroy(_destroyRoot != null ? _destroyRoot : gameObject);
            // The runtime material made for the dissolve goes with it.
            Destroy(_material);
        }
    }

    private void PrepareMaterial()
    {
        if (_prepared || _renderer == null)
        {
            return;
        }

        // A serialized shader, or one passed to SetDissolveShader, wins. Otherwise the URP shader
        // is looked up by name, and that lookup can return null.
        Shader shader = _dissolveShader != null ? _dissolveShader : Shader.Find("Universal Render Pipeline/Custom/SkinnedMeshDissolve");

        if (shader == null)
        {
            // With no shader, nothing is swapped and _prepared stays false. The holes still grow
            // and can destroy the object, but Apply has no material to draw them with.
            return;
        }

        Material original = _renderer.sharedMaterial;
        bool alreadyDissolve = original != null && original.shader == shader;

        // If the renderer already uses the dissolve shader, its per-renderer material instance is
        // taken instead of building a new one.
        if (alreadyDissolve)
        {
            _material = _renderer.material;
        }
        else
        {
            // The new material carries over only the base texture and colour. It reads the URP
            // property names first and falls back to _MainTex and _Color.
            Material material = new Material(shader);

            if (original != null)
            {
                if (original.HasProperty(BaseMapId))
                {
                    material.SetTexture(BaseMapId, original.GetTexture(BaseMapId));
                }
                else if (original.HasProperty(MainTexId))
                {
                    material.SetTexture(BaseMapId, original.GetTexture(MainTexId));
                }

                if (original.HasProperty(BaseColorId))
                {
                    material.SetColor(BaseColorId, original.GetColor(BaseColorId));
                }
                else if (original.HasProperty(ColorId))
                {
                    material.SetColor(BaseColorId, original.GetColor(ColorId));
                }
            }

            _renderer.material = material;
            _material = material;
        }

        CacheLocalBounds();
        _prepared = true;
    }

    private void CacheLocalBounds()
    {
        // A skinned renderer exposes its bounds in its own local space. A plain one uses the mesh
        // bounds from the MeshFilter on the renderer's object.
        if (_renderer is SkinnedMeshRenderer skinned)
        {
            _localBounds = skinned.localBounds;
            return;
        }

        MeshFilter meshFilter = _renderer.GetComponent<MeshFilter>();

        if (meshFilter != null && meshFilter.sharedMesh != null)
        {
            _localBounds = meshFilter.sharedMesh.bounds;
            return;
        }

        // The fallback is a unit cube at the origin, with a half-extent of 0.5 on each axis.
        _localBounds = new Bounds(Vector3.zero, Vector3.one);
    }

    /// <summary>
    /// Returns the first slot whose radius is zero or less, or -1 when all four are active.
    /// </summary>
    private int FindFreeSlot()
    {
        for (int i = 0; i < _holes.Length; i++)
        {
            if (_holes[i].w <= 0f)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Done when any single hole's radius plus _edge reaches every corner of the bounds box; holes
    /// are not combined. Example: bounds centred at the origin with extents (1,1,1) and a hole at
    /// the centre need radius + 0.14 ≥ √3 ≈ 1.732. That means a radius of about 1.59, which takes
    /// about 2.8 s from 0.05 at 0.55 per second.
    /// </summary>
    private bool IsFullyDissolved()
    {
        Vector3 ext = _localBounds.extents;
        Vector3 center = _localBounds.center;

        Vector3[] corners =
        {
            center + new Vector3(-ext.x, -ext.y, -ext.z),
            center + new Vector3(-ext.x, -ext.y, ext.z),
            center + new Vector3(-ext.x, ext.y, -ext.z),
            center + new Vector3(-ext.x, ext.y, ext.z),
            center + new Vector3(ext.x, -ext.y, -ext.z),
            center + new Vector3(ext.x, -ext.y, ext.z),
            center + new Vector3(ext.x, ext.y, -ext.z),
            center + new Vector3(ext.x, ext.y, ext.z)
        };

        for (int i = 0; i < _holes.Length; i++)
        {
            if (_holes[i].w <= 0f)
            {
                continue;
            }

            Vector3 holeCenter = new Vector3(_holes[i].x, _holes[i].y, _holes[i].z);
            float radius = _holes[i].w;
            bool all = true;

            for (int j = 0; j < corners.Length; j++)
            {
                // A single corner outside the hole-plus-edge sphere rules this hole out.
                if (Vector3.Distance(holeCenter, corners[j]) > radius + _edge)
                {
                    all = false;
                    break;
                }
            }

            if (all)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sends all four slots every time, free ones included, so unused _HoleN values go out with
    /// their zero radius.
    /// </summary>
    private void Apply()
    {
        if (_material == null)
        {
            return;
        }

        for (int i = 0; i < _holes.Length; i++)
        {
            _material.SetVector(_holeIds[i], _holes[i]);
        }

        _material.SetFloat(EdgeId, _edge);
        _material.SetFloat(NoiseScaleId, _noiseScale);
    }
}
