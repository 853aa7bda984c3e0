/*
 * Aims one bone at a target in LateUpdate, after the Animator has posed it, easing on from last
 * frame's aim and keeping the turn within maxAngle of the animated pose. FollowTarget and
 * ReturnToRest only flip a flag that LateUpdate reads. The rest pose is the bone's local rotation
 * at Awake.
 */
using UnityEngine;

/// <summary>
/// Поворачивает кость скелета на цель (игрока), LateUpdate после Animator.
/// Компонент ставить на ребёнка рига (не на кость!) с полем bone = эта кость.
/// Ось «взгляда» кости зависит от направления оси в Mesh-инспекторе (часто +Y).
/// </summary>
public class LookAtPlayerBone : MonoBehaviour
{
    public enum AimAxis
    {
        PlusZ,
        MinusZ,
        PlusY,
        MinusY,
        PlusX,
        MinusX
    }

    [Header("Кость")]
    [SerializeField] private Transform bone;
    [SerializeField] private AimAxis aimAxis = AimAxis.PlusY;
    [SerializeField] private Vector3 extraEulerOffset;

    [Header("Цель")]
    [SerializeField] private Transform target;
    [SerializeField] private Vector3 targetOffset = new Vector3(0f, 1.4f, 0f);
    [SerializeField] private float maxDistance = 12f;

    [Header("Поворот")]
    [SerializeField] private bool yawOnly = true;
    [SerializeField] private float turnSpeed = 8f;
    [SerializeField, Range(0f, 180f)] private float maxAngle = 70f;
    [SerializeField, Range(0f, 1f)] private float weight = 1f;

    private Transform _bone;
    private Quaternion _restLocalRotation;
    private bool _returnToRest;
    private Quaternion _aimLocalRotation;
    /// <summary>
    /// -1 means nothing has been aimed yet; otherwise it is the frame of the last aimed write,
    /// which tells LateUpdate whether easing may resume from _aimLocalRotation.
    /// </summary>
    private int _aimFrame = -1;

    private void Awake()
    {
        _bone = bone != null ? bone : transform;
        _restLocalRotation = _bone.localRotation;
    }

    public void FollowTarget()
    {
        _returnToRest = false;
    }

    public void ReturnToRest()
    {
        _returnToRest = true;
    }

    public void SnapToRest()
    {
        _returnToRest = true;
        if (_bone != null)
            _bone.localRotation = _restLocalRotation;
    }

    private void LateUpdate()
    {
        if (_bone == null || weight <= 0f)
            return;

        if (_returnToRest)
        {
            // 1 - exp(-turnSpeed·dt) keeps the ease frame-rate independent; turnSpeed 8 at dt
            // 0.016 covers about 0.12 of the remaining turn per frame.
            _bone.localRotation = Quaternion.Slerp(
                _bone.localRotation,
                _restLocalRotation,
                1f - Mathf.Exp(-turnSpeed * Time.deltaTime));

            // The exponential ease never quite arrives, so within a quarter degree it snaps to
            // rest.
            if (Quaternion.Angle(_bone.localRotation, _restLocalRotation) < 0.25f)
                _bone.localRotation = _restLocalRotation;
            return;
        }

        Transform t = ResolveTarget();
        if (t == null)
            return;

        Vector3 toTarget = t.position + targetOffset - _bone.position;
        if (yawOnly)
            toTarget.y = 0f;

        // Skips a near-zero direction, as when yawOnly flattens a target straight above or below
        // the bone.
        if (toTarget.sqrMagnitude < 0.0001f)
            return;

        // Squared lengths are compared, so maxDistance 12 means 144, and zero or less disables the
        // limit. Out of range, the animated pose is left as it is.
        if (maxDistance > 0f && toTarget.sqrMagnitude > maxDistance * maxDistance)
            return;

        Quaternion rotBefore = _bone.rotation;
        // An Animator writes the pose anew before each LateUpdate, so the smoothing goes on from
        // the rotation set here last frame, not from the animated pose.
        Quaternion rotFrom = _aimFrame == Time.frameCount - 1
            ? (_bone.parent != null ? _bone.parent.rotation : Quaternion.identity) * _aimLocalRotation
            : rotBefore;
        Vector3 targetDir = toTarget.normalized;
        Vector3 localAim = AxisToLocal(aimAxis);

        // Applies the shortest turn that carries the bone's current world aim axis onto the target
        // direction.
        Quaternion aimRotation = Quaternion.FromToRotation(rotBefore * localAim, targetDir) * rotBefore;
        aimRotation *= Quaternion.Euler(extraEulerOffset);

        // RotateTowards caps the result at maxAngle degrees from the animated pose; at 180 no cap
        // is needed.
        if (maxAngle < 180f)
            aimRotation = Quaternion.RotateTowards(rotBefore, aimRotation, maxAngle);

        Quaternion desired = Quaternion.Slerp(rotBefore, aimRotation, weight);
        _bone.rotation = Quaternion.Slerp(
            rotFrom,
            desired,
            1f - Mathf.Exp(-turnSpeed * Time.deltaTime));
        // Stored as a local rotation so that next frame the parent's rotation at that time is
        // reapplied before easing on.
        _aimLocalRotation = _bone.localRotation;
        _aimFrame = Time.frameCount;
    }

    /// <summary>
    /// Tries the assigned target first, then any FPSInputs object including inactive ones, then the
    /// Player tag. A found transform is cached in target, while a miss means searching again next
    /// frame.
    /// </summary>
    private Transform ResolveTarget()
    {
        if (target != null)
            return target;

        FPSInputs fps = FindObjectOfType<FPSInputs>(true);
        if (fps != null)
        {
            target = fps.transform;
            return target;
        }

        GameObject player = GameObject.FindGameObjectWithTag("Player");
        if (player != null)
            target = player.transform;

        return target;
    }

    private static Vector3 AxisToLocal(AimAxis axis)
    {
        switch (axis)
        {
            case AimAxis.MinusZ: return Vector3.back;
            case AimAxis.PlusY: return Vector3.up;
            case AimAxis.MinusY: return Vector3.down;
            case AimAxis.PlusX: return Vector3.right;
            case AimAxis.MinusX: return Vector3.left;
            default: return Vector3.forward;
        }
    }
}
