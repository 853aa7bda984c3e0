/*
 * Orbits a camera around a target. A right-mouse drag turns yaw and pitch, and the scroll wheel
 * sets the distance. The displayed angles ease toward the requested ones every frame.
 */
using UnityEngine;

public class DialogueOrbitalCamera : MonoBehaviour
{
    [Header("Target")]
    public Transform target;

    [Header("Settings")]
    public float distance = 3f;
    public float minDistance = 1.5f;
    public float maxDistance = 6f;
    public float zoomSpeed = 5f;

    [Header("Rotation")]
    public float xSpeed = 120f;
    public float ySpeed = 120f;
    public float yMinLimit = -20f;
    public float yMaxLimit = 80f;

    public float smoothTime = 0.12f;

    /// <summary>
    /// Requested yaw and pitch in degrees; currentX and currentY trail them through
    /// SmoothDampAngle.
    /// </summary>
    private float x;
    private float y;

    private float currentX;
    private float currentY;
    private float xVelocity;
    private float yVelocity;

    private bool _isDragging = false;

    void Start()
    {
        // Orbit angles start from the camera's current rotation, so the first frame does not jump.
        // The pitch is read from -180 to 180, so a camera tilted up (350) is clamped as -10.
        Vector3 angles = transform.eulerAngles;
        x = angles.y;
        y = angles.x > 180f ? angles.x - 360f : angles.x;

        currentX = x;
        currentY = y;
    }

    /// <summary>
    /// Runs after Update, so the target has already moved this frame.
    /// </summary>
    void LateUpdate()
    {
        if (!target) return;

        HandleInput();

        currentX = Mathf.SmoothDampAngle(currentX, x, ref xVelocity, smoothTime);
        currentY = Mathf.SmoothDampAngle(currentY, y, ref yVelocity, smoothTime);

        Quaternion rotation = Quaternion.Euler(currentY, currentX, 0);
        // Placing the camera at rotation times (0,0,-distance) keeps the target straight ahead.
        // With no rotation, distance 3 and the target at the origin, the camera sits at (0,0,-3)
        // facing +z.
        Vector3 negDistance = new Vector3(0f, 0f, -distance);
        Vector3 position = rotation * negDistance + target.position;

        transform.rotation = rotation;
        transform.position = position;
    }

    void HandleInput()
    {
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (scroll != 0)
        {
            // Example: a scroll of 0.1 with zoomSpeed 5 moves distance 3 to 2.5, clamped between
            // minDistance and maxDistance.
            distance = Mathf.Clamp(distance - scroll * zoomSpeed, minDistance, maxDistance);
        }

        if (Input.GetMouseButton(1)) // Right mouse
        {
            // The lock is requested once per drag. It is released once, on the first frame without
            // the button held.
            if (!_isDragging)
            {
                CursorManager.Instance.RequestLockCursor();
                _isDragging = true;
            }

            x += Input.GetAxis("Mouse X") * xSpeed * 0.02f;
            y -= Input.GetAxis("Mouse Y") * ySpeed * 0.02f;

            y = ClampAngle(y, yMinLimit, yMaxLimit);
        }
        else if (_isDragging)
        {
            CursorManager.Instance.RequestUnlockCursor();
            _isDragging = false;
        }
    }

    /// <summary>
    /// Brings an angle back by one turn when it is past ±360, then clamps it to the pitch limits.
    /// </summary>
    static float ClampAngle(float angle, float min, float max)
    {
        if (angle < -360) angle += 360;
        if (angle > 360) angle -= 360;
        return Mathf.Clamp(angle, min, max);
    }

    // ------------------
    // API
    // ------------------

    public void SetTarget(Transform newTarget)
    {
        target = newTarget;
    }
}
