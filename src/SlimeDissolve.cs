/*
 * Dissolves a sprite with up to four circular holes kept in the sprite's local 2D space. It sends
 * them through a MaterialPropertyBlock, so the shared material is left unchanged. DissolveAt
 * places a hole at a world point, and Update grows each active radius at _growSpeed per second.
 * Once one hole plus _edge reaches all four corners of the sprite bounds, it notifies a
 * GraffitiQuestMark in the parent chain and destroys the parent object, or this one when there is
 * no parent.
 */
using UnityEngine;

public class SlimeDissolve : MonoBehaviour
{
    [SerializeField] private float _growSpeed = 0.55f;
    [SerializeField] private float _startRadius = 0.05f;
    [SerializeField] private float _edge = 0.14f;
    [SerializeField] private float _noiseScale = 8f;

    /// <summary>
    /// Each hole is (x, y, radius, unused), unlike SkinnedMeshDissolve's (x, y, z, radius). A
    /// radius of zero or less marks a free slot.
    /// </summary>
    private readonly Vector4[] _holes = new Vector4[4];
    private readonly int[] _holeIds = new int[4];

    private SpriteRenderer _renderer;
    private MaterialPropertyBlock _block;
    private Vector2 _halfSize;
    private Vector2 _center;
    private bool _dissolving;

    private static readonly int Hole0Id = Shader.PropertyToID("_Hole0");
    private static readonly int Hole1Id = Shader.PropertyToID("_Hole1");
    private static readonly int Hole2Id = Shader.PropertyToID("_Hole2");
    private static readonly int Hole3Id = Shader.PropertyToID("_Hole3");
    private static readonly int EdgeId = Shader.PropertyToID("_Edge");
    private static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");

    private void Awake()
    {
        _renderer = GetComponent<SpriteRenderer>();
        _block = new MaterialPropertyBlock();
        _holeIds[0] = Hole0Id;
        _holeIds[1] = Hole1Id;
        _holeIds[2] = Hole2Id;
        _holeIds[3] = Hole3Id;

        // Sizes are read once. With no sprite at Awake, both stay zero.
        if (_renderer.sprite != null)
        {
            _halfSize = _renderer.sprite.bounds.extents;
            // The pivot need not be the sprite's centre.
            _center = _renderer.sprite.bounds.center;
        }
    }

    public void DissolveAt(Vector3 worldPoint)
    {
        // Uses this object's transform. The z of the local point is dropped because holes are 2D.
        Vector3 localPoint = transform.InverseTransformPoint(worldPoint);
        int slot = FindFreeSlot();

        if (slot < 0)
        {
            return;
        }

        _holes[slot] = new Vector4(localPoint.x, localPoint.y, _startRadius, 0f);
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
            if (_holes[i].z <= 0f)
            {
                continue;
            }

            _holes[i].z += grow;
        }

        Apply();

        if (IsFullyDissolved())
        {
            GraffitiQuestMark mark = GetComponentInParent<GraffitiQuestMark>();

            if (mark != null)
            {
                mark.MarkErased();
            }

            Destroy(transform.parent != null ? transform.parent.gameObject : gameObject);
        }
    }

    private int FindFreeSlot()
    {
        for (int i = 0; i < _holes.Length; i++)
        {
            if (_holes[i].z <= 0f)
            {
                return i;
            }
        }

        return -1;
    }

    private bool IsFullyDissolved()
    {
        for (int i = 0; i < _holes.Length; i++)
        {
            if (_holes[i].z <= 0f)
            {
                continue;
            }

            Vector2 holeCenter = new Vector2(_holes[i].x, _holes[i].y);

            float dTL = Vector2.Distance(holeCenter, _center + new Vector2(-_halfSize.x, -_halfSize.y));
            float dTR = Vector2.Distance(holeCenter, _center + new Vector2(-_halfSize.x, _halfSize.y));
            float dBL = Vector2.Distance(holeCenter, _center + new Vector2(_halfSize.x, -_halfSize.y));
            float dBR = Vector2.Distance(holeCenter, _center + new Vector2(_halfSize.x, _halfSize.y));

            float maxFar = Mathf.Max(dTL, dTR, dBL, dBR);

            // Example: a 2×2 sprite centred on its pivot, with a hole at the centre, has maxFar √2
            // ≈ 1.414. It completes at radius ≈ 1.55, about 2.7 s after starting at 0.05.
            if (_holes[i].z >= maxFar + _edge)
            {
                return true;
            }
        }

        return false;
    }

    private void Apply()
    {
        // Reads the current block first, so other per-renderer properties already in it are kept.
        _renderer.GetPropertyBlock(_block);

        for (int i = 0; i < _holes.Length; i++)
        {
            _block.SetVector(_holeIds[i], _holes[i]);
        }

        _block.SetFloat(EdgeId, _edge);
        _block.SetFloat(NoiseScaleId, _noiseScale);
        _renderer.SetPropertyBlock(_block);
    }
}
