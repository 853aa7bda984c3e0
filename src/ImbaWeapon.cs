/*
 * Blocks a shot when any collider outside the weapon's own hierarchy lies straight above the
 * muzzle within clearanceHeight, playing the empty sound instead of firing. Otherwise it hands off
 * to the base TryShoot. PerformShootLogic spawns the bullet and gives it this weapon as owner,
 * plus either the scene target or the fallback position.
 */
using UnityEngine;

/// <summary>
/// ImbaWeapon — пушка с ограничением по высоте.
/// Если над стволом есть объект (до высоты <c>clearanceHeight</c>), выстрел отменяется
/// и воспроизводится звук пустого выстрела.
/// </summary>
public class ImbaWeapon : BaseWeapon
{
    [Header("Projectile Settings")]
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private float bulletForce = 20f;
    [SerializeField] private Transform spawnPoint;

    [Header("Цель")]
    [Tooltip("Точка в сцене, куда летит пуля. Если пусто, используется запасная позиция.")]
    [SerializeField] private Transform targetPoint;
    [SerializeField] private Vector3 fallbackTargetPosition = new Vector3(-73f, 0.83f, 80f);

    [Header("Проверка пространства")]
    [SerializeField] private float clearanceHeight = 30f;
    [SerializeField] private LayerMask clearanceMask = ~0;

    /// <summary>
    /// A static buffer of 16 shared by every instance, so the cast allocates nothing; hits beyond
    /// 16 are dropped, and results are read right after the cast.
    /// </summary>
    private static readonly RaycastHit[] ClearanceHits = new RaycastHit[16];

    public override void TryShoot()
    {
        if (!HasClearanceAbove())
        {
            PlayEmptySound();
            return;
        }
        base.TryShoot();
    }

    /// <summary>True — луч вверх до <c>clearanceHeight</c> свободен (можно стрелять).
    /// Попадания в собственные коллайдеры рута оружия не считаются препятствием.</summary>
    private bool HasClearanceAbove()
    {
        Vector3 rayOrigin = spawnPoint != null ? spawnPoint.position : transform.position;
        // The clamp keeps a short ray even when clearanceHeight is zero or negative, e.g. 0
        // becomes 0.1.
        float maxDistance = Mathf.Max(0.1f, clearanceHeight);

        // Triggers are ignored. RaycastNonAlloc does not sort hits, so every returned hit is
        // scanned.
        int hitCount = Physics.RaycastNonAlloc(rayOrigin, Vector3.up, ClearanceHits, maxDistance, clearanceMask, QueryTriggerInteraction.Ignore);
        Transform myRoot = transform.root;
        for (int i = 0; i < hitCount; i++)
        {
            Collider hit = ClearanceHits[i].collider;
            if (hit == null) continue;
            // Colliders under the same root, such as the carrier holding the weapon, never count
            // as obstacles.
            if (myRoot != null && hit.transform.IsChildOf(myRoot)) continue;
            return false;
        }

        return true;
    }

    protected override void PerformShootLogic()
    {
        // Missing prefab or spawn point means nothing spawns and no error is raised.
        if (bulletPrefab == null || spawnPoint == null) return;

        GameObject bullet = Instantiate(bulletPrefab, spawnPoint.position, Quaternion.identity);
        ImbaBullet bulletScript = bullet.GetComponent<ImbaBullet>();
        if (bulletScript == null) return;

        bulletScript.SetOwner(this);
        // An assigned Transform always wins over the fixed fallback vector.
        if (targetPoint != null)
            bulletScript.SetTarget(targetPoint);
        else
            bulletScript.SetTarget(fallbackTargetPosition);
    }
}
