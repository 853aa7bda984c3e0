/*
 * Slides a reward object along world Z until its z matches _weaponSpawnDirection, keeping x and y,
 * one step per physics update. Start disables the child ItemPickable, StartMovingReward begins the
 * motion, and disabling the component stops it.
 */
using System.Collections;
using UnityEngine;

public class PipeQuestReward : MonoBehaviour
{  
    public float speed = 5f;
    [SerializeField] private Transform _weaponSpawnDirection;

    private Rigidbody _body;

    public void Start()
    {
        GetComponentInChildren<ItemPickable>().enabled = false;
        _body = GetComponent<Rigidbody>();
    }

    // Запуск движения.
    public void StartMovingReward()
    {
        StartCoroutine(MoveRoutine());
    }

    private void OnDisable()
    {
        StopAllCoroutines();
    }

    private IEnumerator MoveRoutine()
    {
        while (Mathf.Abs(transform.position.z - _weaponSpawnDirection.position.z) > 0.01f)
        {
            // The step uses fixedDeltaTime because the loop waits for fixed updates; at speed 5
            // and 0.02 s per update it moves 0.1 units per step.
            float newZ = Mathf.MoveTowards(transform.position.z,_weaponSpawnDirection.position.z, speed * Time.fixedDeltaTime);
            Vector3 target = new Vector3(transform.position.x, transform.position.y, newZ);

            // A kinematic body is moved with MovePosition; otherwise the transform is set
            // directly.
            if (_body != null && _body.isKinematic)
                _body.MovePosition(target);
            else
                transform.position = target;

            yield return new WaitForFixedUpdate();
        }
    }
}
