using UnityEngine;

/// <summary>
/// Дробина дробовика: та же логика Bullet, что и у обычной пули.
/// </summary>
public class ShotgunBullet : Bullet
{
    public void Initialize(BaseWeapon owner, float damage, Vector3 velocity, float lifeTime)
    {
        // Impact force is floored at 8 and lifetime at 0.1 seconds, whatever the caller passes.
        ConfigureShot(owner, damage, Mathf.Max(8f, _bulletImpactForce), velocity);
        Destroy(gameObject, Mathf.Max(0.1f, lifeTime));
    }
}
