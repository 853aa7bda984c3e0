/*
 * Gives a melee swing one hit of ragdoll damage. Awake switches the collider off and makes physics
 * ignore contacts between it and every collider on the owner. An outside caller opens and closes
 * the swing through SetSwingActive. While the swing is open, OnTriggerEnter drops the owner and
 * HandleEnemyLifeDeath targets, applies damage once, then shuts the collider.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class BrawlerAttackHitbox : MonoBehaviour
{
    [SerializeField] private float damage = 15f;
    [SerializeField] private float impactForce = 8f;

    private Collider _collider;
    private Transform _owner;
    private bool _hitThisSwing;

    private void Awake()
    {
        _collider = GetComponent<Collider>();
        if (_collider != null)
            _collider.enabled = false;

        var melee = GetComponentInParent<BrawlerMelee>();
        // The owner is the parent BrawlerMelee's object if there is one, otherwise the hierarchy
        // root; it drives both the collision ignoring below and the self-hit check.
        _owner = melee != null ? melee.transform : transform.root;

        foreach (var ownerCollider in _owner.GetComponentsInChildren<Collider>())
        {
            if (ownerCollider != _collider)
                Physics.IgnoreCollision(_collider, ownerCollider, true);
        }
    }

    public void SetSwingActive(bool active)
    {
        if (_collider == null)
            return;

        if (active)
            _hitThisSwing = false;

        _collider.enabled = active;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_collider == null || !_collider.enabled || _hitThisSwing)
            return;
        Debug.Log(other.gameObject.name);
        if (_owner != null && (other.transform == _owner || other.transform.IsChildOf(_owner)))
            return;

        var damageable = other.GetComponentInParent<IDamageable>();
        // Damageables of the HandleEnemyLifeDeath type, which brawlers use for their own health,
        // are never hit here.
        if (damageable == null || damageable is HandleEnemyLifeDeath)
            return;

        _hitThisSwing = true;

        var contact = other.bounds.ClosestPoint(transform.position);
        Debug.Log(contact);
        // The impulse is the root's forward direction scaled by impactForce, e.g. 8 units along
        // where the attacker faces.
        damageable.TakeDamage(damage, transform.root.forward * impactForce, contact, DamageType.Ragdoll);

        _collider.enabled = false;
    }
}
