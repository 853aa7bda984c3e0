/*
 * Keeps an NPC standing on whichever of a set of spots is nearest the player, moving it by
 * teleport rather than walking. Update polls on an interval and moves only when no dialogue is
 * open, the player is farther than stayNearPlayerDistance, and the best spot differs from where
 * the NPC stands. switchBias keeps it from flipping between spots at similar distances. When the
 * linked NPCDialogue ends, the NPC jumps to the nearest other spot, and the spot it left stays
 * excluded until the player moves away from it. LateUpdate turns the NPC toward the player.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class NpcPlayerNearestTeleport : MonoBehaviour
{
    [Header("Точки")]
    [SerializeField] private List<Transform> points;

    [Header("Проверка")]
    [SerializeField] private float checkInterval = 0.5f;
    /// <summary>
    /// Also the distance the player must move away from the excluded spot before that spot is
    /// allowed again.
    /// </summary>
    [SerializeField] private float stayNearPlayerDistance = 10f;
    /// <summary>
    /// A new spot must be this many units closer to the player than the current one before the NPC
    /// switches.
    /// </summary>
    [SerializeField] private float switchBias = 3f;
    /// <summary>
    /// Counts as already at a spot within this distance, which avoids needless teleports.
    /// </summary>
    [SerializeField] private float arriveSnapDistance = 0.5f;

    [Header("Поворот")]
    [SerializeField] private float turnSpeed = 8f;

    private NPCDialogue _dialogue;
    private NavMeshAgent _agent;
    private Rigidbody _body;

    private Transform _player;
    private Transform _currentPoint;
    /// <summary>
    /// The spot left after the last dialogue; searches skip it until ClearExclusionIfPlayerLeft
    /// releases it.
    /// </summary>
    private Transform _excludedPoint;
    private float _nextCheckTime;

    private void Awake()
    {
        ResolveDialogue();
        _agent = GetComponent<NavMeshAgent>();
        _body = GetComponent<Rigidbody>();
    }

    private void OnEnable()
    {
        ResolveDialogue();
        if (_dialogue != null)
        {
            // Subscribed here and removed in OnDisable, so a disabled NPC does not react when a
            // dialogue ends.
            _dialogue.OnDialogueEnded += HandleDialogueEnded;
        }

        // Forced placement ignores how close the player already is.
        TeleportToNearest(true);
    }

    private void OnDisable()
    {
        if (_dialogue != null)
        {
            _dialogue.OnDialogueEnded -= HandleDialogueEnded;
        }
    }

    private void Update()
    {
        if (Time.time < _nextCheckTime)
        {
            return;
        }

        // A floor of 0.05 s keeps a zero or negative interval from checking every frame.
        _nextCheckTime = Time.time + Mathf.Max(0.05f, checkInterval);
        ClearExclusionIfPlayerLeft();
        TeleportToNearest(false);
    }

    private void LateUpdate()
    {
        FacePlayer(false);
    }

    private void HandleDialogueEnded()
    {
        // Skipping the current spot means the target is the nearest other spot; with only one
        // spot, nothing happens.
        Transform target = FindNearestToPlayer(GetPlayerPosition(), _currentPoint);
        if (target == null)
        {
            return;
        }

        // The spot being left becomes excluded before the move, so the next polls do not send the
        // NPC straight back.
        _excludedPoint = _currentPoint;
        TeleportTo(target);
        FacePlayer(true);
    }

    private void TeleportToNearest(bool force)
    {
        if (_dialogue != null && _dialogue.IsDialogueOpen)
        {
            return;
        }

        Transform target = FindNearestToPlayer(GetPlayerPosition(), _excludedPoint);
        if (target == null)
        {
            return;
        }

        if (!force)
        {
            if (HasPlayer() &&
                Vector3.Distance(transform.position, _player.position) <= stayNearPlayerDistance)
            {
                return;
            }

            if (IsAlreadyAt(target))
            {
                return;
            }
        }
        else if (IsAlreadyAt(target))
        {
            // When forced and already in place, the spot is only recorded so that later bias
            // comparisons have a current spot.
            _currentPoint = target;
            return;
        }

        TeleportTo(target);
        FacePlayer(true);
    }

    private Transform FindNearestToPlayer(Vector3 playerPosition, Transform skip)
    {
        if (points == null || points.Count == 0)
        {
            return null;
        }

        Transform best = null;
        float bestDist = float.PositiveInfinity;

        for (int i = 0; i < points.Count; i++)
        {
            Transform point = points[i];
            if (point == null || point == skip)
            {
                continue;
            }

            float dist = Vector3.Distance(playerPosition, point.position);
            if (dist >= bestDist)
            {
                continue;
            }

            bestDist = dist;
            best = point;
        }

        // Whenever a spot is skipped, the bias is bypassed and the nearest remaining spot wins
        // outright.
        if (best == null || _currentPoint == null || best == _currentPoint || skip != null)
        {
            return best;
        }

        float currentDist = Vector3.Distance(playerPosition, _currentPoint.position);
        // Example with bias 3: best 4 and current 8 gives 7 < 8, so it switches; best 4 and
        // current 6 gives 7 < 6, so it stays.
        return bestDist + switchBias < currentDist ? best : _currentPoint;
    }

    private void ClearExclusionIfPlayerLeft()
    {
        if (_excludedPoint == null || !HasPlayer())
        {
            return;
        }

        if (Vector3.Distance(_player.position, _excludedPoint.position) > stayNearPlayerDistance)
        {
            _excludedPoint = null;
        }
    }

    private bool IsAlreadyAt(Transform point)
    {
        if (point == null)
        {
            return false;
        }

        return Vector3.Distance(transform.position, point.position) <= arriveSnapDistance;
    }

    private void TeleportTo(Transform point)
    {
        if (_agent != null && _agent.enabled)
        {
            // Warp moves the agent without pathing; the transform and rigidbody are then set to
            // the same position.
            _agent.Warp(point.position);
        }

        transform.position = point.position;
        if (_body != null)
        {
            _body.position = point.position;
        }

        _currentPoint = point;
    }

    private void FacePlayer(bool snap)
    {
        if (!HasPlayer())
        {
            return;
        }

        Vector3 direction = _player.position - transform.position;
        direction.y = 0f;
        // If the player is directly above or at the NPC, there is no horizontal direction to face,
        // so rotation is left unchanged.
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Quaternion target = Quaternion.LookRotation(direction);
        // The blend 1 - e^(-turnSpeed·dt) makes turning independent of frame rate; at speed 8 and
        // 60 fps, each frame covers about 12.5% of the remaining angle.
        Quaternion rotation = snap || turnSpeed <= 0f
            ? target
            : Quaternion.Slerp(transform.rotation, target, 1f - Mathf.Exp(-turnSpeed * Time.deltaTime));

        transform.rotation = rotation;
        if (_body != null)
        {
            _body.rotation = rotation;
        }
    }

    private void ResolveDialogue()
    {
        if (_dialogue != null)
        {
            return;
        }

        _dialogue = GetComponent<NPCDialogue>();
        if (_dialogue == null)
        {
            _dialogue = GetComponentInChildren<NPCDialogue>(true);
        }
    }

    private Vector3 GetPlayerPosition()
    {
        // Without a player, the NPC's own position is used, so spots are ranked by distance from
        // the NPC.
        return HasPlayer() ? _player.position : transform.position;
    }

    private bool HasPlayer()
    {
        if (_player != null)
        {
            return true;
        }

        // Searches by tag on each call until a player is found, and then caches that transform.
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        if (player == null)
        {
            return false;
        }

        _player = player.transform;
        return true;
    }
}
