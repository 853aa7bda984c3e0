/*
 * A decoy that, while it exists, makes every active SpriteEnemy and GuardAI outside a given
 * holding zone target it, recording what each was chasing first. Activate replaces any earlier
 * bait through the static _active field, redirects the enemies and schedules its own destruction.
 * OnDestroy then hands each recorded enemy back to its previous target, or to fallbacks. The
 * static helpers serve callers that place the bait: one finds the player's holding-zone collider,
 * one picks a NavMesh point near a position, and one tests whether a position lies inside a zone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class GrenadeUltBait : MonoBehaviour
{
    /// <summary>
    /// Shared by all instances. It is cleared in OnDestroy only while it still points at the bait
    /// being destroyed, so a replaced bait cannot clear its successor.
    /// </summary>
    private static GrenadeUltBait _active;

    [SerializeField] private float lifeTime = 10f;

    private readonly List<RedirectedEnemy> _redirected = new List<RedirectedEnemy>(64);
    /// <summary>
    /// RestoreEnemies can be reached twice, once when a newer bait replaces this one and again from
    /// OnDestroy. This flag makes the second call do nothing.
    /// </summary>
    private bool _restored;

    /// <summary>
    /// Never below 0.1 seconds, even when the serialized value is zero or negative.
    /// </summary>
    public float LifeTime => Mathf.Max(0.1f, lifeTime);
    public static GrenadeUltBait Active => _active;

    public void Activate(float lifeTimeOverride, Collider holdingZone)
    {
        // A non-positive override keeps the serialized lifetime.
        if (lifeTimeOverride > 0f)
            lifeTime = lifeTimeOverride;

        // Only one bait stays active. An older one gives its enemies back at once, before this one
        // takes them, and is destroyed when a new one activates.
        if (_active != null && _active != this)
        {
            _active.RestoreEnemies();
            Destroy(_active.gameObject);
        }

        _active = this;

        // Enemies inside the holding zone keep their current targets.
        RedirectEnemies(holdingZone);

        Destroy(gameObject, LifeTime);
    }

    private void OnDestroy()
    {
        if (_active == this)
            _active = null;

        RestoreEnemies();
    }

    private void RedirectEnemies(Collider holdingZone)
    {
        // Enemies are gathered in two passes: first each SpriteEnemy, with its GuardAI and
        // BrawlerMelee if present, then any GuardAI not already taken.
        _redirected.Clear();

        SpriteEnemy[] spriteEnemies = FindObjectsOfType<SpriteEnemy>();
        for (int i = 0; i < spriteEnemies.Length; i++)
        {
            SpriteEnemy enemy = spriteEnemies[i];
            if (enemy == null || enemy.isActiveAndEnabled == false)
                continue;

            if (IsInsideHoldingZone(enemy.transform.position, holdingZone))
                continue;

            // Previous targets are recorded before SetPlayer and SetCurrentTarget overwrite them,
            // so RestoreEnemies has something to go back to.
            RedirectedEnemy record = new RedirectedEnemy
            {
                Sprite = enemy,
                PreviousPlayer = enemy.TargetPlayer,
                Guard = enemy.GetComponent<GuardAI>(),
                Brawler = enemy.GetComponent<BrawlerMelee>()
            };

            if (record.Guard != null)
                record.PreviousTarget = record.Guard.currentTarget != null ? record.Guard.currentTarget : record.Guard.defaultTarget;

            enemy.SetPlayer(transform);

            if (record.Guard != null)
            {
                record.Guard.SetCurrentTarget(transform);
                record.Guard.BeginChase(transform.position);
            }

            if (record.Brawler != null)
                record.Brawler.Aggro(transform);

            _redirected.Add(record);
        }

        // This pass catches guards on objects with no SpriteEnemy; AlreadyRedirected stops guards
        // from the first pass being recorded twice.
        GuardAI[] guards = FindObjectsOfType<GuardAI>();
        for (int i = 0; i < guards.Length; i++)
        {
            GuardAI guard = guards[i];
            if (guard == null || guard.isActiveAndEnabled == false)
                continue;

            if (IsInsideHoldingZone(guard.transform.position, holdingZone))
                continue;

            // A linear scan of the records, so this pass costs enemies × records.
            if (AlreadyRedirected(guard.transform))
                continue;

            RedirectedEnemy record = new RedirectedEnemy
            {
                Guard = guard,
                PreviousTarget = guard.currentTarget != null ? guard.currentTarget : guard.defaultTarget,
                Brawler = guard.GetComponent<BrawlerMelee>()
            };

            guard.SetCurrentTarget(transform);
            guard.BeginChase(transform.position);

            if (record.Brawler != null)
                record.Brawler.Aggro(transform);

            _redirected.Add(record);
        }
    }

    private bool AlreadyRedirected(Transform enemyTransform)
    {
        for (int i = 0; i < _redirected.Count; i++)
        {
            RedirectedEnemy record = _redirected[i];
            // Records from the second pass have no Sprite, so both fields are checked.
            if (record.Sprite != null && record.Sprite.transform == enemyTransform)
                return true;

            if (record.Guard != null && record.Guard.transform == enemyTransform)
                return true;
        }

        return false;
    }

    private void RestoreEnemies()
    {
        if (_restored)
            return;

        _restored = true;

        // The Player-tagged object is the last fallback when a recorded target has since been
        // destroyed; Unity's null check treats destroyed objects as null.
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        Transform fallback = player != null ? player.transform : null;

        for (int i = 0; i < _redirected.Count; i++)
        {
            RedirectedEnemy record = _redirected[i];

            if (record.Sprite != null)
            {
                Transform restore = record.PreviousPlayer != null ? record.PreviousPlayer : fallback;
                if (restore != null)
                    record.Sprite.SetPlayer(restore);
            }

            if (record.Guard != null)
            {
                // Fallback order: the recorded target, then the guard's defaultTarget, then the
                // player. If all are missing, the guard keeps chasing the bait's transform.
                Transform restore = record.PreviousTarget != null ? record.PreviousTarget : record.Guard.defaultTarget != null ? record.Guard.defaultTarget : fallback;
                if (restore != null)
                {
                    record.Guard.SetCurrentTarget(restore);
                    record.Guard.BeginChase(restore.position);
                }

                if (record.Brawler != null && restore != null)
                    record.Brawler.Aggro(restore);
            }
        }

        // The records are cleared so no reference to the enemies remains after the handback.
        _redirected.Clear();
    }

    public static bool IsInsideHoldingZone(Vector3 worldPosition, Collider holdingZone)
    {
        if (holdingZone == null)
            return false;

        // For a point inside the collider, ClosestPoint returns the point itself. A squared gap of
        // at most 0.0001 (0.01 units) therefore counts as inside, and a point exactly on the
        // surface counts too.
        Vector3 closest = holdingZone.ClosestPoint(worldPosition);
        return (closest - worldPosition).sqrMagnitude <= 0.0001f;
    }

    /// <summary>
    /// Searches the Player-tagged object and all its children, inactive ones included, for an
    /// object named HoldingZone that has a collider. It then searches the hierarchy root and
    /// returns null when nothing is found.
    /// </summary>
    public static Collider FindPlayerHoldingZone()
    {
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        if (player == null)
            return null;

        Transform[] all = player.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t == null || t.name != "HoldingZone")
                continue;

            Collider col = t.GetComponent<Collider>();
            if (col != null)
                return col;
        }

        // A direct child of the root is checked first, then the whole root hierarchy. The first
        // object with the matching name wins and its collider is returned, which can be null.
        Transform root = player.transform.root;
        if (root != null && root != player.transform)
        {
            Transform rootHold = root.Find("HoldingZone");
            if (rootHold == null)
            {
                Transform[] rootAll = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < rootAll.Length; i++)
                {
                    if (rootAll[i] != null && rootAll[i].name == "HoldingZone")
                        return rootAll[i].GetComponent<Collider>();
                }
            }
            else
            {
                return rootHold.GetComponent<Collider>();
            }
        }

        return null;
    }

    /// <summary>
    /// Finds a NavMesh point about distance away from the given position. It tries the camera's
    /// flat forward and 11 rotations of it, then 16 directions around world forward with twice the
    /// search radius, then the nearest NavMesh point within three times the radius. Distance and
    /// radius are first raised to at least 0.5.
    /// </summary>
    public static bool TryFindNavMeshPoint(Vector3 from, float distance, float sampleRadius, out Vector3 point)
    {
        // On failure, point is left as from.
        point = from;
        distance = Mathf.Max(0.5f, distance);
        sampleRadius = Mathf.Max(0.5f, sampleRadius);

        Vector3 forward = Vector3.forward;
        Camera cam = Camera.main;
        if (cam != null)
        {
            forward = cam.transform.forward;
            forward.y = 0f;
            // A camera looking straight up or down has almost no horizontal forward, so world
            // forward is used instead.
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            else
                forward.Normalize();
        }

        for (int attempt = 0; attempt < 12; attempt++)
        {
            Vector3 direction;
            if (attempt == 0)
            {
                direction = forward;
            }
            else
            {
                // Attempts 1 to 11 give 30° to 330°, so the 12 probes circle the forward direction
                // in 30° steps.
                float angle = attempt * 30f;
                direction = Quaternion.Euler(0f, angle, 0f) * forward;
            }

            Vector3 probe = from + direction * distance;

            NavMeshHit hit;
            if (NavMesh.SamplePosition(probe, out hit, sampleRadius, NavMesh.AllAreas))
            {
                point = hit.position;
                return true;
            }
        }

        for (int attempt = 0; attempt < 16; attempt++)
        {
            // 16 × 22.5° = 360°, a full circle around world forward. The doubled radius accepts
            // NavMesh farther from each probe.
            float angle = attempt * 22.5f;
            Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            Vector3 probe = from + direction * distance;

            NavMeshHit hit;
            if (NavMesh.SamplePosition(probe, out hit, sampleRadius * 2f, NavMesh.AllAreas))
            {
                point = hit.position;
                return true;
            }
        }

        NavMeshHit nearestHit;
        if (NavMesh.SamplePosition(from, out nearestHit, sampleRadius * 3f, NavMesh.AllAreas))
        {
            point = nearestHit.position;
            return true;
        }

        return false;
    }

    /// <summary>
    /// One enemy's redirection. Sprite and PreviousPlayer stay null for guards found in the second
    /// pass.
    /// </summary>
    private struct RedirectedEnemy
    {
        public SpriteEnemy Sprite;
        public Transform PreviousPlayer;
        public GuardAI Guard;
        public Transform PreviousTarget;
        public BrawlerMelee Brawler;
    }
}
