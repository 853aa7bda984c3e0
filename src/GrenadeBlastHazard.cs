/*
 * Damages each damageable inside a sphere once. Initialize stores the damage and radius, schedules
 * destruction after the lifetime and runs an immediate overlap pass. Trigger enter and stay events
 * then catch anything that reaches the collider later. A hash set limits each IDamageable to one
 * hit per blast, and the player's health and vision colliders are skipped.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Зона гранаты: оверлап при старте + урон врагам при входе в триггер.
/// </summary>
public class GrenadeBlastHazard : MonoBehaviour
{
    [SerializeField] DamageType damageType;
    [SerializeField] float knockbackForce = 22f;
    [SerializeField] LayerMask hitMask = ~0;

    readonly HashSet<IDamageable> _hit = new HashSet<IDamageable>();
    BaseWeapon _owner;
    float _damage;
    float _radius;
    float _life;

    public void Initialize(BaseWeapon owner, float damage, float radius, float lifeSeconds)
    {
        _owner = owner;
        _damage = damage;
        // The radius is at least 0.2 and the lifetime at least 0.05 s, so a zero input still gives
        // a small, short blast.
        _radius = Mathf.Max(0.2f, radius);
        _life = Mathf.Max(0.05f, lifeSeconds);
        Destroy(gameObject, _life);
        ApplyOverlap();
    }

    void OnTriggerEnter(Collider other)
    {
        TryApplyCollider(other);
    }

    void OnTriggerStay(Collider other)
    {
        TryApplyCollider(other);
    }

    void ApplyOverlap()
    {
        var hits = Physics.OverlapSphere(transform.position, _radius, hitMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits.Length; i++)
            TryApplyCollider(hits[i]);
    }

    void TryApplyCollider(Collider other)
    {
        if (other == null)
            return;

        if (IsVisionCollider(other))
            return;

        var damageable = other.GetComponentInParent<IDamageable>();
        if (damageable == null || damageable is PlayerHandleHealth)
            return;

        // HashSet.Add returns false for an already-hit target, so several colliders of one enemy
        // deal damage only once.
        if (!_hit.Add(damageable))
            return;

        Vector3 hitPoint = other.ClosestPoint(transform.position);
        // Knockback is horizontal and points away from the centre; a target at the centre is
        // pushed along transform.forward instead.
        Vector3 dir = other.transform.position - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.001f)
            dir = transform.forward;
        dir = dir.normalized * knockbackForce;

        damageable.TakeDamage(_damage, dir, hitPoint, damageType);

        if (_owner != null)
            _owner.RegisterHit();
    }

    static bool IsVisionCollider(Collider other)
    {
        return other != null && other.GetComponent<FieldOfViewReaction>() != null;
    }
}
