/*
 * Works as a one-shot alarm: the first Press spawns guards and sets each to chase the player, who
 * is found through an FPSInputs object or the Player tag. Guards go to the configured spawn
 * points, or to a ring around the button when none are set. Each position is snapped onto the
 * NavMesh when a point lies within 3 units.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class GuardAlarmButton : MonoBehaviour
{
    [Header("Спавн охранников")]
    [SerializeField] private GameObject guardPrefab;
    [SerializeField] private List<Transform> spawnPoints = new List<Transform>();
    [SerializeField] private int spawnCount = 2;
    [SerializeField] private float spawnRadius = 2f;

    private bool _pressed;

    public bool IsPressed { get { return _pressed; } }

    public void Press()
    {
        if (_pressed) return;
        _pressed = true;
        SpawnGuards();
    }

    private void SpawnGuards()
    {
        if (guardPrefab == null)
        {
            Debug.LogWarning("GuardAlarmButton: не назначен префаб охранника.");
            return;
        }

        // A non-empty spawnPoints list sets the count on its own, one guard per entry; spawnCount
        // is used only when the list is empty, with a minimum of one.
        int count = spawnPoints != null && spawnPoints.Count > 0 ? spawnPoints.Count : Mathf.Max(1, spawnCount);
        Transform player = FindPlayer();
        for (int i = 0; i < count; i++)
        {
            GetSpawnPose(i, count, out Vector3 position, out Quaternion rotation);
            GameObject instance = Instantiate(guardPrefab, position, rotation);
            SendToPlayer(instance, player);
            // Repeats the hand-off one frame later, after Unity has run Start on the new instance,
            // so the chase settings land after any startup code on the guard.
            StartCoroutine(SendToPlayerNextFrame(instance, player));
        }
    }

    private IEnumerator SendToPlayerNextFrame(GameObject instance, Transform player)
    {
        yield return null;
        SendToPlayer(instance, player);
    }

    private void SendToPlayer(GameObject instance, Transform player)
    {
        // Skips instances destroyed during the wait, and does nothing when no player was found.
        if (instance == null || player == null) return;

        GuardAI guard = instance.GetComponent<GuardAI>();
        if (guard == null) guard = instance.GetComponentInChildren<GuardAI>(true);
        if (guard == null) return;

        guard.SetPatrolPath(null);
        guard.IsNeutral = false;
        guard.SetCurrentTarget(player);
        guard.BeginChase(player.position);
        guard._playerNoticedInArea = true;

        NavMeshAgent agent = guard.agent != null ? guard.agent : instance.GetComponent<NavMeshAgent>();
        if (agent != null && agent.enabled && agent.isOnNavMesh)
            agent.SetDestination(player.position);
    }

    private static Transform FindPlayer()
    {
        FPSInputs fps = FindObjectOfType<FPSInputs>(true);
        if (fps != null) return fps.transform;

        GameObject byTag = GameObject.FindGameObjectWithTag("Player");
        return byTag != null ? byTag.transform : null;
    }

    private void GetSpawnPose(int index, int count, out Vector3 position, out Quaternion rotation)
    {
        if (spawnPoints != null && index < spawnPoints.Count && spawnPoints[index] != null)
        {
            position = spawnPoints[index].position;
            rotation = spawnPoints[index].rotation;
        }
        else
        {
            // Null entries also fall back to the ring. Example: count 2 and radius 2 give angles 0
            // and 180 degrees, placing guards 2 units either side along x, each turned to face the
            // button.
            float angle = count <= 1 ? 0f : (360f / count) * index * Mathf.Deg2Rad;
            position = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spawnRadius;
            rotation = Quaternion.LookRotation(transform.position - position);
        }

        // If no NavMesh point lies within 3 units, the raw position is kept.
        if (NavMesh.SamplePosition(position, out NavMeshHit navHit, 3f, NavMesh.AllAreas))
            position = navHit.position;
    }
}
