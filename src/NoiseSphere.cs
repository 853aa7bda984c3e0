/*
 * Grows the object's SphereCollider radius linearly from zero toward maxRadius over lifespan
 * seconds, one step per frame, then destroys the whole GameObject.
 */
using System.Collections;
using UnityEngine;

public class NoiseSphere : MonoBehaviour
{
    [Tooltip("До какого радиуса вырастет сфера")]
    [SerializeField] private float maxRadius = 10f;

    [Tooltip("За какое время сфера достигнет макс. радиуса")]
    [SerializeField] private float lifespan = 0.5f;

    private SphereCollider _collider;

    private void Start()
    {
        _collider = GetComponent<SphereCollider>();
        StartCoroutine(ExpandAndDie());
    }

    private IEnumerator ExpandAndDie()
    {
        float timer = 0f;

        while (timer < lifespan)
        {
            // The timer is read before this frame's increment, so the last radius set stays below
            // maxRadius; with lifespan 0.5 and maxRadius 10, timer 0.25 gives radius 5.
            _collider.radius = Mathf.Lerp(0f, maxRadius, timer / lifespan);
            timer += Time.deltaTime;
            yield return null;
        }

        Destroy(gameObject);
    }
}
