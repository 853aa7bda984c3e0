using UnityEngine;

/// <summary>
/// First-person mouse look: yaw turns the orientation and the player, pitch tilts the camera.
/// Look stops while FPSInputs has it locked. Shakes offset the camera's local position.
/// </summary>
public class PlayerCamera : MonoBehaviour
{
    [Header("Look")]
    [SerializeField] private float _sensitivityX = 400f;
    [SerializeField] private float _sensitivityY = 400f;
    [SerializeField] private float _maxPitch = 89f;
    public Transform orientation;

    [Header("Shake")]
    [SerializeField] private float _shakeDuration = 0.15f;
    [SerializeField] private float _shakeMagnitude = 0.1f;

    private FPSInputs _player;
    private float _pitch;
    private float _yaw;
    private float _shakeTimeLeft;
    private float _shakeStrength;
    private Vector3 _restLocalPosition;

    private void Start()
    {
        _player = FindObjectOfType<FPSInputs>(true);
        Vector3 angles = transform.eulerAngles;
        _yaw = angles.y;
        _pitch = Mathf.DeltaAngle(0f, angles.x);
        _restLocalPosition = transform.localPosition;
    }

    private void Update()
    {
        if (_player == null || !_player.IsLookLocked)
        {
            _yaw += Input.GetAxisRaw("Mouse X") * _sensitivityX * Time.deltaTime;
            _pitch = Mathf.Clamp(_pitch - Input.GetAxisRaw("Mouse Y") * _sensitivityY * Time.deltaTime, -_maxPitch, _maxPitch);
        }

        ApplyRotation();
        UpdateShake();
    }

    private void ApplyRotation()
    {
        transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);

        if (orientation != null)
        {
            orientation.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        // The player's own yaw is set only when the camera is not its child, or the camera would
        // turn twice.
        if (_player != null && !transform.IsChildOf(_player.transform))
        {
            _player.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }
    }

    private void UpdateShake()
    {
        if (_shakeTimeLeft <= 0f)
        {
            return;
        }

        _shakeTimeLeft -= Time.deltaTime;
        transform.localPosition = _shakeTimeLeft > 0f
            ? _restLocalPosition + Random.insideUnitSphere * _shakeStrength
            : _restLocalPosition;
    }

    public void StartShake()
    {
        StartShake(_shakeDuration, _shakeMagnitude);
    }

    public void StartShake(float duration, float magnitude)
    {
        // A new shake does not cut a stronger one short.
        if (_shakeTimeLeft <= 0f)
        {
            _restLocalPosition = transform.localPosition;
        }

        _shakeTimeLeft = Mathf.Max(_shakeTimeLeft, duration);
        _shakeStrength = _shakeTimeLeft > duration ? Mathf.Max(_shakeStrength, magnitude) : magnitude;
    }

    /// <summary>Turns the view to face a world point.</summary>
    public void LookAt(Vector3 worldPoint)
    {
        Vector3 dir = worldPoint - transform.position;

        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }

        _yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        _pitch = Mathf.Clamp(-Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg, -_maxPitch, _maxPitch);
        ApplyRotation();
    }

    public void SetYaw(float degrees)
    {
        _yaw = degrees;
        ApplyRotation();
    }
}
