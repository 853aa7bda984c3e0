/*
 * Fires straight, gravity-free trigger projectiles carrying a LaserBullet that gets the impact
 * damage, the sphere prefab and its damage per second, and on the ult spawns a single knockback
 * wave at the player's position. Ending the ult does nothing, since the wave is spawned only once.
 */
using UnityEngine;

public class WeaponLaser : BaseWeapon
{
    [Header("Лазер")]
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private GameObject laserSpherePrefab;
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private float bulletForce = 30f;
    [SerializeField] private float sphereDamagePerSecond = 20f;

    [Header("Ульта (полный слайдер)")]
    [Tooltip("Один раз выпускает волну от игрока, отбрасывающую врагов.")]
    [SerializeField] private float ultWaveRadius = 12f;
    [SerializeField] private float ultWaveForce = 28f;
    [SerializeField] private float ultWaveKnockDuration = 0.35f;
    [SerializeField] private Material ultWaveMaterial;
    [SerializeField] private float ultWaveDuration = 0.4f;

    protected override void OnUltEffectStarted()
    {
        Vector3 origin = ResolvePlayerPosition();
        origin.y += 0.1f;

        LaserUltWave.Spawn(
            origin,
            ultWaveRadius,
            ultWaveForce,
            ultWaveKnockDuration,
            ultWaveDuration,
            ultWaveMaterial);
    }

    /// <summary>
    /// Tries the Player tag, then PlayerHandleHealth, then FPSInputs; with none found the wave
    /// spawns at the world origin.
    /// </summary>
    private static Vector3 ResolvePlayerPosition()
    {
        GameObject byTag = GameObject.FindGameObjectWithTag("Player");
        if (byTag != null)
            return byTag.transform.position;

        PlayerHandleHealth health = FindObjectOfType<PlayerHandleHealth>();
        if (health != null)
            return health.transform.position;

        FPSInputs input = FindObjectOfType<FPSInputs>();
        if (input != null)
            return input.transform.position;

        return Vector3.zero;
    }

    protected override void OnUltEffectEnded()
    {
    }

    protected override void PerformShootLogic()
    {
        if (bulletPrefab == null || spawnPoint == null)
            return;

        // The prefab's own local rotation is kept on top of spawnPoint's, while velocity still
        // follows spawnPoint.forward.
        Quaternion bulletRot = spawnPoint.rotation * bulletPrefab.transform.localRotation;
        GameObject bullet = Instantiate(bulletPrefab, spawnPoint.position, bulletRot);
        Rigidbody rb = bullet.GetComponent<Rigidbody>();
        if (rb == null)
            rb = bullet.AddComponent<Rigidbody>();

        // No gravity, so the bullet flies in a straight line at bulletForce, 30 by default.
        rb.useGravity = false;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.velocity = spawnPoint.forward * bulletForce;

        Collider col = bullet.GetComponent<Collider>();
        if (col == null)
        {
            SphereCollider sphere = bullet.AddComponent<SphereCollider>();
            sphere.radius = 0.08f;
            col = sphere;
        }

        // Forced to a trigger even when the prefab supplies a solid collider, so the bullet passes
        // through rather than bouncing.
        col.isTrigger = true;
        IgnoreNearbyColliders(bullet, col);

        LaserBullet laserBullet = bullet.GetComponent<LaserBullet>();
        if (laserBullet == null)
            laserBullet = bullet.AddComponent<LaserBullet>();

        laserBullet.Initialize(this, laserSpherePrefab, damage, sphereDamagePerSecond);
    }

    private void IgnoreNearbyColliders(GameObject bullet, Collider bulletCollider)
    {
        if (bulletCollider == null)
            return;

        // Player and weapon colliders are dropped first; then a 1.25-unit sphere, triggers
        // included, is checked.
        Bullet.IgnorePlayerAndWeaponColliders(bulletCollider);

        Collider[] nearby = Physics.OverlapSphere(bullet.transform.position, 1.25f, -1, QueryTriggerInteraction.Collide);
        foreach (Collider col in nearby)
        {
            if (col == null || col == bulletCollider)
                continue;
            // Enemies and non-player damageables keep their collisions; every other nearby
            // collider, player ones included, is ignored.
            if (Bullet.IsEnemyCollider(col))
                continue;
            if (col.GetComponentInParent<IDamageable>() != null &&
                col.GetComponentInParent<PlayerHandleHealth>() == null &&
                !Bullet.IsPlayerCollider(col))
                continue;
            Physics.IgnoreCollision(bulletCollider, col, true);
        }
    }
}
