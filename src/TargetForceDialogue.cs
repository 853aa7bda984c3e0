/*
 * Makes a guard marked as target walk up to the player after seeing them and open its dialogue
 * itself. Update gates on GuardAI state, starts the approach once and steers the agent toward the
 * player each frame. Within stopDistance it stops the agent, turns the guard and the camera, and
 * forces the dialogue open. HoldPatrol is held true from the start of the approach until that
 * dialogue ends.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Цель подходит к игроку и сама начинает диалог (без нажатия E).
/// </summary>
public class TargetForceDialogue : MonoBehaviour
{
    [SerializeField] float stopDistance = 2.2f;
    [SerializeField] float approachSpeed = 8f;

    GuardAI _guard;
    NPCDialogue _dialogue;
    bool _approaching;
    bool _talkStarted;

    void Awake()
    {
        _guard = GetComponent<GuardAI>();
        _dialogue = GetComponent<NPCDialogue>();
        if (_dialogue == null) _dialogue = GetComponentInChildren<NPCDialogue>(true);
    }

    void Update()
    {
        if (_talkStarted || _guard == null || !_guard.IsTarget || _dialogue == null)
            return;
        if (_guard.IsFleeing) return;

        if (_dialogue.IsDialogueOpen) return;
        // HoldPatrol set elsewhere blocks starting an approach, but one already begun continues
        // because this component set the flag itself.
        if (_guard.HoldPatrol && !_approaching) return;
        if (!_approaching)
        {
            if (!_guard.isTargetVisible || !IsPlayer(_guard.currentTarget)) return;
            BeginApproach();
        }

        if (!MoveCloser()) return;
        StartForcedTalk();
    }

    void BeginApproach()
    {
        _approaching = true;
        _guard.HoldPatrol = true;

        NavMeshAgent agent = _guard.agent;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
        agent.isStopped = false;
        agent.updateRotation = true;
        agent.speed = approachSpeed;
    }

    bool MoveCloser()
    {
        Transform player = _guard.currentTarget;
        if (!IsPlayer(player)) player = FindPlayer();
        if (player == null) return false;

        Vector3 diff = player.position - transform.position;
        diff.y = 0f;
        // Squared flat distance avoids a square root: with 2.2 the player must be within 4.84
        // squared units.
        if (diff.sqrMagnitude <= stopDistance * stopDistance)
            return true;

        NavMeshAgent agent = _guard.agent;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = false;
            agent.speed = approachSpeed;
            // The destination is reset every frame so the guard follows a moving player.
            agent.SetDestination(player.position);
        }

        return false;
    }

    void StartForcedTalk()
    {
        NavMeshAgent agent = _guard.agent;
        if (agent != null && agent.enabled)
        {
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
            agent.updateRotation = false;
        }

        Transform player = IsPlayer(_guard.currentTarget) ? _guard.currentTarget : FindPlayer();
        if (player != null) Face(player);

        PlayerCamera cam = FindObjectOfType<PlayerCamera>();
        // 1.5 units above the pivot aims the camera at roughly head height.
        if (cam != null)
            cam.LookAt(transform.position + Vector3.up * 1.5f);

        // If the dialogue refuses to start, _talkStarted stays false and the next Update, still in
        // range, tries again.
        if (!_dialogue.ForceStartDialogue()) return;

        _talkStarted = true;
        _dialogue.OnDialogueEnded += ReleaseAfterTalk;
    }

    void ReleaseAfterTalk()
    {
        // Unsubscribing here makes the release run once per forced talk.
        _dialogue.OnDialogueEnded -= ReleaseAfterTalk;
        _guard.HoldPatrol = false;

        NavMeshAgent agent = _guard.agent;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.updateRotation = true;
            agent.isStopped = false;
        }
    }

    void Face(Transform player)
    {
        Vector3 to = player.position - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude < 0.0001f) return;
        transform.rotation = Quaternion.LookRotation(to.normalized);
    }

    static bool IsPlayer(Transform target)
    {
        if (target == null) return false;
        if (target.CompareTag("Player") || target.root.CompareTag("Player"))
            return true;
        // Falls back to the input component so an untagged player object is still recognised.
        return target.GetComponentInParent<FPSInputs>() != null;
    }

    static Transform FindPlayer()
    {
        FPSInputs fps = FindObjectOfType<FPSInputs>();
        return fps != null ? fps.transform : null;
    }
}
