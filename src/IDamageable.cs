/*
 * Defines damage kinds, hit-surface kinds and a contract for taking damage at a point.
 */
using UnityEngine;

public enum DamageType
{
    Ragdoll,
    Splat,
}

public enum HitSurfaceType
{
    Environment,
    Flesh,
    Glass,
}

public interface IDamageable
{
    void TakeDamage(float damage, Vector3 impactForce, Vector3 hitPoint, DamageType typeOfDamage);
}
