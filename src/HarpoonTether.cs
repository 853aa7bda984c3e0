/*
 * Draws a sagging rope with a LineRenderer from an anchor to a fish end, and sizes a trigger
 * sphere for interaction. While attached, the rope is rebuilt every LateUpdate. Interact or
 * Release detaches it once: the line is hidden, a collider on the object is disabled and Released
 * is raised with this instance. When no material is assigned, a copy of a shared material is
 * created and tinted.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class HarpoonTether : MonoBehaviour, Iinteractable
{
    [Header("Точки")]
    [SerializeField] private Transform fishEnd;
    [SerializeField] private Transform anchor;

    [Header("Линия")]
    [SerializeField] private LineRenderer line;
    [SerializeField] private int pointCount = 16;
    [SerializeField] private float sag = 0.08f;
    [SerializeField] private float width = 1.2f;
    /// <summary>
    /// Shared base material built once for all tethers; each tether gets its own copy of it.
    /// </summary>
    private static Material _vertexColorLineMat;

    [Header("Взаимодействие")]
    [SerializeField] private float interactRadius = 3f;

    public bool IsAttached { get; private set; } = true;

    public event Action<HarpoonTether> Released;

    public Transform GetTransform() { return transform; }

    public void SetFishEnd(Transform end)
    {
        fishEnd = end;
    }

    private void Awake()
    {
        // Without an anchor, the rope starts at this object. pointCount is raised to at least 2 so
        // the interpolation has two ends.
        if (anchor == null) anchor = transform;
        if (line == null) line = GetComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.widthMultiplier = width;
        pointCount = Mathf.Max(2, pointCount);
        line.positionCount = pointCount;
        EnsureLineColor();

        SphereCollider trigger = GetComponent<SphereCollider>();
        if (trigger == null) trigger = gameObject.AddComponent<SphereCollider>();
        trigger.radius = interactRadius;
        trigger.isTrigger = true;
        trigger.center = Vector3.zero;
    }

    private void LateUpdate()
    {
        if (!IsAttached) return;
        UpdateLine();
    }

    public void Interact()
    {
        Release();
    }

    public void Release()
    {
        if (!IsAttached) return;
        IsAttached = false;
        if (line != null) line.enabled = false;
        Collider col = GetComponent<Collider>();
        if (col != null) col.enabled = false;
        Released?.Invoke(this);
    }

    private void EnsureLineColor()
    {
        if (line.sharedMaterial != null) return;

        Material baseMat = GetVertexColorLineMaterial();
        if (baseMat == null) return;

        // The tint is the gradient's colour at its start when keys exist, otherwise the start
        // colour.
        Color c = line.startColor;
        Gradient g = line.colorGradient;
        if (g != null && g.colorKeys != null && g.colorKeys.Length > 0)
            c = g.Evaluate(0f);

        Material mat = new Material(baseMat);
        string shaderName = mat.shader != null ? mat.shader.name : string.Empty;
        // Sprites and particle shaders take colour from the line's vertex colours, so only other
        // shaders get the tint through _BaseColor or _Color.
        bool vertexColorShader = shaderName.IndexOf("Sprites", StringComparison.OrdinalIgnoreCase) >= 0
                                 || shaderName.IndexOf("Particles", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!vertexColorShader)
        {
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
        }

        line.sharedMaterial = mat;
    }

    private static Material GetVertexColorLineMaterial()
    {
        if (_vertexColorLineMat != null) return _vertexColorLineMat;

        // Tries the shaders in order and returns null when none is found, which leaves the line
        // without a generated material.
        Shader sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (sh == null) sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) return null;

        _vertexColorLineMat = new Material(sh) { name = "HarpoonTetherLine" };
        return _vertexColorLineMat;
    }

    private void UpdateLine()
    {
        if (line == null || fishEnd == null || anchor == null) return;

        Vector3 a = anchor.position;
        Vector3 b = fishEnd.position;
        float distance = Vector3.Distance(a, b);
        // Sag scales with the span: sag 0.08 over 10 units gives 0.8.
        float sagAmount = sag * distance;

        int count = line.positionCount;
        for (int i = 0; i < count; i++)
        {
            float t = count == 1 ? 0f : (float)i / (count - 1);
            Vector3 point = Vector3.Lerp(a, b, t);
            // 4t(1-t) is 0 at both ends and 1 at t = 0.5. The middle point therefore drops the
            // full sagAmount (0.8 in the example above) while the ends stay pinned.
            float arc = 4f * t * (1f - t) * sagAmount;
            point += Vector3.down * arc;
            line.SetPosition(i, point);
        }
    }
}
