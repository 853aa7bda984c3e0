/*
 * Provides the shared firing and line-of-fire logic for Sprite enemies as static helpers.
 * HasClearShot casts one ray against all layers, sorts the hits nearest first and walks them.
 * Along the way it skips the shooter's own colliders and bullets, succeeds on the first player
 * collider, and fails on another enemy, environment or block-mask collider. Fire spawns a bullet
 * prefab, gives it a velocity, and links it to its owner. It also stops the bullet colliding with
 * the owner, then plays the owner's attack sprite. The raycast results go into one static buffer
 * that every caller shares.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Общие выстрелы и проверка линии огня для Sprite-врагов.
/// </summary>
public static class SpriteEnemyFire
{
    public static LayerMask DefaultBlockMask()
    {
        // Starts from layers 0 and 3 and adds the "Environment" layer only when a layer with that
        // name exists; NameToLayer returns -1 otherwise.
        int mask = 1 << 0 | 1 << 3;
        int env = LayerMask.NameToLayer("Environment");
        if (env >= 0) mask |= 1 << env;
        return mask;
    }

    public static Vector3 AimPoint(Transform player)
    {
        return player.position + Vector3.up * 0.85f;
    }

    public static bool HasClearShot(Vector3 from, Vector3 to, Transform selfRoot, LayerMask blockMask)
    {
        Vector3 dir = to - from;
        float dist = dir.magnitude;
        // Points closer than 0.05 units count as a clear shot, which also avoids dividing by a
        // near-zero length.
        if (dist < 0.05f) return true;
        dir /= dist;
        // Casts against every layer and ignores triggers; the block mask is applied per hit below,
        // so hits on unlisted layers can still block as enemies or environment.
        int count = Physics.RaycastNonAlloc(
            from,
            dir,
            Hits,
            dist,
            ~0,
            QueryTriggerInteraction.Ignore);
        if (count <= 0)
        {
            Debug.DrawLine(from, to, Color.green, 0.15f);
            return true;
        }

        // RaycastNonAlloc does not promise any order, so hits are sorted before the walk, letting
        // the nearest deciding collider win.
        SortHits(count);
        for (int i = 0; i < count; i++)
        {
            Collider hit = Hits[i].collider;
            if (hit == null || ShouldIgnoreHit(hit, selfRoot)) continue;

            if (IsPlayer(hit))
            {
                Debug.DrawLine(from, Hits[i].point, Color.green, 0.15f);
                return true;
            }

            // A hit that is none of these, for example a collider on an unlisted layer with no
            // enemy tag, does not block, and the walk moves on to the next hit.
            if (IsOtherEnemy(hit, selfRoot) || IsEnvironment(hit) || (blockMask.value & (1 << hit.gameObject.layer)) != 0)
            {
                Debug.DrawLine(from, Hits[i].point, Color.red, 0.2f);
                return false;
            }
        }

        // Reached when every hit was skipped or ignored, so the line counts as clear.
        Debug.DrawLine(from, to, Color.green, 0.15f);
        return true;
    }

    /// <summary>
    /// Holds at most 24 hits per cast; any further hits along the ray are not seen.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[24];

    /// <summary>
    /// Selection sort over the first count entries by distance, in place.
    /// </summary>
    private static void SortHits(int count)
    {
        for (int i = 0; i < count - 1; i++)
        {
            int nearest = i;
            for (int j = i + 1; j < count; j++)
                if (Hits[j].distance < Hits[nearest].distance) nearest = j;

            if (nearest == i) continue;
            RaycastHit tmp = Hits[i];
            Hits[i] = Hits[nearest];
            Hits[nearest] = tmp;
        }
    }

    private static bool ShouldIgnoreHit(Collider hit, Transform selfRoot)
    {
        // Excludes the shooter's own hierarchy, bullets, player bullets, noise spheres and
        // field-of-view colliders, so none of these can block or confirm a shot.
        if (selfRoot != null && hit.transform.IsChildOf(selfRoot)) return true;
        if (hit.GetComponentInParent<Bullet>() != null) return true;
        if (hit.CompareTag("PlayerBullet") || hit.CompareTag("NoiseSphere")) return true;
        if (hit.GetComponent<FieldOfViewReaction>() != null) return true;
        return false;
    }

    private static bool IsEnvironment(Collider hit)
    {
        int env = LayerMask.NameToLayer("Environment");
        return env >= 0 && hit.gameObject.layer == env;
    }

    /// <summary>
    /// Depth-first search in child order that returns the first descendant named "BulletSpawn"; the
    /// root itself is never tested.
    /// </summary>
    public static Transform FindBulletSpawn(Transform root)
    {
        if (root == null) return null;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name == "BulletSpawn") return child;
            Transform nested = FindBulletSpawn(child);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <returns>false если выстрел отменен (нет стреляющего, префаба или направления)</returns>
    public static bool Fire(SpriteEnemy owner, GameObject bulletPrefab, Vector3 origin, Vector3 direction, float speed, float forwardOffset = 0f)
    {
        if (owner == null || bulletPrefab == null || direction.sqrMagnitude < 0.0001f) return false;

        direction.Normalize();
        // A negative forwardOffset is clamped to 0, so the bullet never starts behind the origin.
        Vector3 firePos = origin + direction * Mathf.Max(0f, forwardOffset);
        GameObject shot = Object.Instantiate(
            bulletPrefab,
            firePos,
            Quaternion.LookRotation(direction, Vector3.up));

        Rigidbody rb = shot.GetComponent<Rigidbody>();
        Vector3 velocity = direction * speed;
        if (rb != null) rb.velocity = velocity;

        Bullet tracked = shot.GetComponent<Bullet>();
        if (tracked != null)
        {
            tracked.SetFriendlySource(owner);
            tracked.SetInitialVelocity(velocity);
            owner.IgnoreBullet(tracked);
        }

        Collider bulletCol = shot.GetComponent<Collider>();
        if (bulletCol != null)
        {
            // Includes inactive children so colliders enabled later also ignore this bullet.
            Collider[] ownerCols = owner.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < ownerCols.Length; i++)
            {
                if (ownerCols[i] != null && ownerCols[i] != bulletCol)
                    Physics.IgnoreCollision(bulletCol, ownerCols[i], true);
            }
            if (bulletCol != null)
            {
                // The sphere is at least 0.35 units wide, and only colliders inside it that belong
                // to the owner's hierarchy get IgnoreCollision.
                Collider[] nearby = Physics.OverlapSphere(
                    firePos,
                    Mathf.Max(0.35f, bulletCol.bounds.extents.magnitude),
                    ~0,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < nearby.Length; i++)
                {
                    Collider col = nearby[i];
                    if (col == null || col == bulletCol) continue;
                    if (col.transform.IsChildOf(owner.transform) || col.transform == owner.transform)
                        Physics.IgnoreCollision(bulletCol, col, true);
                }
            }
        }

        SpriteEnemyBulletPulse pulse = shot.GetComponent<SpriteEnemyBulletPulse>();
        // Adds a pulse component to the shot when the prefab lacks one, then binds it to the
        // owner.
        if (pulse == null) pulse = shot.AddComponent<SpriteEnemyBulletPulse>();
        pulse.Bind(owner);

        owner.PlayAttackSprite(0.35f);
        return true;
    }

    private static bool IsPlayer(Collider other)
    {
        if (other == null) return false;
        if (other.GetComponentInParent<FPSInputs>() != null) return true;
        if (other.GetComponentInParent<PlayerHandleHealth>() != null) return true;
        Transform t = other.transform;
        while (t != null)
        {
            if (t.CompareTag("Player")) return true;
            t = t.parent;
        }
        return false;
    }

    private static bool IsOtherEnemy(Collider other, Transform selfRoot)
    {
        if (other == null) return false;
        SpriteEnemy otherSprite = other.GetComponentInParent<SpriteEnemy>();
        if (otherSprite != null)
            return selfRoot == null || otherSprite.transform != selfRoot;

        GuardAI otherGuard = other.GetComponentInParent<GuardAI>();
        if (otherGuard != null)
            return selfRoot == null || !otherGuard.transform.IsChildOf(selfRoot);

        string tag = other.tag;
        // The tags "Ally" and "NPC" count here too, so friendly characters also block the line of
        // fire.
        if (tag == "Enemy" || tag == "Guard" || tag == "Brawler" || tag == "Ally" || tag == "NPC")
            return true;

        Transform root = other.transform.root;
        if (root != null)
        {
            // Also checks the tag of the top-level root, for colliders on untagged children of a
            // tagged object.
            string rootTag = root.tag;
            if (rootTag == "Enemy" || rootTag == "Guard" || rootTag == "Brawler" || rootTag == "Ally" || rootTag == "NPC")
                return true;
        }
        return false;
    }
}
