/*
 * Wraps a crate for a carry-and-stack mechanic. Awake caches its collider, renderer and rigidbody,
 * plus the shared mesh from its MeshFilter, and Interact hands the crate to the first CrateCarrier
 * found in the scene. SetCarried shows or hides the crate and its collider, SetSettled freezes the
 * rigidbody as kinematic, and EnablePhysics turns gravity and dynamics back on.
 * ReleaseStackedAbove probes a box above the crate's bounds and calls EnablePhysics on every other
 * crate it touches.
 */
using UnityEngine;

public class MovableCrate : MonoBehaviour, Iinteractable
{
    private Collider _collider;
    private Renderer _renderer;
    private Rigidbody _body;

    /// <summary>
    /// These expose the components cached in Awake, and they stay null on an object that lacks
    /// them.
    /// </summary>
    public Collider CrateCollider => _collider;
    public Renderer CrateRenderer => _renderer;
    /// <summary>
    /// This is set only when a MeshFilter is present; otherwise it stays null.
    /// </summary>
    public Mesh SharedMesh { get; private set; }

    public Transform GetTransform() => transform;

    private void Awake()
    {
        _collider = GetComponent<Collider>();
        _renderer = GetComponent<Renderer>();
        _body = GetComponent<Rigidbody>();

        // Запоминаем общий меш
        var filter = GetComponent<MeshFilter>();
        if (filter != null)
            SharedMesh = filter.sharedMesh;
    }

    public void Interact()
    {
        // FindObjectOfType returns the first active CrateCarrier; with none in the scene the call
        // does nothing.
        var carrier = FindObjectOfType<CrateCarrier>();
        if (carrier != null)
            carrier.Pickup(this);
    }

    public float GetWorldHeight()
    {
        // Without a collider a fixed 2 is returned; otherwise it is the world-space bounds height,
        // which already includes scale and rotation.
        if (_collider == null)
            return 2f;
        return _collider.bounds.size.y;
    }

    // Расстояние от центра ящика до низа.
    public float GetOriginToBottom()
    {
        if (_collider == null)
            return 0f;
        // This uses world bounds: with position y 0.5 and bounds spanning y 0 to 1, the result is
        // 0.5.
        return transform.position.y - _collider.bounds.min.y;
    }

    public void SetCarried(bool carried)
    {
        // The cached references are fetched again in case they are still null when this is called.
        if (_collider == null)
            _collider = GetComponent<Collider>();
        if (_renderer == null)
            _renderer = GetComponent<Renderer>();
        if (_body == null)
            _body = GetComponent<Rigidbody>();

        if (_collider != null)
            _collider.enabled = !carried;
        if (_renderer != null)
            _renderer.enabled = !carried;

        // The body is stopped and left kinematic whether carried is true or false; only
        // EnablePhysics makes it dynamic again.
        if (_body != null)
        {
            _body.velocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
            _body.isKinematic = true;
        }
    }

    // Гасит скорость ящика и фиксирует его на месте.
    public void SetSettled()
    {
        if (_body == null)
            _body = GetComponent<Rigidbody>();
        if (_body == null)
            return;

        _body.velocity = Vector3.zero;
        _body.angularVelocity = Vector3.zero;
        _body.isKinematic = true;
    }

    // Включает физику ящика.
    public void EnablePhysics()
    {
        // A Rigidbody is added when the crate has none, so _body is never null after these lines.
        if (_body == null)
            _body = GetComponent<Rigidbody>();
        if (_body == null)
            _body = gameObject.AddComponent<Rigidbody>();

        _body.useGravity = true;
        _body.isKinematic = false;
        // WakeUp makes a sleeping body respond to gravity at once instead of waiting for a
        // contact.
        _body.WakeUp();
    }

    // Будит ящики, которые лежат прямо над этим.
    public void ReleaseStackedAbove()
    {
        if (_collider == null)
            _collider = GetComponent<Collider>();
        if (_collider == null)
            return;

        var b = _collider.bounds;
        // The probe is 3.5 crate heights tall but at least 6 units: a 1-unit crate gives max(3.5,
        // 6) = 6, and a 2-unit crate gives 7.
        float height = Mathf.Max(b.size.y * 3.5f, 6f);
        // The box starts at the crate's top face and extends up by height; it is 5% wider than the
        // crate in x and z, so colliders just past its edges are included.
        var center = new Vector3(b.center.x, b.max.y + height * 0.5f, b.center.z);
        var halfExtents = new Vector3(b.extents.x * 1.05f, height * 0.5f, b.extents.z * 1.05f);
        // All layers are queried and triggers are skipped; the box is axis-aligned and ignores the
        // crate's rotation.
        foreach (var hit in Physics.OverlapBox(center, halfExtents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit == null || hit == _collider)
                continue;

            // GetComponentInParent resolves a child collider to its crate; the crate itself is
            // skipped both by collider and by component.
            var other = hit.GetComponentInParent<MovableCrate>();
            if (other != null && other != this)
                other.EnablePhysics();
        }
    }
}
