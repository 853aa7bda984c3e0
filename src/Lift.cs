/*
 * Moves a platform between two end points that are captured in Awake. RequestMove picks a
 * destination, and FixedUpdate steps toward it. Each step shifts every registered passenger
 * Rigidbody by the same delta, so riders travel with the platform. At arrival the platform snaps
 * into place and plays a sound. LiftTrigger registers and releases passengers.
 */
using UnityEngine;
using System.Collections.Generic;

public class Lift : MonoBehaviour
{
    [SerializeField] private Transform liftUpperPoint;
    [SerializeField] private Transform liftLowerPoint;
    [SerializeField] private Transform liftPlatform;
    [SerializeField] private AudioSource liftSource;
    [SerializeField] private AudioClip _arrived;

    [SerializeField] private float moveSpeed = 3f;

    /// <summary>
    /// Captured once in Awake, so moving the marker transforms later has no effect.
    /// </summary>
    private Vector3 _upperPosition;
    private Vector3 _lowerPosition;
    private Vector3 _targetPosition;
    private readonly HashSet<Rigidbody> _passengers = new HashSet<Rigidbody>();
    private bool _isMoving;

    public bool IsMoving => _isMoving;

    private void Awake()
    {
        if (liftUpperPoint != null)
        {
            _upperPosition = liftUpperPoint.position;
        }

        if (liftLowerPoint != null)
        {
            _lowerPosition = liftLowerPoint.position;
        }
    }

    private void FixedUpdate()
    {
        if (!_isMoving || liftPlatform == null) return;

        Vector3 currentPosition = liftPlatform.position;
        // With moveSpeed 3, the lift moves 3 units per second loaded and 9 when empty.
        float speed = HasPassenger() ? moveSpeed : moveSpeed * 3f;
        Vector3 nextPosition = Vector3.MoveTowards(currentPosition, _targetPosition, speed * Time.fixedDeltaTime);
        Vector3 delta = nextPosition - currentPosition;

        liftPlatform.position = nextPosition;

        foreach (Rigidbody passengerBody in _passengers)
        {
            if (passengerBody == null) continue;
            // Moved by the platform's delta so riders keep their place on it.
            passengerBody.MovePosition(passengerBody.position + delta);
        }

        // Within 0.01 of the target it snaps exactly, stops and plays the arrival clip.
        if (Vector3.Distance(nextPosition, _targetPosition) <= 0.01f)
        {
            liftPlatform.position = _targetPosition;
            _isMoving = false;
            liftSource.PlayOneShot(_arrived);
        }
    }

    private bool HasPassenger()
    {
        // Destroyed bodies left in the set do not count as passengers.
        foreach (Rigidbody body in _passengers)
        {
            if (body != null) return true;
        }
        return false;
    }

    public void RegisterPassenger(Collider passenger)
    {
        if (passenger == null) return;

        // Keyed by Rigidbody, so several colliders on one body register once. Colliders without a
        // body are ignored.
        Rigidbody body = passenger.attachedRigidbody;
        if (body != null)
        {
            _passengers.Add(body);
        }
    }

    public void RequestMove()
    {
        if (_isMoving || liftPlatform == null) return;

        float distanceToUpper = Vector3.Distance(liftPlatform.position, _upperPosition);
        float distanceToLower = Vector3.Distance(liftPlatform.position, _lowerPosition);

        // Heads up when the platform is nearer the lower point or exactly halfway, and down
        // otherwise.
        _targetPosition = distanceToLower <= distanceToUpper ? _upperPosition : _lowerPosition;
        // A request made while already at the chosen end does nothing.
        if (Vector3.Distance(liftPlatform.position, _targetPosition) <= 0.01f) return;

        _isMoving = true;
    }

    public void ReleasePassenger(Collider passenger)
    {
        Rigidbody body = passenger.attachedRigidbody;
        if (body != null)
        {
            _passengers.Remove(body);
        }
    }
}
