/*
 * Fires one physical bullet per shot from spawnPoint along its forward axis. PerformShootLogic
 * instantiates the prefab returned by the overridable GetBulletPrefab and drops the shot if either
 * that prefab or spawnPoint is missing. It then makes the bullet ignore nearby colliders, gives
 * the Bullet script its owner and expected velocity, and applies the impulse.
 */
using TMPro;
using UnityEngine;

public class Pistol : BaseWeapon
{
    [Header("Projectile Settings")]
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private float bulletForce = 20f;

    protected virtual GameObject GetBulletPrefab()
    {
        return bulletPrefab;
    }

    protected override void PerformShootLogic()
    {
        var prefab = GetBulletPrefab();
        if (prefab == null || spawnPoint == null)
        {
            return;
        }

        // 2. Инстанцируем префаб
        var bullet = Instantiate(prefab, spawnPoint.position, spawnPoint.rotation);
        var rb = bullet.GetComponent<Rigidbody>();
        var myCollider = bullet.GetComponent<Collider>();
        var bulletScript = bullet.GetComponent<Bullet>();
        Vector3 shootDir = spawnPoint.forward * bulletForce;

        // 3. Игнорируем столкновения пули со всем рядом, кроме врагов
        Collider[] overlapping = Physics.OverlapSphere(spawnPoint.position, 0.5f);
        foreach (var obstacle in overlapping)
        {
            if (obstacle == myCollider) continue;
            
            var dmg = obstacle.GetComponentInParent<IDamageable>();
            if (dmg == null || dmg is PlayerHandleHealth)
            {
                Physics.IgnoreCollision(myCollider, obstacle);
            }
        }

        // 4. Инициализация скрипта пули
        if (bulletScript != null)
        {
            bulletScript.SetOwner(this);
            // An impulse changes velocity by force divided by mass. For example, force 20 on a 2
            // kg body gives 10 units/s, which matches what the Rigidbody will reach.
            bulletScript.SetInitialVelocity(rb != null ? shootDir / rb.mass : shootDir);
        }

        // 5. Физический толчок
        if (rb != null)
        {
            rb.AddForce(shootDir, ForceMode.Impulse);
        }
    }
}
