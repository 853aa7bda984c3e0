/*
 * Lets the player hold one MovableCrate at a time and set it down where the main camera looks,
 * showing a see-through copy of the crate's mesh at the proposed pose. Pickup caches the crate's
 * mesh, scale, box collider and tilt, remembers where the crate stood, and marks it carried. Each
 * Update while carrying then reads the scroll wheel for yaw, raycasts from the camera to find a
 * pose, tests that pose for overlaps, and moves and tints the preview. TryPlace commits the pose
 * from the latest Update; the cancel key, or disabling the component, puts the crate back where it
 * was picked up.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class CrateCarrier : MonoBehaviour
{
    [Header("Перенос")]
    [SerializeField] private float _placeDistance = 7f;
    [SerializeField] private float _ghostAlpha = 0.35f;
    [SerializeField] private Color _validColor = new Color(1f, 1f, 1f, 0.35f);
    [SerializeField] private Color _blockedColor = new Color(1f, 0.35f, 0.35f, 0.4f);
    [SerializeField] private LayerMask _placeMask = ~0;
    [SerializeField] private KeyCode _cancelPlaceKey = KeyCode.Q;

    /// <summary>
    /// Reused raycast buffer, so at most 16 hits per ray are considered; RaycastNonAlloc returns
    /// them in no set order, which is why TryGetPlacementHit searches for the nearest.
    /// </summary>
    private readonly RaycastHit[] _rayHits = new RaycastHit[16];

    private MovableCrate _carried;
    private Vector3 _pickupPosition;
    private Quaternion _pickupRotation;
    private GameObject _ghost;
    private MeshRenderer _ghostRenderer;
    private Material _ghostMaterial;
    /// <summary>
    /// Yaw in degrees; it starts at the crate's own yaw on pickup and is changed only by the scroll
    /// wheel.
    /// </summary>
    private float _placeYaw;
    /// <summary>
    /// True only when a pose was found this frame and nothing overlaps it.
    /// </summary>
    private bool _canPlace;
    /// <summary>
    /// True whenever the ray hit a surface, even if blocked, so the preview can still show in the
    /// blocked colour.
    /// </summary>
    private bool _hasPlacement;
    private Vector3 _placePosition;
    private Quaternion _placeRotation;
    private Collider _supportCollider;
    private Mesh _crateMesh;
    private Material _sourceMaterial;
    /// <summary>
    /// Local box centre and size of the crate's BoxCollider; if a crate has no BoxCollider these
    /// keep the values from the previous crate (zero centre at first).
    /// </summary>
    private Vector3 _boxCenter = Vector3.zero;
    private Vector3 _boxSize;
    private Vector3 _crateScale = Vector3.one;
    /// <summary>
    /// Distance from the crate's pivot down to its underside, used only when stacking on another
    /// crate.
    /// </summary>
    private float _originToBottom;
    /// <summary>
    /// Pitch and roll captured at pickup and kept on placement; only yaw can be changed while
    /// carrying.
    /// </summary>
    private float _baseEulerX;
    private float _baseEulerZ;

    public bool IsCarrying => _carried != null;

    public void Pickup(MovableCrate crate)
    {
        // A second pickup while already carrying is ignored, so the first crate is never left in
        // the carried state.
        if (crate == null || _carried != null) return;

        // Shape and tilt are read while the crate still sits at rest, and the pickup pose is
        // stored so CancelPlacement can restore it.
        CacheFromCrate(crate);
        crate.ReleaseStackedAbove();
        _pickupPosition = crate.transform.position;
        _pickupRotation = crate.transform.rotation;
        crate.SetCarried(true);
        _carried = crate;
        EnsureGhost();
        HudStatusEvents.SetHeldItem(true);
    }

    public bool TryPlace()
    {
        // Returns false and keeps the crate held when the last Update found no free pose.
        if (_carried == null || !_canPlace) return false;

        _carried.transform.SetPositionAndRotation(_placePosition, _placeRotation);
        _carried.SetCarried(false);
        _carried.SetSettled();
        _carried = null;
        _hasPlacement = false;
        SetGhostVisible(false);
        HudStatusEvents.SetHeldItem(false);
        return true;
    }

    void Update()
    {
        if (_carried == null) return;

        // Cancelling returns before the placement update, so the crate goes straight back to its
        // pickup pose.
        if (Input.GetKeyDown(_cancelPlaceKey))
        {
            CancelPlacement();
            return;
        }

        // Each scroll notch turns the crate 15 degrees, e.g. a delta of 2 adds 30; the angle is
        // never wrapped, which Quaternion.Euler accepts.
        _placeYaw += Input.mouseScrollDelta.y * 15f;
        UpdatePlacement();
        UpdateGhost();
    }

    private void CancelPlacement()
    {
        if (_carried != null)
        {
            _carried.transform.SetPositionAndRotation(_pickupPosition, _pickupRotation);
            _carried.SetCarried(false);
            _carried.SetSettled();
            _carried = null;
        }

        // Runs even when nothing is carried, since OnDisable calls this method unconditionally.
        _hasPlacement = false;
        SetGhostVisible(false);
        HudStatusEvents.SetHeldItem(false);
    }

    private void UpdatePlacement()
    {
        // All placement state is cleared first so every early return below leaves no pose and a
        // hidden preview.
        _canPlace = false;
        _hasPlacement = false;
        _supportCollider = null;

        Camera camera = Camera.main;
        if (camera == null) return;

        Ray ray = new Ray(camera.transform.position, camera.transform.forward);
        RaycastHit hit;
        if (!TryGetPlacementHit(ray, out hit)) return;

        // Keeps the pickup pitch and roll and applies only the scrolled yaw.
        _placeRotation = Quaternion.Euler(_baseEulerX, _placeYaw, _baseEulerZ);
        _supportCollider = hit.collider;
        _hasPlacement = true;

        // When the ray hits another crate, the carried one is centred on it horizontally and set
        // on its collider top: a support top at y 2 with an origin-to-bottom of 0.5 gives y 2.5.
        // Without a collider the support's pivot stands in for both centre and top.
        MovableCrate other = hit.collider.GetComponentInParent<MovableCrate>();
        if (other != null && other != _carried)
        {
            Vector3 supportCenter = other.CrateCollider != null
                ? other.CrateCollider.bounds.center
                : other.transform.position;
            float supportTop = other.CrateCollider != null
                ? other.CrateCollider.bounds.max.y
                : other.transform.position.y;

            _placePosition = new Vector3(
                supportCenter.x,
                supportTop + _originToBottom,
                supportCenter.z);
        }
        else
        {
            // Any other surface: the crate is pushed out along the hit normal until its box
            // touches the hit point.
            _placePosition = GetSurfacePosition(hit, _placeRotation);
        }

        _canPlace = !IsBlocked(_placePosition, _placeRotation);
    }

    /// <summary>
    /// Picks the nearest hit within _placeDistance on _placeMask, ignoring triggers, the player's
    /// own colliders and the carried crate, so the ray passes through the player and the crate in
    /// hand.
    /// </summary>
    private bool TryGetPlacementHit(Ray ray, out RaycastHit hit)
    {
        hit = default;
        int hitCount = Physics.RaycastNonAlloc(
            ray, _rayHits, _placeDistance, _placeMask, QueryTriggerInteraction.Ignore);

        float bestDistance = float.MaxValue;
        bool found = false;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit candidate = _rayHits[i];
            if (candidate.collider == null || IsIgnoredCollider(candidate.collider)) continue;
            if (candidate.distance >= bestDistance) continue;

            bestDistance = candidate.distance;
            hit = candidate;
            found = true;
        }

        return found;
    }

    private bool IsIgnoredCollider(Collider collider)
    {
        if (IsPlayerCollider(collider)) return true;
        return _carried != null && collider.transform.IsChildOf(_carried.transform);
    }

    /// <summary>
    /// Treats as the player any collider on or under this object or its root, tagged "Player", or
    /// attached to a rigidbody that is this object or sits under its root; IsChildOf also returns
    /// true for the transform itself.
    /// </summary>
    private bool IsPlayerCollider(Collider collider)
    {
        Transform t = collider.transform;
        if (t.IsChildOf(transform) || t.IsChildOf(transform.root)) return true;
        if (collider.CompareTag("Player")) return true;

        Rigidbody body = collider.attachedRigidbody;
        return body != null && (body.transform == transform || body.transform.IsChildOf(transform.root));
    }

    /// <summary>
    /// The box's half-extent along the normal is the sum of each rotated axis's alignment with the
    /// normal times its half-size. Unrotated 1x1x1 box on a floor with an upward normal: extY is
    /// 0.5 and the others 0, so the box centre sits 0.5 above the hit point; subtracting the
    /// rotated collider centre offset then gives the pivot, e.g. a centre of (0, 0.5, 0) puts the
    /// pivot on the hit point.
    /// </summary>
    private Vector3 GetSurfacePosition(RaycastHit hit, Quaternion rotation)
    {
        Vector3 size = Vector3.Scale(_boxSize * 0.5f, _crateScale);
        Vector3 normal = hit.normal;

        float extX = Mathf.Abs(Vector3.Dot(rotation * Vector3.right, normal)) * size.x;
        float extY = Mathf.Abs(Vector3.Dot(rotation * Vector3.up, normal)) * size.y;
        float extZ = Mathf.Abs(Vector3.Dot(rotation * Vector3.forward, normal)) * size.z;

        Vector3 boxFaceCenter = hit.point + normal * (extX + extY + extZ);
        Vector3 pivotToBoxCenter = rotation * Vector3.Scale(_boxCenter, _crateScale);
        return boxFaceCenter - pivotToBoxCenter;
    }

    private bool IsBlocked(Vector3 position, Quaternion rotation)
    {
        Vector3 boxWorldCenter = position + rotation * Vector3.Scale(_boxCenter, _crateScale);
        // Box shrunk to 92% so faces merely touching a neighbour do not block: a half-extent of
        // 0.5 tests as 0.46.
        Vector3 halfExtents = Vector3.Scale(_boxSize * 0.5f, _crateScale) * 0.92f;

        Collider[] overlaps = Physics.OverlapBox(
            boxWorldCenter, halfExtents, rotation, _placeMask, QueryTriggerInteraction.Ignore);

        foreach (Collider overlap in overlaps)
        {
            if (overlap == null) continue;
            // The surface being placed on, and anything under its transform, never blocks; any
            // other overlapping collider not ignored does.
            if (overlap == _supportCollider) continue;
            if (IsIgnoredCollider(overlap)) continue;

            if (_supportCollider != null && overlap.transform.IsChildOf(_supportCollider.transform))
                continue;

            return true;
        }

        return false;
    }

    private void CacheFromCrate(MovableCrate crate)
    {
        _crateMesh = crate.SharedMesh;
        _sourceMaterial = crate.CrateRenderer != null ? crate.CrateRenderer.sharedMaterial : null;
        _crateScale = crate.transform.lossyScale;
        _originToBottom = crate.GetOriginToBottom();
        _baseEulerX = crate.transform.eulerAngles.x;
        _baseEulerZ = crate.transform.eulerAngles.z;
        _placeYaw = crate.transform.eulerAngles.y;

        // Only a BoxCollider supplies box data; other collider types leave the earlier values in
        // place.
        BoxCollider box = crate.CrateCollider as BoxCollider;
        if (box != null)
        {
            _boxCenter = box.center;
            _boxSize = box.size;
        }

        // An existing preview is switched to the new crate's mesh.
        if (_ghost != null)
            RefreshGhostMesh();
    }

    /// <summary>
    /// Builds the preview once and reuses it for later pickups, which only swap the mesh and show
    /// it again. It uses URP Unlit, or URP Lit if Unlit is not found, copies just the source base
    /// texture, and turns off shadows.
    /// </summary>
    private void EnsureGhost()
    {
        if (_ghost != null)
        {
            RefreshGhostMesh();
            SetGhostVisible(true);
            return;
        }

        // Created with no parent, so its local scale equals the world scale set in UpdateGhost.
        _ghost = new GameObject("CrateGhost");
        MeshFilter meshFilter = _ghost.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = _crateMesh;
        _ghostRenderer = _ghost.AddComponent<MeshRenderer>();

        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        _ghostMaterial = shader != null
            ? new Material(shader)
            : new Material(Shader.Find("Universal Render Pipeline/Lit"));

        if (_sourceMaterial != null)
        {
            Texture texture = _sourceMaterial.HasProperty("_BaseMap")
                ? _sourceMaterial.GetTexture("_BaseMap")
                : _sourceMaterial.mainTexture;
            if (texture != null && _ghostMaterial.HasProperty("_BaseMap"))
                _ghostMaterial.SetTexture("_BaseMap", texture);
        }

        MakeTransparent(_ghostMaterial, _ghostAlpha);
        _ghostRenderer.material = _ghostMaterial;
        _ghostRenderer.shadowCastingMode = ShadowCastingMode.Off;
        _ghostRenderer.receiveShadows = false;
    }

    private void RefreshGhostMesh()
    {
        if (_ghost == null) return;

        MeshFilter meshFilter = _ghost.GetComponent<MeshFilter>();
        if (meshFilter != null)
            meshFilter.sharedMesh = _crateMesh;
    }

    /// <summary>
    /// Hidden when the ray hit nothing; otherwise moved to the pose, scaled to the crate's world
    /// scale and tinted. The alpha of the valid or blocked colour replaces the alpha set at
    /// creation.
    /// </summary>
    private void UpdateGhost()
    {
        if (_ghost == null) return;

        if (!_hasPlacement)
        {
            _ghost.SetActive(false);
            return;
        }

        _ghost.SetActive(true);
        _ghost.transform.SetPositionAndRotation(_placePosition, _placeRotation);
        _ghost.transform.localScale = _crateScale;

        Color color = _canPlace ? _validColor : _blockedColor;
        ApplyGhostColor(color);
    }

    private void SetGhostVisible(bool visible)
    {
        if (_ghost != null)
            _ghost.SetActive(visible);
    }

    /// <summary>
    /// Switches a URP material to alpha-blended transparency through its surface properties,
    /// keywords and render queue, with the shadow pass off, then sets the given alpha on its base
    /// colour. Properties the shader lacks are skipped.
    /// </summary>
    private static void MakeTransparent(Material material, float alpha)
    {
        if (material.HasProperty("_Surface"))
            material.SetFloat("_Surface", 1f);

        if (material.HasProperty("_Blend"))
            material.SetFloat("_Blend", 0f);

        if (material.HasProperty("_ZWrite"))
            material.SetFloat("_ZWrite", 0f);

        if (material.HasProperty("_SrcBlend"))
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);

        if (material.HasProperty("_DstBlend"))
            material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);

        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");
        material.SetShaderPassEnabled("ShadowCaster", false);
        material.renderQueue = (int)RenderQueue.Transparent;

        Color color = Color.white;
        if (material.HasProperty("_BaseColor"))
            color = material.GetColor("_BaseColor");
        else if (material.HasProperty("_Color"))
            color = material.GetColor("_Color");

        color.a = alpha;

        if (material.HasProperty("_BaseColor"))
            material.SetColor("_BaseColor", color);

        if (material.HasProperty("_Color"))
            material.SetColor("_Color", color);
    }

    private void ApplyGhostColor(Color color)
    {
        if (_ghostMaterial == null) return;

        if (_ghostMaterial.HasProperty("_BaseColor"))
            _ghostMaterial.SetColor("_BaseColor", color);

        if (_ghostMaterial.HasProperty("_Color"))
            _ghostMaterial.SetColor("_Color", color);
    }

    /// <summary>
    /// A crate held when the component turns off is put back at its pickup pose rather than left
    /// carried.
    /// </summary>
    private void OnDisable()
    {
        CancelPlacement();
    }

    private void OnDestroy()
    {
        // The preview has no parent, so it and its material go with the carrier.
        if (_ghost != null) Destroy(_ghost);
        if (_ghostMaterial != null) Destroy(_ghostMaterial);
    }
}
