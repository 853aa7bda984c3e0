/*
 * Moves an object back and forth along one local axis between its starting position and that
 * position plus _offset. Play resets the object to the start and begins the motion, and OnEnable
 * calls Play when _playOnEnable is set.
 */
using UnityEngine;

public class LocationSignMotion : MonoBehaviour
{
    public enum Axis
    {
        X,
        Y,
        Z
    }

    [Header("Движение")]
    [SerializeField] private Axis _axis = Axis.Y;
    [SerializeField] private float _offset;
    [SerializeField] private float _speed = 2f;
    [SerializeField] private bool _playOnEnable = true;

    private Vector3 _origin;
    private Vector3 _end;
    private Vector3 _target;
    private bool _moving;

    private void Awake()
    {
        // Captured once, so every Play restarts from the same base.
        _origin = transform.localPosition;
    }

    private void OnEnable()
    {
        if (_playOnEnable) Play();
    }

    public void Play()
    {
        _end = _origin + AxisVector() * _offset;
        _target = _end;
        transform.localPosition = _origin;
        // No motion when the speed is zero or the offset is about zero. A negative speed moves as
        // its absolute value.
        _moving = Mathf.Abs(_speed) > 0f && !Mathf.Approximately(_offset, 0f);
    }

    private void Update()
    {
        if (!_moving) return;

        transform.localPosition = Vector3.MoveTowards(transform.localPosition, _target, Mathf.Abs(_speed) * Time.deltaTime);
        // MoveTowards lands exactly on the target once within a step, so exact equality is reached
        // before the target flips ends.
        if (transform.localPosition == _target) _target = _target == _end ? _origin : _end;
    }

    private Vector3 AxisVector()
    {
        switch (_axis)
        {
            case Axis.X: return Vector3.right;
            case Axis.Z: return Vector3.forward;
            default: return Vector3.up;
        }
    }
}
