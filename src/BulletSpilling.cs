/*
 * A projectile that dissolves slime or skinned-mesh targets where it touches them. A trigger only
 * dissolves at the projectile's own position. A solid collision dissolves at the first contact
 * point, spawns a surface object there and destroys the projectile.
 */
using UnityEngine;

public class BulletSpilling : MonoBehaviour
{
    [Header("Surface Creation")]
    [SerializeField] private GameObject _surfacePrefab;
    [SerializeField] private float _yOffset = 0.05f;

    private void OnTriggerEnter(Collider other)
    {
        DissolveSlime(other, transform.position);
        DissolveMesh(other, transform.position);
    }

    private void OnCollisionEnter(Collision collision)
    {
        ContactPoint contact = collision.contacts[0];
        DissolveSlime(collision.collider, contact.point);
        DissolveMesh(collision.collider, contact.point);

        // The spawned surface faces into the struck surface and is placed 0.1 units out along the
        // contact normal.
        Quaternion rotation = Quaternion.LookRotation(-contact.normal);
        Vector3 surfacePosition = contact.point + contact.normal * 0.1f;
        Instantiate(_surfacePrefab, surfacePosition, rotation);
        Destroy(gameObject);
    }

    private void DissolveSlime(Collider collider, Vector3 hitPoint)
    {
        // Looks on the collider first and then its children, never its parents.
        SlimeDissolve dissolve = collider.GetComponent<SlimeDissolve>();
        if (dissolve == null)
        {
            dissolve = collider.GetComponentInChildren<SlimeDissolve>();
        }

        if (dissolve != null)
        {
            dissolve.DissolveAt(hitPoint);
        }
    }

    private void DissolveMesh(Collider collider, Vector3 hitPoint)
    {
        SkinnedMeshDissolve dissolve = collider.GetComponent<SkinnedMeshDissolve>();
        if (dissolve == null)
        {
            dissolve = collider.GetComponentInChildren<SkinnedMeshDissolve>();
        }

        if (dissolve != null)
        {
            dissolve.DissolveAt(hitPoint);
        }
    }
}
