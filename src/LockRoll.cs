/*
 * Each LateUpdate, zeroes the roll angle while keeping pitch and yaw, writing through a
 * non-kinematic Rigidbody or else the Transform; a near-zero roll is left alone.
 */
using UnityEngine;

public class LockRoll : MonoBehaviour
{
    private Rigidbody _body;

    private void Awake()
    {
        _body = GetComponent<Rigidbody>();
    }

    private void LateUpdate()
    {
        Vector3 euler = transform.eulerAngles;
        if (Mathf.Abs(Mathf.DeltaAngle(euler.z, 0f)) < 0.01f)
        {
            return;
        }

        Quaternion flat = Quaternion.Euler(euler.x, euler.y, 0f);
        if (_body != null && !_body.isKinematic)
        {
            _body.rotation = flat;
        }
        else
        {
            transform.rotation = flat;
        }
    }
}
