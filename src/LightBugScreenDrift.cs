/*
 * Drifts a sprite sideways across the camera's view at a fixed viewport speed, keeping its depth
 * and vertical screen position. Once the sprite is fully off one edge, it wraps to just beyond the
 * other edge. Its half-width in viewport units sets that margin.
 */
using UnityEngine;

public class LightBugScreenDrift : MonoBehaviour
{
    [Header("Движение")]
    [SerializeField] private float _viewportSpeed = 0.12f;
    [SerializeField] private float _direction = 1f;

    [Header("Камера")]
    [SerializeField] private Camera _camera;

    private SpriteRenderer _renderer;

    private void Awake()
    {
        _renderer = GetComponent<SpriteRenderer>();
        // Reduces the direction to +1 or -1, and treats zero as +1.
        if (Mathf.Approximately(_direction, 0f)) _direction = 1f;
        else _direction = Mathf.Sign(_direction);
    }

    private void LateUpdate()
    {
        Camera cam = ResolveCamera();
        if (cam == null) return;

        Vector3 viewport = cam.WorldToViewportPoint(transform.position);
        // Skipped while the sprite is behind the camera or closer than the near plane.
        if (viewport.z <= cam.nearClipPlane) return;

        float halfWidth = HorizontalPadding(cam, viewport.z);
        // Speed is in screen widths per second, so 0.12 crosses the view in about 8.3 seconds.
        viewport.x += _direction * _viewportSpeed * Time.deltaTime;

        // With a half-width of 0.05, the sprite passes 1.05 and reappears at -0.05.
        if (_direction > 0f && viewport.x > 1f + halfWidth)
        {
            viewport.x = -halfWidth;
        }
        else if (_direction < 0f && viewport.x < -halfWidth)
        {
            viewport.x = 1f + halfWidth;
        }

        transform.position = cam.ViewportToWorldPoint(viewport);
    }

    private Camera ResolveCamera()
    {
        if (_camera != null && _camera.isActiveAndEnabled) return _camera;
        return Camera.main;
    }

    private float HorizontalPadding(Camera cam, float depth)
    {
        if (_renderer == null) return 0f;

        Vector3 camRight = cam.transform.right;
        Bounds bounds = _renderer.bounds;
        // Projects the bounds onto the camera's right axis to get the world half-width along the
        // screen.
        float halfExtent = Mathf.Abs(camRight.x) * bounds.extents.x
                         + Mathf.Abs(camRight.y) * bounds.extents.y
                         + Mathf.Abs(camRight.z) * bounds.extents.z;

        Vector3 probe = cam.WorldToViewportPoint(transform.position + camRight * halfExtent);
        // When the probe point falls behind the camera, it uses a rough width-over-depth estimate
        // instead.
        if (probe.z <= 0f) return halfExtent / Mathf.Max(depth, 0.01f);

        Vector3 center = cam.WorldToViewportPoint(transform.position);
        return Mathf.Abs(probe.x - center.x);
    }
}
