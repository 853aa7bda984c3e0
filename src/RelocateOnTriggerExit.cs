/*
 * Moves an NPC to a new relocation point when the player leaves its trigger, but only if a
 * dialogue on the NPC has ended since the last move. The NPCDialogue end event sets a flag, and
 * the player's exit reads and clears it. The NPC then goes to the point nearest the player other
 * than the one it stands at, with its transform and any enabled NavMeshAgents moved there. Last,
 * the dialogue gets a new random default stage from laterStageIds.
 */
using UnityEngine;
using UnityEngine.AI;
using System.Collections.Generic;

public class RelocateOnTriggerExit : MonoBehaviour
{
    [Header("Зона перемещения")]
    public List<Transform> relocationPoints;
    [Header("Диалог")]
    [SerializeField] NPCDialogue dialogue;
    [SerializeField] int[] laterStageIds;
    [Header("Тег игрока")]
    [SerializeField] string playerTag = "Player";
    [Header("Проверка")]
    [SerializeField] float switchBias = 3f;
    /// <summary>
    /// Radius within which the NPC counts as standing on a point while lastPoint is not yet known.
    /// </summary>
    [SerializeField] float arriveSnapDistance = 0.5f;

    /// <summary>
    /// Point of the last successful move; once set, FindCurrentPoint returns it without measuring.
    /// </summary>
    Transform lastPoint;
    bool _talkedHere;

    void Awake()
    {
        if (dialogue == null) dialogue = GetComponentInChildren<NPCDialogue>(true);
    }

    void OnEnable()
    {
        if (dialogue == null) dialogue = GetComponentInChildren<NPCDialogue>(true);
        // OnDisable removes this handler, so disabling and re-enabling does not subscribe it
        // twice.
        if (dialogue != null) dialogue.OnDialogueEnded += OnDialogueEnded;
    }

    void OnDisable()
    {
        if (dialogue != null) dialogue.OnDialogueEnded -= OnDialogueEnded;
    }

    void OnDialogueEnded()
    {
        _talkedHere = true;
    }

    void OnTriggerExit(Collider other)
    {
        if (!IsPlayer(other)) return;
        // Только после разговора — если вышел без разговора, остаётся на месте
        if (!_talkedHere) return;
        RelocateNPC(PlayerPosition(other));
        // The flag is cleared even when no move happened, so the next exit again needs a finished
        // dialogue.
        _talkedHere = false;
        ApplyRandomStage();
    }

    void RelocateNPC(Vector3 playerPosition)
    {
        if (relocationPoints == null || relocationPoints.Count == 0)
        {
            Debug.LogWarning("Добавьте точки в список relocationPoints!");
            return;
        }

        Transform current = FindCurrentPoint();
        Transform target = FindNearestToPlayer(playerPosition, current);
        // Target is null when every other point is null or the list holds only the current point,
        // and then the NPC stays put.
        if (target == null || target == current) return;

        transform.position = target.position;
        transform.rotation = target.rotation;

        // Телепорт сразу на navmesh — иначе остаётся в старой локации
        foreach (NavMeshAgent agent in GetComponentsInChildren<NavMeshAgent>(true))
        {
            if (agent != null && agent.enabled)
                agent.Warp(target.position);
        }

        lastPoint = target;
    }

    Transform FindNearestToPlayer(Vector3 playerPosition, Transform skip)
    {
        Transform nearest = null;
        float minDistance = float.PositiveInfinity;

        for (int i = 0; i < relocationPoints.Count; i++)
        {
            Transform point = relocationPoints[i];
            if (point == null || point == skip) continue;
            float distance = Vector3.Distance(playerPosition, point.position);
            // Using >= keeps the first of equally distant points.
            if (distance >= minDistance) continue;
            minDistance = distance;
            nearest = point;
        }

        // The bias check below runs only when no point was skipped and a previous point exists
        // that is not already the nearest.
        if (nearest == null || lastPoint == null || nearest == lastPoint || skip != null)
            return nearest;

        // Без смены телепорта: пока следующая точка не «намного» ближе к игроку
        float playerDistanceToLast = Vector3.Distance(playerPosition, lastPoint.position);
        // Example: nearest 5 units away, lastPoint 7, bias 3: 5 + 3 = 8 >= 7, so lastPoint is
        // kept; with lastPoint 9 away the nearest wins.
        if (minDistance + switchBias >= playerDistanceToLast)
            return lastPoint;

        return nearest;
    }

    /// <summary>Где точка реально сейчас — belief + геометрия NPC.</summary>
    Transform FindCurrentPoint()
    {
        if (lastPoint != null) return lastPoint;

        Transform current = null;
        // Starting at arriveSnapDistance means points farther than that are never chosen, so null
        // comes back when the NPC is off every point.
        float bestDist = arriveSnapDistance;
        for (int i = 0; i < relocationPoints.Count; i++)
        {
            Transform point = relocationPoints[i];
            if (point == null) continue;
            float dist = Vector3.Distance(transform.position, point.position);
            // Ties pass the > test, so the later of equally close points wins.
            if (dist > bestDist) continue;
            bestDist = dist;
            current = point;
        }

        return current;
    }

    Vector3 PlayerPosition(Collider other)
    {
        // Uses the root position when the root carries the player tag, since the collider may sit
        // on a child offset from it.
        if (other.transform.root != null && other.transform.root.CompareTag(playerTag))
            return other.transform.root.position;
        return other.transform.position;
    }

    void ApplyRandomStage()
    {
        if (dialogue == null || laterStageIds == null || laterStageIds.Length == 0) return;

        int stageId = laterStageIds[Random.Range(0, laterStageIds.Length)];
        if (laterStageIds.Length > 1)
        {
            // Up to 8 redraws try to avoid keeping the current default stage; after that the last
            // draw is used even if it matches. With a single id no redraw is tried.
            for (int attempt = 0; attempt < 8 && stageId == dialogue.defaultStageID; attempt++)
                stageId = laterStageIds[Random.Range(0, laterStageIds.Length)];
        }

        dialogue.defaultStageID = stageId;
    }

    bool IsPlayer(Collider other)
    {
        if (other.CompareTag(playerTag)) return true;
        return other.transform.root != null && other.transform.root.CompareTag(playerTag);
    }
}
