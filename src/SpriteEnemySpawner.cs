/*
 * Spawns Sprite enemies at a fixed interval, up to a cap on how many are alive. Start finds the
 * player by tag and keeps only the inspector points that lie on the NavMesh. It then spawns the
 * initial batch, and Update calls Spawn each time the interval elapses. Each Spawn picks a random
 * non-empty prefab. It tries one cached point first, then random points on a ring around the
 * player or the spawner. Spawned enemies are tracked in a list that shrinks through their OnDeath
 * event and a null sweep.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Простой спавн Sprite-врагов. На сцене нужны только Transform-точки и префабы в массиве "Виды".
/// </summary>
public class SpriteEnemySpawner : MonoBehaviour
{
    [Header("Точки")]
    [Tooltip("Пусто — враги появляются кольцом вокруг игрока. Берутся только точки на NavMesh.")]
    [SerializeField] private Transform[] points;

    [Header("Виды")]
    [Tooltip("Четыре префаба: Walker, Runner, Brute и летающий Flyer.")]
    [SerializeField] private SpriteEnemy[] kinds = new SpriteEnemy[4];

    /// <summary>
    /// Ring radius bounds around the player; RandomRingPoint swaps them if they are reversed.
    /// </summary>
    [SerializeField] private float ringMin = 8f;
    [SerializeField] private float ringMax = 14f;
    [SerializeField] private float navMeshSampleRadius = 4f;
    [SerializeField] private int spawnAttempts = 16;

    [Header("Темп")]
    [SerializeField] private int maxAlive = 6;
    [SerializeField] private float interval = 4f;
    [SerializeField] private bool spawnOnStart = true;
    [SerializeField] private int startCount = 2;

    /// <summary>
    /// Spawned enemies still counted against maxAlive.
    /// </summary>
    private readonly List<SpriteEnemy> _alive = new List<SpriteEnemy>();
    private readonly List<Transform> _navPoints = new List<Transform>();
    private Transform _player;
    private float _nextSpawn;

    private void Start()
    {
        GameObject p = GameObject.FindGameObjectWithTag("Player");
        if (p != null) _player = p.transform;
        CacheNavMeshPoints();

        if (spawnOnStart)
        {
            int n = Mathf.Max(0, startCount);
            // Each call still respects maxAlive, so a startCount above the cap spawns only up to
            // the cap.
            for (int i = 0; i < n; i++) Spawn();
        }

        _nextSpawn = Time.time + interval;
    }

    private void Update()
    {
        if (Time.time < _nextSpawn) return;
        // The timer advances even when Spawn does nothing, so a skipped spawn waits a full
        // interval before the next try.
        _nextSpawn = Time.time + interval;
        Spawn();
    }

    public void Spawn()
    {
        if (IsLevelClosed()) return;

        // Drops destroyed enemies whose OnDeath did not remove them, so they stop counting against
        // the cap.
        Prune();
        if (_alive.Count >= maxAlive) return;

        SpriteEnemy prefab = Pick();
        if (prefab == null) return;

        Vector3 pos;
        if (!TryPickNavMeshPoint(out pos)) return;

        SpriteEnemy enemy = Object.Instantiate(prefab, pos, Quaternion.identity);
        enemy.SetPlayer(_player);
        // The enemy unregisters itself from the live list when it dies.
        enemy.OnDeath += () => _alive.Remove(enemy);
        _alive.Add(enemy);
    }

    private void CacheNavMeshPoints()
    {
        _navPoints.Clear();
        if (points == null) return;

        for (int i = 0; i < points.Length; i++)
        {
            Transform point = points[i];
            if (point == null) continue;
            Vector3 onNav;
            // A point is kept only when its position samples onto the NavMesh within the sample
            // radius; the sampled position itself is not stored.
            if (TrySampleNavMesh(point.position, out onNav))
                _navPoints.Add(point);
            else
                Debug.LogWarning(name + ": точка спавна '" + point.name + "' не на NavMesh и будет пропущена.", point);
        }
    }

    private bool TryPickNavMeshPoint(out Vector3 position)
    {
        if (_navPoints.Count > 0)
        {
            // Only one random cached point is tried; if it no longer samples, the code falls back
            // to ring points.
            Transform point = _navPoints[Random.Range(0, _navPoints.Count)];
            if (point != null && TrySampleNavMesh(point.position, out position))
                return true;
        }

        // At least one ring attempt is made even when spawnAttempts is 0 or negative.
        int attempts = Mathf.Max(1, spawnAttempts);
        for (int i = 0; i < attempts; i++)
        {
            if (TrySampleNavMesh(RandomRingPoint(), out position))
                return true;
        }

        position = default;
        return false;
    }

    private Vector3 RandomRingPoint()
    {
        Vector3 center = _player != null ? _player.position : transform.position;
        // Normalizing a random in-circle vector gives a uniform direction; the rare near-zero
        // vector falls back to +X.
        Vector2 dir = Random.insideUnitCircle;
        if (dir.sqrMagnitude < 0.0001f)
            dir = Vector2.right;
        float dist = Random.Range(Mathf.Min(ringMin, ringMax), Mathf.Max(ringMin, ringMax));
        dir = dir.normalized * dist;
        // Maps the 2D offset onto the XZ plane, for example ringMin 8 and ringMax 14 give a point
        // 8 to 14 units away at the center's height.
        return center + new Vector3(dir.x, 0f, dir.y);
    }

    private bool TrySampleNavMesh(Vector3 candidate, out Vector3 position)
    {
        // The sample radius is at least 0.1.
        float radius = Mathf.Max(0.1f, navMeshSampleRadius);
        NavMeshHit hit;
        if (NavMesh.SamplePosition(candidate, out hit, radius, NavMesh.AllAreas))
        {
            position = hit.position;
            return true;
        }
        position = default;
        return false;
    }

    private SpriteEnemy Pick()
    {
        int total = 0;
        for (int i = 0; i < kinds.Length; i++)
            if (kinds[i] != null) total++;
        if (total == 0) return null;

        // Picks uniformly among non-null prefabs: with kinds [A, null, B, C] total is 3, and roll
        // 1 skips A, passes the null and returns B.
        int roll = Random.Range(0, total);
        for (int i = 0; i < kinds.Length; i++)
        {
            if (kinds[i] == null) continue;
            if (roll == 0) return kinds[i];
            roll--;
        }
        return null;
    }

    private void Prune()
    {
        for (int i = _alive.Count - 1; i >= 0; i--)
            if (_alive[i] == null) _alive.RemoveAt(i);
    }

    private static bool IsLevelClosed()
    {
        LevelManager level = LevelManager.Instance;
        return level != null && (level.IsGameOver || level.IsSuccessExit || level.IsFailedExit);
    }
}
