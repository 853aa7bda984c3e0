/*
 * Moves the weapon's local transform each frame. Raw mouse movement tilts it toward a target
 * rotation, and a vertical sine bob blends between an idle rhythm and a walking rhythm.
 */
using UnityEngine;

public class WeaponSway : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private float smooth = 8f;
    [SerializeField] private float multiplier = 2f;

    [Header("Bobbing")]
    public float bobSpeed = 10f;
    public float bobAmount = 0.05f;

    [Header("Idle")]
    public float idleBobSpeed = 1.5f;
    public float idleBobAmount = 0.012f;

    private float _timer;
    private float _idleTimer;
    private float _bobBlend; // 0 = idle, 1 = movement

    private Vector3 _initialPos;

    void Start()
    {
        _initialPos = transform.localPosition;
    }

    void Update()
    {
        // === SWAY ===
        float mouseX = Input.GetAxisRaw("Mouse X") * multiplier;
        float mouseY = Input.GetAxisRaw("Mouse Y") * multiplier;

        Quaternion pitch = Quaternion.AngleAxis(-mouseY, Vector3.right);
        Quaternion yaw = Quaternion.AngleAxis(mouseX, Vector3.up);

        // When the mouse is still the target rotation is identity, so the weapon eases back to its
        // rest rotation.
        Quaternion targetRotation = pitch * yaw;

        // Slerp by deltaTime times smooth is a per-frame ease: at 60 fps with smooth 8, each frame
        // covers about 13% of the remaining gap.
        transform.localRotation = Quaternion.Slerp(
            transform.localRotation,
            targetRotation,
            Time.deltaTime * smooth
        );

        // === BOBBING ===
        HandleBobbing();
    }

    void HandleBobbing()
    {
        // The blend moves by smooth units per second, so a full switch between idle and walking
        // takes 1/8 second by default.
        bool isMoving =
            Mathf.Abs(Input.GetAxis("Horizontal")) > 0.1f ||
            Mathf.Abs(Input.GetAxis("Vertical")) > 0.1f;

        // Плавный переход между idle и движением
        _bobBlend = Mathf.MoveTowards(
            _bobBlend,
            isMoving ? 1f : 0f,
            Time.deltaTime * smooth
        );

        _timer += Time.deltaTime * bobSpeed;
        _idleTimer += Time.deltaTime * idleBobSpeed;

        // Движение
        float moveBob = Mathf.Sin(_timer) * bobAmount;

        // Idle
        float idleBobValue = Mathf.Sin(_idleTimer) * idleBobAmount;

        // Смешивание
        float finalBob = Mathf.Lerp(idleBobValue, moveBob, _bobBlend);

        // The position is rebuilt from the one captured in Start, so the bob never drifts. The
        // default walking bob has amplitude 0.05 and a period of about 0.63 seconds.
        transform.localPosition = _initialPos + new Vector3(0f, finalBob, 0f);
    }
}
