/*
 * Drives a flying Sprite enemy that keeps its distance and shoots rather than closing to melee.
 * Awake marks the SpriteEnemy as custom-moved and fills in a missing bullet spawn and block mask.
 * Update re-plans movement every repositionInterval and tries to shoot on every frame. Plan
 * retreats when too close, holds when in range with a clear line, and approaches when out of
 * range. Otherwise it steps sideways to find a line of fire. All distances are horizontal,
 * measured from the NavMesh agent's nextPosition.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Летающий Sprite-враг: стоит дистанцию и стреляет. Не бежит в рукопашку.
/// </summary>
[RequireComponent(typeof(SpriteEnemy))]
public class SpriteFlyer : MonoBehaviour
{
    [Header("Дистанция")]
    [Tooltip("Ближе этой дистанции летающий не подходит.")]
    [SerializeField] private float minDistance = 8f;
    [SerializeField] private float fireRange = 18f;
    [SerializeField] private float repositionInterval = 0.35f;

    [Header("Стрельба")]
    [SerializeField] private Transform bulletSpawn;
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private float fireInterval = 1.1f;
    [SerializeField] private float shotSpeed = 28f;
    [SerializeField] private LayerMask blockMask;

    private SpriteEnemy _enemy;
    private NavMeshAgent _agent;
    private float _nextPlan;
    private float _nextShot;

    private void Awake()
    {
        _enemy = GetComponent<SpriteEnemy>();
        _agent = GetComponent<NavMeshAgent>();
        // Update sets this flag again each frame as well.
        _enemy.HasCustomMove = true;

        if (bulletSpawn == null)
            bulletSpawn = SpriteEnemyFire.FindBulletSpawn(transform);

        // An empty inspector mask is replaced with the default blocking mask.
        if (blockMask.value == 0)
            blockMask = SpriteEnemyFire.DefaultBlockMask();
    }

    private void Update()
    {
        if (_enemy == null || _enemy.IsDead) return;
        // The agent is re-read from the SpriteEnemy each frame rather than trusting the one cached
        // in Awake.
        _agent = _enemy.Agent;
        if (_agent == null || !_agent.enabled) return;
        _enemy.HasCustomMove = true;

        Transform player = _enemy.TargetPlayer;
        if (player == null) return;

        // No planning or shooting while an attack is in progress.
        if (_enemy.IsAttacking) return;

        if (Time.time >= _nextPlan)
        {
            _nextPlan = Time.time + repositionInterval;
            Plan(player);
        }

        TryShoot(player);
    }

    private void Plan(Transform player)
    {
        Vector3 pos = _agent.nextPosition;
        float dist = HorizontalDistance(pos, player.position);
        // With minDistance 8 and fireRange 18: keepAway is 8, shootRadius 18; at distance 5 it
        // retreats, at 12 with a clear line it holds, at 25 it approaches, at 12 without a clear
        // line it side-steps.
        float keepAway = Mathf.Max(0.5f, minDistance);
        // The shoot radius is kept at least 0.5 beyond keepAway, so a valid holding band exists
        // even if fireRange is set too low.
        float shootRadius = Mathf.Max(keepAway + 0.5f, fireRange);

        if (dist < keepAway)
        {
            _enemy.SetMoveTarget(AwayPoint(pos, player.position, keepAway));
            return;
        }

        Vector3 eye = Eye(pos);
        Vector3 aim = SpriteEnemyFire.AimPoint(player);
        bool canShootNow = SpriteEnemyFire.HasClearShot(eye, aim, transform, blockMask);

        if (dist <= shootRadius && canShootNow)
        {
            _enemy.HoldPosition();
            return;
        }

        // Не рубит в рукопашку, но подходит, чтобы стрелять при чистой линии огня.
        if (dist > shootRadius)
            _enemy.SetMoveTarget(ApproachPoint(pos, player.position, keepAway));
        else
            _enemy.SetMoveTarget(SideStep(pos, player.position, keepAway));
    }

    private void TryShoot(Transform player)
    {
        if (Time.time < _nextShot || bulletPrefab == null) return;

        Vector3 pos = _agent.nextPosition;
        float dist = HorizontalDistance(pos, player.position);
        // Uses the raw minDistance but Plan's clamped shoot radius; with 8 and 18 shots are allowed
        // from 6.8 to 18 units, so slight drift inside keepAway still fires.
        if (dist > Mathf.Max(Mathf.Max(0.5f, minDistance) + 0.5f, fireRange) || dist < minDistance * 0.85f) return;

        Vector3 eye = Eye(pos);
        Vector3 aim = SpriteEnemyFire.AimPoint(player);
        if (!SpriteEnemyFire.HasClearShot(eye, aim, transform, blockMask)) return;

        Vector3 dir = aim - eye;
        // Without a bullet spawn the eye sits inside the body, so the shot starts 0.45 units
        // forward.
        float spawnOffset = bulletSpawn != null ? 0f : 0.45f;
        if (!SpriteEnemyFire.Fire(_enemy, bulletPrefab, eye, dir, shotSpeed, spawnOffset)) return;

        // The cooldown is set only when Fire succeeds, so a rejected shot can be retried on the
        // next frame.
        _nextShot = Time.time + fireInterval;
    }

    private Vector3 Eye(Vector3 navMeshPoint)
    {
        if (bulletSpawn != null) return bulletSpawn.position;
        float offset = _agent != null ? _agent.baseOffset : 0f;
        // Lifts the eye 0.2 units above the agent's base offset from the NavMesh point.
        return navMeshPoint + Vector3.up * (offset + 0.2f);
    }

    private Vector3 AwayPoint(Vector3 from, Vector3 player, float keepAway)
    {
        Vector3 away = from - player;
        away.y = 0f;
        // When the flyer is almost on top of the player, it retreats along its own forward
        // direction.
        if (away.sqrMagnitude < 0.01f) away = transform.forward;
        away.y = 0f;
        // Sits keepAway from the player on the line through the flyer, snapped to the NavMesh
        // within 5 units when possible.
        Vector3 candidate = player + away.normalized * keepAway;

        NavMeshHit hit;
        if (NavMesh.SamplePosition(candidate, out hit, 5f, _agent.areaMask))
            return hit.position;
        return candidate;
    }

    /// <summary>Точка на дистанции keepAway от игрока на NavMesh, без рубки.</summary>
    private Vector3 ApproachPoint(Vector3 from, Vector3 player, float keepAway)
    {
        Vector3 toPlayer = player - from;
        toPlayer.y = 0f;
        if (toPlayer.sqrMagnitude < 0.01f) return from;
        toPlayer = toPlayer.normalized;
        // Stops keepAway short of the player along the approach line, so the flyer never heads
        // straight into melee range.
        Vector3 candidate = player - toPlayer * keepAway;

        NavMeshHit hit;
        if (NavMesh.SamplePosition(candidate, out hit, 5f, _agent.areaMask))
            return hit.position;
        return candidate;
    }

    private Vector3 SideStep(Vector3 from, Vector3 player, float keepAway)
    {
        Vector3 away = from - player;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = transform.right;
        // Perpendicular to the away direction; with the player at the origin, the flyer at
        // (10,0,0) and keepAway 8, the candidate is (8,0,-3) or (8,0,3).
        Vector3 side = Vector3.Cross(Vector3.up, away.normalized);
        if (Random.value < 0.5f) side = -side;

        Vector3 candidate = player + away.normalized * keepAway + side * 3f;
        NavMeshHit hit;
        if (NavMesh.SamplePosition(candidate, out hit, 5f, _agent.areaMask))
            return hit.position;
        // Falls back to a plain retreat point when the side point has no NavMesh nearby.
        return AwayPoint(from, player, keepAway);
    }

    /// <summary>
    /// Ignores height, so the flyer's altitude does not count toward range checks.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }
}
