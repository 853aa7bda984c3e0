/*
 * Spawns an NPC and lowers it at a fixed speed onto the ground beneath it before its AI runs.
 * Spawn raises a static flag around Instantiate so the new instance's Awake switches the AI off at
 * once; Begin then records the start height and feet offset and starts a single falling coroutine.
 * Each frame the coroutine looks for ground with a physics raycast, falling back to NavMesh
 * sampling, and moves down until the pivot reaches that height or the fall limit. It then turns
 * the agent, GuardAI, behaviour executor, vision and NPCAnimator back on, warping the agent onto
 * the NavMesh.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AI;

public class NpcGroundDrop : MonoBehaviour
{
    /// <summary>
    /// True only inside Spawn's Instantiate call, where the new instance's Awake runs; instances
    /// created elsewhere keep their AI on in Awake.
    /// </summary>
    public static bool SuppressAiOnAwake;

    private float _fallSpeed;
    private float _maxFallDistance;
    private LayerMask _groundMask;
    private float _startY;
    private float _feetOffset;
    private bool _flattenUprightOnLand;
    /// <summary>
    /// Guards the coroutine: a second Begin during a fall updates the settings and start height but
    /// does not start another loop.
    /// </summary>
    private bool _falling;

    private void Awake()
    {
        if (SuppressAiOnAwake)
        {
            SetAiEnabled(false);
        }
    }

    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, float fallSpeed, float maxFallDistance, LayerMask groundMask, bool flattenUprightOnLand = false)
    {
        SuppressAiOnAwake = true;
        GameObject npc = Instantiate(prefab, position, rotation);
        SuppressAiOnAwake = false;

        // A prefab without this component gets it here, after the flag is cleared, so Begin is
        // what switches its AI off.
        NpcGroundDrop drop = npc.GetComponent<NpcGroundDrop>();
        if (drop == null)
        {
            drop = npc.AddComponent<NpcGroundDrop>();
        }

        drop.Begin(fallSpeed, maxFallDistance, groundMask, flattenUprightOnLand);
        return npc;
    }

    public void Begin(float fallSpeed, float maxFallDistance, LayerMask groundMask, bool flattenUprightOnLand = false)
    {
        _fallSpeed = fallSpeed;
        _maxFallDistance = maxFallDistance;
        _groundMask = groundMask;
        _flattenUprightOnLand = flattenUprightOnLand;
        _startY = transform.position.y;
        _feetOffset = MeasureFeetOffset();
        SetAiEnabled(false);
        KeepUpright();

        if (_falling)
        {
            return;
        }

        _falling = true;
        StartCoroutine(FallThenActivate());
    }

    private IEnumerator FallThenActivate()
    {
        // Runs while the pivot is less than _maxFallDistance below the start: starting at y 10
        // with a limit of 5, the loop stops once y reaches 5.
        while (transform.position.y - _startY > -_maxFallDistance)
        {
            // Measured again each frame because rotation changes where the collider bottom lies.
            _feetOffset = MeasureFeetOffset();

            if (TryGetAnyLandingY(out float landingY) == false)
            {
                MoveDown(_fallSpeed * Time.deltaTime);
                KeepUpright();
                yield return null;
                continue;
            }

            // landingY already includes the feet offset, so gap is how far the pivot is above its
            // resting height.
            float gap = transform.position.y - landingY;
            if (gap <= 0.01f)
            {
                SnapY(landingY);
                break;
            }

            // Clamped to the gap so the body does not overshoot: a speed of 6 at 0.02 s gives
            // 0.12, but a 0.05 gap moves only 0.05.
            float step = Mathf.Min(_fallSpeed * Time.deltaTime, gap);
            MoveDown(step);
            KeepUpright();
            yield return null;
        }

        if (_flattenUprightOnLand)
        {
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        }
        // Measured again after flattening, since the rotation can move the collider bottom.
        _feetOffset = MeasureFeetOffset();

        // Ground found below the fall limit is not snapped to.
        if (TryGetAnyLandingY(out float finalY) && finalY >= _startY - _maxFallDistance)
        {
            SnapY(finalY);
        }

        // The AI comes back on even when no ground was found and the limit ended the fall.
        SetAiEnabled(true);
        _falling = false;
    }

    private void MoveDown(float distance)
    {
        Vector3 pos = transform.position;
        pos.y -= distance;
        transform.position = pos;
    }

    private void SnapY(float y)
    {
        Vector3 pos = transform.position;
        pos.y = y;
        transform.position = pos;
    }

    /// <summary>Keeps facing only around Y so the body cannot flip and sink underground.</summary>
    private void KeepUpright()
    {
        if (!_flattenUprightOnLand)
        {
            return;
        }

        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
    }

    private bool TryGetAnyLandingY(out float landingY)
    {
        if (TryGetLandingY(out landingY))
        {
            return true;
        }

        return TryGetNavMeshLandingY(out landingY);
    }

    private bool TryGetLandingY(out float landingY)
    {
        landingY = 0f;
        // Starts 0.25 above the pivot so ground the pivot has slightly sunk into is still hit. The
        // range covers the fall limit, the feet offset and a 1 unit margin, so a limit of 5 and an
        // offset of 1 give 7.
        Vector3 origin = transform.position + Vector3.up * 0.25f;
        float rayDistance = _maxFallDistance + Mathf.Abs(_feetOffset) + 1f;
        // An empty mask means all layers.
        int mask = _groundMask.value == 0 ? ~0 : _groundMask;

        RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, rayDistance, mask, QueryTriggerInteraction.Ignore);
        float closest = float.MaxValue;
        bool found = false;

        foreach (RaycastHit hit in hits)
        {
            // The NPC's own colliders are skipped, and the nearest remaining hit is kept because
            // RaycastAll returns hits in no guaranteed order.
            if (hit.transform == transform || hit.transform.IsChildOf(transform))
            {
                continue;
            }

            if (hit.distance >= closest)
            {
                continue;
            }

            closest = hit.distance;
            landingY = hit.point.y;
            found = true;
        }

        if (!found)
        {
            return false;
        }

        // Raises the target so the pivot sits one feet offset above the surface.
        landingY += _feetOffset;
        return true;
    }

    private bool TryGetNavMeshLandingY(out float landingY)
    {
        landingY = 0f;
        Vector3 probe = transform.position;
        // Samples every 2 units down to searchHeight, which is at least 2, with a 2 unit radius,
        // so a limit of 5 probes at 0, 2 and 4. A point more than 0.5 above the pivot is rejected,
        // so it is not taken as ground below.
        float searchHeight = Mathf.Max(2f, _maxFallDistance);

        for (float dist = 0f; dist <= searchHeight; dist += 2f)
        {
            if (NavMesh.SamplePosition(probe + Vector3.down * dist, out NavMeshHit hit, 2f, NavMesh.AllAreas) == false)
            {
                continue;
            }

            if (hit.position.y > probe.y + 0.5f)
            {
                continue;
            }

            landingY = hit.position.y + _feetOffset;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The offset is the pivot height minus the capsule bottom, using the height or the diameter,
    /// whichever is larger. A capsule of height 2 on the pivot gives 0 when centred at (0, 1, 0)
    /// and 1 when centred at the pivot. Without a capsule, the lowest enabled renderer is used,
    /// ignoring renderers whose bounds diagonal exceeds 20 units; with none, the previous value is
    /// kept.
    /// </summary>
    private float MeasureFeetOffset()
    {
        NavMeshAgent agent = GetComponentInChildren<NavMeshAgent>(true);
        Transform bodyRoot = agent != null ? agent.transform : transform;
        CapsuleCollider capsule = bodyRoot.GetComponent<CapsuleCollider>();
        if (capsule != null)
        {
            float height = Mathf.Max(capsule.height, capsule.radius * 2f);
            Vector3 bottomLocal = capsule.center - Vector3.up * (height * 0.5f);
            Vector3 bottomWorld = bodyRoot.TransformPoint(bottomLocal);
            return transform.position.y - bottomWorld.y;
        }

        float bottomY = float.MaxValue;
        bool found = false;

        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled || renderer.bounds.size.sqrMagnitude > 400f)
            {
                continue;
            }

            if (renderer.bounds.min.y < bottomY)
            {
                bottomY = renderer.bounds.min.y;
                found = true;
            }
        }

        return found ? transform.position.y - bottomY : _feetOffset;
    }

    private void SetAiEnabled(bool enabled)
    {
        NavMeshAgent agent = GetComponentInChildren<NavMeshAgent>(true);
        if (agent != null)
        {
            // Evaluates to 8 when a fall limit is set, otherwise 4. On enable, the agent is warped
            // to the nearest NavMesh point within that radius; if none is found it is only
            // enabled. On disable, it is simply switched off.
            float warpRadius = Mathf.Max(4f, _maxFallDistance > 0f ? 8f : 4f);
            if (enabled && NavMesh.SamplePosition(agent.transform.position, out NavMeshHit hit, warpRadius, NavMesh.AllAreas))
            {
                agent.enabled = true;
                agent.Warp(hit.position);
            }
            else
            {
                agent.enabled = enabled;
            }
        }

        GuardAI guard = GetComponentInChildren<GuardAI>(true);
        if (guard != null)
        {
            guard.enabled = enabled;
        }

        MBT.MBTExecutor executor = GetComponentInChildren<MBT.MBTExecutor>(true);
        if (executor != null)
        {
            executor.enabled = enabled;
        }

        FieldOfViewReaction fov = GetComponentInChildren<FieldOfViewReaction>(true);
        if (fov != null)
        {
            fov.enabled = enabled;
        }

        // Disabling NPCAnimator also unhooks its health event handlers through its OnDisable until
        // the fall ends.
        NPCAnimator animator = GetComponentInChildren<NPCAnimator>(true);
        if (animator != null)
        {
            animator.enabled = enabled;
        }
    }
}
