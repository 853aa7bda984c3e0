/*
 * Spawns caterpillars that fall to the ground through NpcGroundDrop while the player stands in a
 * trigger zone. BindTrigger puts a CaterpillarSpawnZone on the trigger collider, which reports
 * enters and exits. The first enter spawns at once. Update then spawns after each random interval
 * for as long as the overlap count stays above zero. Every path, including the static RequestSpawn
 * event, goes through TrySpawn, which caps live caterpillars and, if isLimited is set, the total
 * spawned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CaterpillarSpawner : MonoBehaviour
{
    [Header("Спавн")]
    [SerializeField] private int maxAlive = 3;
    [SerializeField] private float minSpawnInterval = 3f;
    [SerializeField] private float maxSpawnInterval = 8f;
    [SerializeField] private bool isLimited;
    [SerializeField] private int maxSpawned;
    [SerializeField] private GameObject caterpillarPrefab;
    [SerializeField] private Transform caterSpawn;
    [SerializeField] private Collider spawnTrigger;

    [Header("Падение")]
    [SerializeField] private float fallSpeed = 12f;
    [SerializeField] private float maxFallDistance = 80f;
    [SerializeField] private float spawnXAngle;
    [SerializeField] private LayerMask groundMask = ~0;

    /// <summary>
    /// Counts player colliders inside the trigger, because one player can bring several colliders.
    /// </summary>
    private int _playerOverlap;
    private float _nextSpawnTime;
    private int _spawnedCount;
    private readonly List<GameObject> _spawned = new List<GameObject>();

    /// <summary>
    /// Each enabled spawner subscribes, so one RequestSpawn call makes all of them try to spawn.
    /// </summary>
    public static event Action OnSpawnRequested;

    public static void RequestSpawn()
    {
        OnSpawnRequested?.Invoke();
    }

    private void Awake()
    {
        BindTrigger();
        // The trigger starts off matching this component's enabled state; when enabled, OnEnable
        // then switches it on as well.
        SetTriggerActive(enabled);
        _spawnedCount = 0;
    }

    private void OnEnable()
    {
        OnSpawnRequested += Spawn;
        SetTriggerActive(true);
    }

    private void OnDisable()
    {
        OnSpawnRequested -= Spawn;
        SetTriggerActive(false);
        // A switched-off trigger sends no exit, and it sends a fresh enter once it is on again.
        _playerOverlap = 0;
    }

    private void Update()
    {
        if (_playerOverlap <= 0)
            return;

        if (Time.time < _nextSpawnTime)
            return;

        TrySpawn();
        ScheduleNext();
    }

    public void NotifyPlayerEntered(Collider other)
    {
        if (!IsPlayer(other))
            return;

        bool wasEmpty = _playerOverlap <= 0;
        _playerOverlap++;

        // Only the collider that takes the count from zero to one spawns immediately.
        if (!wasEmpty)
            return;

        TrySpawn();
        ScheduleNext();
    }

    public void NotifyPlayerExited(Collider other)
    {
        if (!IsPlayer(other))
            return;

        // Clamped so an exit without a matching enter cannot push the count below zero.
        _playerOverlap = Mathf.Max(0, _playerOverlap - 1);
    }

    public void Spawn()
    {
        TrySpawn();
    }

    private void TrySpawn()
    {
        if (caterpillarPrefab == null || caterSpawn == null)
            return;

        // The total counts every attempt that reaches the spawn call, including one where
        // NpcGroundDrop.Spawn returned null.
        if (isLimited && _spawnedCount >= maxSpawned)
            return;
        // Mathf.Max keeps the cap at one or more, so a maxAlive of 0 still allows one caterpillar.
        if (CountAlive() >= Mathf.Max(1, maxAlive))
            return;

        Vector3 spawnPos = caterSpawn.position;
        // Only the spawn point's yaw is kept; pitch comes from spawnXAngle and roll is zero.
        Quaternion rot = Quaternion.Euler(spawnXAngle, caterSpawn.eulerAngles.y, 0f);
        GameObject go = NpcGroundDrop.Spawn(
            caterpillarPrefab,
            spawnPos,
            rot,
            fallSpeed,
            maxFallDistance,
            groundMask);

        if (go != null)
            _spawned.Add(go);

        _spawnedCount++;
    }

    private void ScheduleNext()
    {
        // Reversed inspector values still work, e.g. 8 and 3 give a range of 3 to 8 seconds.
        float min = Mathf.Min(minSpawnInterval, maxSpawnInterval);
        float max = Mathf.Max(minSpawnInterval, maxSpawnInterval);
        _nextSpawnTime = Time.time + UnityEngine.Random.Range(min, max);
    }

    private int CountAlive()
    {
        int alive = 0;
        // Walking backwards keeps indices valid while RemoveAt shrinks the list.
        for (int i = _spawned.Count - 1; i >= 0; i--)
        {
            var go = _spawned[i];
            // A destroyed GameObject compares equal to null in Unity, so destroyed entries are
            // pruned here.
            if (go == null)
            {
                _spawned.RemoveAt(i);
                continue;
            }

            // NPC Spider/Caterpillar делает Destroy после анимации смерти —
            // _isDead истинно, но объект может ещё жить. Не считаем его «живым» для лимита.
            var life = go.GetComponentInChildren<HandleEnemyLifeDeath>();
            if (life != null && life._isDead)
            {
                _spawned.RemoveAt(i);
                continue;
            }

            alive++;
        }

        return alive;
    }

    private void BindTrigger()
    {
        if (spawnTrigger == null)
        {
            // The fallback looks for a child of the root named "Spawn trigger".
            var namedTrigger = transform.root.Find("Spawn trigger");
            if (namedTrigger != null)
                spawnTrigger = namedTrigger.GetComponent<Collider>();
        }

        if (spawnTrigger == null)
            return;

        // The collider is forced to be a trigger so the zone receives OnTrigger callbacks.
        spawnTrigger.isTrigger = true;
        var zone = spawnTrigger.GetComponent<CaterpillarSpawnZone>();
        if (zone == null)
            zone = spawnTrigger.gameObject.AddComponent<CaterpillarSpawnZone>();

        zone.Bind(this);
    }

    private void SetTriggerActive(bool active)
    {
        if (spawnTrigger != null)
            spawnTrigger.enabled = active;
    }

    private static bool IsPlayer(Collider other)
    {
        // Either the collider itself or its hierarchy root must carry the Player tag.
        return other.CompareTag("Player")
            || (other.transform.root != null && other.transform.root.CompareTag("Player"));
    }
}
