/*
 * Shotgun built on BaseWeapon: each shot spawns pelletsPerBarrel physics pellets from every spawn
 * point. Each pellet gets a random spread, a Rigidbody, a collider and a ShotgunBullet carrying
 * its damage. While the ult is active every pellet gets bonus damage and a post-processing Volume
 * fades in, then fades out when the ult ends. The base class drives this fade through the ult
 * start, end and tick overrides.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class WeaponShotgunRage : BaseWeapon
{
    [Header("Дробовик")]
    [SerializeField]
    private GameObject bulletPrefab;

    [SerializeField]
    private Transform[] spawnPoints;

    [SerializeField]
    private int pelletsPerBarrel = 4;

    [SerializeField]
    private float bulletForce = 22f;

    [SerializeField]
    private float spreadAngle = 8f;

    [SerializeField]
    private float pelletDamage = 8f;

    [SerializeField]
    private float pelletLifeTime = 3f;

    [Header("Ульта (полный слайдер)")]
    [Tooltip("Доп. урон каждой дробинке, пока полоска заблокирована.")]
    [SerializeField]
    private float ultBonusDamage = 6f;

    [Tooltip("DamageBurst Volume — плавно включается на время ульты.")]
    [SerializeField]
    private Volume damageBurstVolume;

    [SerializeField]
    private float damageBurstFadeSeconds = 0.5f;

    [SerializeField]
    private float damageBurstMaxWeight = 1f;

    /// <summary>
    /// Fade state is shared by BeginVolumeFade and TickVolumeFade, and a fade advances only while
    /// _volumeFading is true.
    /// </summary>
    private float _volumeFadeStart = -1f;
    private float _volumeFadeFrom;
    private float _volumeFadeTo;
    private bool _volumeFading;

    protected override void Awake()
    {
        base.Awake();
        AutoCollectSpawnPoints();
        // The burst volume starts off and at weight zero, whatever the scene saved.
        ResetDamageBurstVolumeImmediate();
    }

    private void OnDisable()
    {
    }

    protected override void OnUltEffectStarted()
    {
        BeginVolumeFade(Mathf.Clamp01(damageBurstMaxWeight));
    }

    protected override void OnUltEffectEnded()
    {
        BeginVolumeFade(0f);
    }

    protected override void TickUltEffects()
    {
        TickVolumeFade();
    }

    protected override void PerformShootLogic()
    {
        // This runs again on each shot, so spawn points are found even if the array was emptied.
        // With two barrels and 4 pellets each, one shot fires 8 pellets.
        AutoCollectSpawnPoints();
        if (bulletPrefab == null || spawnPoints == null || spawnPoints.Length == 0)
        {
            return;
        }

        for (int s = 0; s < spawnPoints.Length; s++)
        {
            Transform spawn = spawnPoints[s];
            if (spawn == null)
            {
                continue;
            }

            for (int i = 0; i < pelletsPerBarrel; i++)
            {
                SpawnPellet(spawn);
            }
        }
    }

    private void SpawnPellet(Transform spawn)
    {
        Vector3 direction = GetSpreadDirection(spawn.forward, spawn.rotation);
        GameObject bullet = Object.Instantiate(bulletPrefab, spawn.position, Quaternion.LookRotation(direction));

        Rigidbody body = bullet.GetComponent<Rigidbody>();
        if (body == null)
        {
            body = bullet.AddComponent<Rigidbody>();
        }

        // Continuous collision detection keeps fast pellets from passing through thin colliders
        // between physics steps.
        body.useGravity = true;
        body.collisionDetectionMode = CollisionDetectionMode.Continuous;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.velocity = direction * bulletForce;

        Collider bulletCollider = bullet.GetComponent<Collider>();
        if (bulletCollider == null)
        {
            // A pellet prefab without a collider gets a sphere of radius 0.06 so it still has
            // something to collide with.
            bulletCollider = bullet.AddComponent<SphereCollider>();
            ((SphereCollider)bulletCollider).radius = 0.06f;
        }

        IgnoreNearbyColliders(bullet, bulletCollider);

        // With the default values, each pellet deals 8 damage, or 14 while the ult is active; a
        // negative bonus counts as zero.
        float damage = pelletDamage;
        if (IsUltActive)
        {
            damage += Mathf.Max(0f, ultBonusDamage);
        }

        ShotgunBullet pellet = bullet.GetComponent<ShotgunBullet>();
        if (pellet == null)
        {
            pellet = bullet.AddComponent<ShotgunBullet>();
        }

        pellet.Initialize(this, damage, body.velocity, pelletLifeTime);
    }

    private void BeginVolumeFade(float targetWeight)
    {
        if (damageBurstVolume == null)
        {
            return;
        }

        _volumeFadeFrom = damageBurstVolume.weight;
        _volumeFadeTo = Mathf.Clamp01(targetWeight);
        _volumeFadeStart = Time.time;
        _volumeFading = true;

        // The volume is switched on as soon as a fade-in begins, and only switched off once a
        // fade-out has fully finished.
        if (_volumeFadeTo > 0.001f)
        {
            damageBurstVolume.enabled = true;
        }
    }

    private void TickVolumeFade()
    {
        if (!_volumeFading || damageBurstVolume == null)
        {
            return;
        }

        float duration = Mathf.Max(0.01f, damageBurstFadeSeconds);
        // Example: fading from 0 to 1 over 0.5 seconds gives weight 0.5 after 0.25 seconds. The
        // 0.01 floor keeps a zero duration from dividing by zero.
        float t = Mathf.Clamp01((Time.time - _volumeFadeStart) / duration);
        damageBurstVolume.weight = Mathf.Lerp(_volumeFadeFrom, _volumeFadeTo, t);
        if (t < 1f)
        {
            return;
        }

        damageBurstVolume.weight = _volumeFadeTo;
        _volumeFading = false;
        if (_volumeFadeTo <= 0.001f)
        {
            damageBurstVolume.enabled = false;
        }
    }

    private void ResetDamageBurstVolumeImmediate()
    {
        _volumeFading = false;
        _volumeFadeStart = -1f;

        if (damageBurstVolume == null)
        {
            return;
        }

        damageBurstVolume.weight = 0f;
        damageBurstVolume.enabled = false;
    }

    private Vector3 GetSpreadDirection(Vector3 forward, Quaternion spawnRotation)
    {
        // Yaw and pitch are drawn independently, each within plus or minus spreadAngle degrees.
        // They turn around the spawn point's own up and right axes, so the spread follows the
        // barrel's orientation.
        float yaw = Random.Range(-spreadAngle, spreadAngle);
        float pitch = Random.Range(-spreadAngle, spreadAngle);

        Quaternion spreadRot =
            Quaternion.AngleAxis(yaw, spawnRotation * Vector3.up) *
            Quaternion.AngleAxis(pitch, spawnRotation * Vector3.right);

        return (spreadRot * forward).normalized;
    }

    private void AutoCollectSpawnPoints()
    {
        // An inspector array is kept if it holds at least one non-null entry; only an empty or
        // all-null array is replaced.
        if (spawnPoints != null && spawnPoints.Length > 0)
        {
            bool anyAssigned = false;
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                if (spawnPoints[i] != null)
                {
                    anyAssigned = true;
                    break;
                }
            }

            if (anyAssigned)
            {
                return;
            }
        }

        Transform[] found = new Transform[transform.childCount];
        int count = 0;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            // Only direct children are searched, and found keeps them in hierarchy order.
            if (child.name.StartsWith("BulletSpawnPoint"))
            {
                found[count++] = child;
            }
        }

        // With no matching child, the existing array, whether empty or all null, is left as it is.
        if (count == 0)
        {
            return;
        }

        spawnPoints = new Transform[count];
        for (int i = 0; i < count; i++)
        {
            spawnPoints[i] = found[i];
        }
    }

    private void IgnoreNearbyColliders(GameObject bullet, Collider bulletCollider)
    {
        if (bulletCollider == null)
        {
            return;
        }

        // Collisions with any collider within 0.5 units of the spawn point are ignored, unless
        // Bullet.ShouldKeepCollision says to keep them.
        Collider[] nearby = Physics.OverlapSphere(bullet.transform.position, 0.5f);
        for (int i = 0; i < nearby.Length; i++)
        {
            Collider other = nearby[i];
            if (other == null || other == bulletCollider)
            {
                continue;
            }

            if (!Bullet.ShouldKeepCollision(other))
            {
                Physics.IgnoreCollision(bulletCollider, other);
            }
        }
    }
}
