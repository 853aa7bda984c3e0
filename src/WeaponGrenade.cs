/*
 * Fires grenades as gravity-driven physics projectiles whose blast stats are handed to a
 * GrenadeLauncherBullet, and on the ult spawns an enemy bait on the NavMesh near the player while
 * slowing enemies. PerformShootLogic spawns and configures each grenade; the ult pair starts the
 * slow and the bait together and ends only the slow.
 */
using UnityEngine;

public class WeaponGrenade : BaseWeapon
{
    [Header("Гранатомет")]
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private float bulletForce = 16f;
    [SerializeField] private float blastRadius = 3f;
    [SerializeField] private float blastDamage = 40f;
    [SerializeField] private float groundPull = 18f;

    [Tooltip("VFX взрыва в точке попадания. Пусто — тестовый оранжевый круг.")]
    [SerializeField] private GameObject explosionPrefab;

    [Header("Ульта (полный слайдер)")]
    [Tooltip("Префаб-приманка: враги атакуют его, пока он жив. Время жизни — на компоненте GrenadeUltBait.")]
    [SerializeField] private GameObject ultBaitPrefab;

    [Tooltip("Дистанция от игрока до точки спавна на NavMesh.")]
    [SerializeField] private float ultBaitDistance = 10f;
    [SerializeField] private float ultNavSampleRadius = 4f;

    protected override void OnUltEffectStarted()
    {
        // The slow begins even if SpawnUltBait returns early, so a missing prefab, player or
        // NavMesh point leaves the ult without bait but still slowed.
        SpawnUltBait();
        WeaponUltEffects.EnsureExists().BeginEnemySlow(0.4f);
    }

    /// <summary>
    /// The bait's lifetime is set on GrenadeUltBait; only the enemy slow ends here.
    /// </summary>
    protected override void OnUltEffectEnded()
    {
        WeaponUltEffects.EnsureExists().EndEnemySlow();
    }

    private void SpawnUltBait()
    {
        if (ultBaitPrefab == null)
        {
            Debug.LogWarning("[WeaponGrenade] ultBaitPrefab не задан.", this);
            return;
        }

        Transform player = ResolvePlayerTransform();
        if (player == null)
        {
            Debug.LogWarning("[WeaponGrenade] Не найден Player для ульты.", this);
            return;
        }

        if (!GrenadeUltBait.TryFindNavMeshPoint(player.position, ultBaitDistance, ultNavSampleRadius, out Vector3 spawnPoint))
        {
            Debug.LogWarning("[WeaponGrenade] Не удалось найти точку на NavMesh для приманки.", this);
            return;
        }

        GameObject baitGo = Instantiate(ultBaitPrefab, spawnPoint, Quaternion.identity);
        // A prefab without the component gets one added so Activate can always be called.
        GrenadeUltBait bait = baitGo.GetComponent<GrenadeUltBait>();
        if (bait == null)
            bait = baitGo.AddComponent<GrenadeUltBait>();

        bait.Activate(0f, GrenadeUltBait.FindPlayerHoldingZone());
    }

    /// <summary>
    /// Looks for the Player tag, then a PlayerHandleHealth, then an FPSInputs; null when none
    /// exist.
    /// </summary>
    private static Transform ResolvePlayerTransform()
    {
        GameObject byTag = GameObject.FindGameObjectWithTag("Player");
        if (byTag != null)
            return byTag.transform;

        PlayerHandleHealth health = FindObjectOfType<PlayerHandleHealth>();
        if (health != null)
            return health.transform;

        FPSInputs input = FindObjectOfType<FPSInputs>();
        if (input != null)
            return input.transform;

        return null;
    }

    protected override void PerformShootLogic()
    {
        if (bulletPrefab == null || spawnPoint == null)
            return;

        // Uses spawnPoint's rotation as is, without the prefab's local rotation.
        GameObject bullet = Instantiate(bulletPrefab, spawnPoint.position, spawnPoint.rotation);

        Rigidbody rb = bullet.GetComponent<Rigidbody>();
        if (rb == null)
            rb = bullet.AddComponent<Rigidbody>();

        rb.useGravity = true;
        // Velocity is assigned directly below, so the mass changes only how the grenade pushes and
        // is pushed in collisions, not its launch speed.
        rb.mass = 0.6f;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        // 16 units per second along the muzzle with the default force; gravity then bends the path
        // into an arc.
        rb.velocity = spawnPoint.forward * bulletForce;

        Collider col = bullet.GetComponent<Collider>();
        if (col == null)
        {
            SphereCollider sphere = bullet.AddComponent<SphereCollider>();
            sphere.radius = 0.12f;
            col = sphere;
        }

        // Drops collisions with colliders within 0.5 units of the spawn point unless
        // Bullet.ShouldKeepCollision keeps them, so the grenade is not stopped by what it spawns
        // inside.
        IgnoreNearbyColliders(bullet, col);

        GrenadeLauncherBullet gb = bullet.GetComponent<GrenadeLauncherBullet>();
        if (gb == null)
            gb = bullet.AddComponent<GrenadeLauncherBullet>();

        // Explosion damage comes from blastDamage, not from the base damage field.
        gb.Initialize(this, blastDamage, blastRadius, groundPull, explosionPrefab);
    }

    private void IgnoreNearbyColliders(GameObject bullet, Collider bulletCollider)
    {
        if (bulletCollider == null)
            return;

        Collider[] nearby = Physics.OverlapSphere(bullet.transform.position, 0.5f);
        foreach (Collider col in nearby)
        {
            if (col == null || col == bulletCollider)
                continue;
            if (Bullet.ShouldKeepCollision(col))
                continue;
            Physics.IgnoreCollision(bulletCollider, col);
        }
    }
}
