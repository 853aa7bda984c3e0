/*
 * Represents one pressable node: toggling it records a pressed state, recolors it and offsets it
 * from its resting local position by _pressOffset. The idle color is read from the material on
 * first selection. The rest position is captured in Awake or on first use, so SetSelected works
 * even before Awake. If the object has no collider, a box collider sized to the mesh is added so
 * that raycasts can hit the node.
 */
using UnityEngine;

public class PuzzleNode : MonoBehaviour
{
    public int nodeID;
    [SerializeField] private Color _pressedColor = Color.yellow;
    [SerializeField] private Vector3 _pressOffset = new Vector3(0f, 0f, 0.04f);

    private bool _isPressed;
    public bool IsPressed => _isPressed;
    private bool _idleCached;
    private Color _idleColor = Color.white;
    private Vector3 _originLocalPosition;
    private bool _originCached;
    private ColorChanger _colorChanger;
    private MeshRenderer _meshRenderer;

    private void Awake()
    {
        _colorChanger = GetComponent<ColorChanger>();
        _meshRenderer = GetComponent<MeshRenderer>();
        _originLocalPosition = transform.localPosition;
        _originCached = true;
        EnsureCollider();
    }

    public void Toggle()
    {
        SetSelected(!_isPressed);
    }

    public void SetSelected(bool isSelected)
    {
        if (!_idleCached)
        {
            CacheIdleColor();
        }

        // A node on an inactive object has not woken yet, so its origin is read here instead.
        if (!_originCached)
        {
            _originLocalPosition = transform.localPosition;
            _originCached = true;
        }

        _isPressed = isSelected;

        ApplyColor(_isPressed ? _pressedColor : _idleColor);

        // The offset is added to the cached origin, not to the current position, so repeated
        // toggles never drift. Example: origin z 1.00 goes to 1.04 when pressed and back to 1.00
        // when released.
        transform.localPosition = _originLocalPosition + (_isPressed ? _pressOffset : Vector3.zero);
    }

    private void EnsureCollider()
    {
        if (GetComponent<Collider>() != null)
        {
            return;
        }

        // Without a usable mesh, the box is left as added.
        BoxCollider collider = gameObject.AddComponent<BoxCollider>();
        MeshFilter meshFilter = GetComponent<MeshFilter>();
        if (meshFilter == null || meshFilter.sharedMesh == null)
        {
            return;
        }

        collider.center = meshFilter.sharedMesh.bounds.center;
        collider.size = meshFilter.sharedMesh.bounds.size;
    }

    private void CacheIdleColor()
    {
        // The flag is set first, so a node without a renderer or material still counts as cached
        // and keeps white as its idle color.
        _idleCached = true;

        if (_meshRenderer == null)
        {
            _meshRenderer = GetComponent<MeshRenderer>();
        }

        if (_meshRenderer == null)
        {
            return;
        }

        // In play mode .material is used, matching ApplyColor; outside play mode sharedMaterial
        // avoids creating an instance.
        Material material = Application.isPlaying ? _meshRenderer.material : _meshRenderer.sharedMaterial;
        if (material == null)
        {
            return;
        }

        if (material.HasProperty("_BaseColor"))
        {
            _idleColor = material.GetColor("_BaseColor");
            return;
        }

        if (material.HasProperty("_Color"))
        {
            _idleColor = material.GetColor("_Color");
            return;
        }

        _idleColor = material.color;
    }

    private void ApplyColor(Color color)
    {
        // A ColorChanger takes over coloring; the material is only written when there is none.
        if (_colorChanger != null)
        {
            _colorChanger.SetColor(color);
            return;
        }

        if (_meshRenderer == null)
        {
            return;
        }

        Material material = _meshRenderer.material;
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }
    }
}
