using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;
using Newtonsoft.Json;
using MBT;
using TMPro;

// The GuardAI utilizes a Behaviour Tree for decision-making.
[RequireComponent(typeof(NavMeshAgent))]
public class GuardAI : MonoBehaviour
{
    [SerializeField] private string bbTargetVariableName = "Target";

    [Tooltip("Сколько секунд после потери цели охранник ищет её и не отвлекается на шум.")]
    public float chaseDuration = 10f;

    [Header("Основные Настройки")]
    [SerializeField] private int _rotationSpeed;
    [SerializeField] private GameObject _lineSight;
    [SerializeField] private GameObject _alertSign;
    
    [Header("Настройки Скорости")]
    public float patrolSpeed = 3.0f;
    public float checkingSpeed = 4.5f; // Скорость осматривания
    public float alertSpeed = 5.0f;    // Скорость при погоне (комфортный бег)
    public float chaseSpeed = 6.0f;
    public float escortSpeed = 5.5f;   // Скорость для сопровождения игрока
    public float panicSpeed = 8.0f;    // Скорость отступления
    public float lureSpeed = 18.0f;
    [SerializeField] private float _footstepWalkInterval = 0.5f;

    [Header("Настраиваемые переменные для Behaviour Tree")]
    public float fleeDistance = 25.0f;

    public bool IsNeutral = false;
    public bool IsTarget = false;
    public bool HoldPatrol = false; // For LoreA tutorial scripted-sequence guards
    public bool IsFleeing { get; private set; }
    
    public bool conversationActive = false; // Блокирует обычную патрульную логику
    [Header("Целеуказание (Refactored)")]
    public Transform currentTarget;         // Единая ссылка на текущую цель (вместо socketTarget)
    public bool isTargetVisible;            // Флаг "Вижу ли я сейчас цель"
    public event System.Action<bool> OnVisibilityChanged;
    public Vector3 lastKnownTargetPosition; // Единая ссылка на последнюю позицию цели
    [HideInInspector] public Transform defaultTarget; // The player, used as the guard's default target
    
    [Header("Переменные для Behaviour Tree")]
    public NavMeshAgent agent;
    public bool hasHeardNoise = false;
    /// <summary>
    /// A chase needs both the flag and an unexpired timer.
    /// </summary>
    public bool IsChaseActive => shouldChase && Time.time < chaseUntil;

    public MeshRenderer meshRenderer;
    public Vector3 lastNoisePosition;
    
    [Header("Настройки Патрулирования")]
    [SerializeField] private PatrolPaths patrolPaths;

    private int waypointIndex = 0;
    public bool _playerNoticedInArea = false;
    public TextMeshPro _alertText;
    public bool shouldChase = false;
    private float chaseUntil;

    [Header("Настройки Стрельбы")]
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private Transform firePoint;
    [SerializeField] private float fireRate = 0.5f;
    [Header("Настройки Атаки")]
    [SerializeField] private Transform _spineBone;
    public float maxAttackRange = 10f; // Дистанция для остановки
    public float minAttackRange = 5f;
    private float nextFireTime = 0f;

    [Header("Настройки Коммуникации")]
    public float shoutRadius = 15f;
    public LayerMask obstructionMask;
    public LayerMask guardMask;
    public float interceptDistance = 2f;
    public float angleThreshold = 5f;
    
    public Transform eyePosition;

    [Header("Шаги")]
    [SerializeField] private AudioSource _footstepSource;
    [SerializeField] private AudioClip _footstepClip;
    private float _footstepTimer;

    // Enemy death / knockback
    private HandleEnemyLifeDeath _checkEnemyDeath;

    [Header("Скрытый урон")]
    [SerializeField] private float stealthInvestigateDistance = 16f;
    [Range(0f, 1f)]
    [SerializeField] private float stealthLowHealthPercent = 0.35f;
    [Range(0f, 1f)]
    [SerializeField] private float stealthFleeChance = 0.15f;

    [Header("Lure Settings")]
    public Vector3 lurePosition;
    private Rigidbody rb;

    public MBT.Blackboard blackboard;
    private bool _surfaceValid;
    private bool _isOnWall;
    private Animator[] _wallAnimators;

    // -- Link navigation (hanging transition) --

    /// <summary>Дропается со стены сейчас – на OffMeshLink, ведущем к полу.</summary>
    private bool _droppingToChase;

    /// <summary>Все связи сцены, переискиваются раз в секунду, а не каждый кадр.</summary>
    private NavMeshLink[] _links = System.Array.Empty<NavMeshLink>();
    private float _nextLinkScan;
    private NavMeshPath _linkPath;

    // Steering values saved before a lure run and restored afterwards.
    private float _defaultAgentSpeed;
    private float _defaultAgentAccel;
    private float _defaultAgentAngular;
    private float _defaultAgentStopping;
    private bool _defaultAutoBraking;
    private bool _steeringCached;

    private void Awake()
    {
        _alertText = _alertSign.GetComponent<TextMeshPro>();
        _alertText.text = "";
        
        agent = GetComponent<NavMeshAgent>();
        _linkPath = new NavMeshPath();
        meshRenderer = gameObject.GetComponent<MeshRenderer>();
        _checkEnemyDeath = gameObject.GetComponent<HandleEnemyLifeDeath>();
        blackboard = GetComponent<MBT.Blackboard>();
        
        // Find player by tag at Awake. Tag the player GameObject as "Player" in the Inspector.
        GameObject playerGo = GameObject.FindGameObjectWithTag("Player");
        if (playerGo != null)
        {
            defaultTarget = playerGo.transform;
        }

        if (_checkEnemyDeath != null)
        {
            // These handlers are removed again in OnDestroy.
            _checkEnemyDeath.OnDamaged += OnDamaged;
            _checkEnemyDeath.OnDeath   += OnDied;
        }
    }

    /// <summary>Переопределяет маршрут патруля (маршруты магазина назначает сцена).</summary>
    public void SetPatrolPath(PatrolPaths path)
    {
        patrolPaths = path;
        // The index is reset so it always fits the new list.
        waypointIndex = 0;
        if (path != null) path.UpdateWaypoints();
    }

    void Start()
    {
        if (currentTarget == null && defaultTarget != null)
            currentTarget = defaultTarget;

        rb = GetComponent<Rigidbody>();
        // The body stays kinematic while the agent drives movement; KnockbackRoutine makes it
        // dynamic only for the knockback.
        if (rb != null) rb.isKinematic = true;

        if (patrolPaths != null)
            GoToNextWaypoint();
    }

    void Update()
    {
        // Во время диалога держим охранника развёрнутым к игроку
        // (патруль и стрельба остановлены, пара стоит лицом к лицу).
        if (IsNeutral && conversationActive && currentTarget != null)
        {
            agent.isStopped = true;
            agent.updateRotation = false;
            FaceCurrentTarget(_rotationSpeed);
        }

        // A visible target needs no chase timer; the chase only runs after sight is lost.
        if (isTargetVisible && currentTarget != null)
        {
            EndChase();
            lastKnownTargetPosition = currentTarget.position;
        }
        else if (IsChaseActive)
        {
            // While the target is unobstructed during a chase, its position and the timer are
            // refreshed, so the chase lasts chaseDuration after the last clear view.
            RefreshChasePositionIfUnobstructed();

            if (Time.time >= chaseUntil)
                EndChase();
        }
        else if (agent.isOnNavMesh && !agent.isStopped && !IsOnWall && !IsFleeing)
        {
            // When not in pursuit – update the rotation as normal.
            agent.updateRotation = true;
        }

        if (IsFleeing)
            TickCoverFlee();

        TickFootsteps();
    }

    private void TickFootsteps()
    {
        if (_footstepSource == null || _footstepClip == null) return;

        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;

        if (conversationActive || agent.isStopped) return;

        if (_checkEnemyDeath != null && _checkEnemyDeath._isDead) return;

        // Below 0.15 m/s the guard counts as standing. Resetting the timer makes the first step
        // play at once when the guard moves again.
        if (agent.velocity.magnitude < 0.15f)
        {
            _footstepTimer = 0f;
            return;
        }

        // The value is floored at 0.01 so a zero patrol speed cannot divide by zero.
        float baseSpeed = Mathf.Max(0.01f, patrolSpeed);
        // Footstep pitch follows speed relative to patrol speed, clamped to 0.75–1.75. At
        // chaseSpeed 6 and patrolSpeed 3 the ratio is 2, which clamps to 1.75.
        float pitch = Mathf.Clamp(agent.speed / baseSpeed, 0.75f, 1.75f);

        _footstepTimer -= Time.deltaTime;
        if (_footstepTimer > 0f) return;

        _footstepSource.pitch = pitch;
        _footstepSource.PlayOneShot(_footstepClip);
        // Higher pitch means faster steps. At pitch 1.75 the default 0.5 s interval shrinks to
        // about 0.29 s.
        _footstepTimer = _footstepWalkInterval / pitch;
    }

    void LateUpdate()
    {
        // Push the OnWall flag onto the animators belonging to the model so that
        // the character selects climbing animations; then, after the Update of other
        // systems, return the model alignment to the surface so that nothing can spin
        // the character around.
        PushOnWallFlag();
        FollowPlayerOnWall();
        AlignToSurface();

        if (IsNeutral) return;

        // SpineBone rotates towards the target
        if (isTargetVisible && _spineBone != null && currentTarget != null)
        {
            Vector3 targetRelativePos = (currentTarget.position + Vector3.up * 0.5f - _spineBone.position).normalized;

            // On a wall, the spine should be bent in the plane of the wall, not toward the floor.
            Vector3 spineUp = Vector3.up;
            // On a wall, the spine's up is the surface normal.
            if (IsOnWall) TryGetSurfaceUp(out spineUp);

            Quaternion lookRotation = Quaternion.LookRotation(targetRelativePos, spineUp);
            // Slerp by 10 × deltaTime eases the bone toward the target instead of snapping to it.
            _spineBone.rotation = Quaternion.Slerp(_spineBone.rotation, lookRotation, Time.deltaTime * 10f);
        }
    }

    public void SetFirePoint(Transform newFirePoint)
    {
        firePoint = newFirePoint;
    }

    public void SetCurrentTarget(Transform newTarget)
    {
        // Switching away from a visible target tells the tree and the HUD that it is out of sight.
        if (isTargetVisible && newTarget != currentTarget)
        {
            isTargetVisible = false;
            NotifyVisibility(false);
        }
        currentTarget = newTarget;
        isTargetVisible = false; // На всякий случай сбрасываем видимость для нового объекта
        
        // Синхронизируем с блекбордом дерева
        if (blackboard != null)
        {
            var targetVar = blackboard.GetVariable<TransformVariable>(bbTargetVariableName);
            if (targetVar != null)
            {
                targetVar.Value = newTarget;
            }
            else
            {
                Debug.LogWarning($"[GuardAI] В Blackboard нет переменной Transform с именем '{bbTargetVariableName}'!");
            }
        }
    }

    public void CheckLineOfSight()
    {
        if (currentTarget == null || eyePosition == null)
        {
            if (isTargetVisible) { isTargetVisible = false; NotifyVisibility(false); }
            return;
        }

        if (IsPathToTargetBlocked())
        {
            // The target is already hidden: nothing changes and no event fires again.
            if (!isTargetVisible) return;

            isTargetVisible = false;
            NotifyVisibility(false);

            // Losing sight of a visible target starts a chase toward the spot where it was last
            // seen.
            if (!IsNeutral)
                BeginChase(lastKnownTargetPosition);

            return;
        }

        lastKnownTargetPosition = currentTarget.position;

        if (!IsNeutral)
            EndChase();

        // OnVisibilityChanged fires only on a change of state, not on every check.
        if (isTargetVisible) return;

        isTargetVisible = true;
        NotifyVisibility(true);
    }

    private void RefreshChasePositionIfUnobstructed()
    {
        if (currentTarget == null || IsPathToTargetBlocked()) return;

        lastKnownTargetPosition = currentTarget.position;
        // A non-positive chaseDuration falls back to 10 s.
        float duration = chaseDuration > 0f ? chaseDuration : 10f;
        chaseUntil = Time.time + duration;
    }

    private bool IsPathToTargetBlocked()
    {
        if (currentTarget == null) return true;

        Vector3 origin = eyePosition != null
            ? eyePosition.position
            : transform.position + Vector3.up * 1.6f;
        // The ray aims 0.5 m above the target's pivot. Without an eye transform, it starts 1.6 m
        // above the guard's pivot.
        Vector3 targetPoint = currentTarget.position + Vector3.up * 0.5f;

        Vector3 direction = targetPoint - origin;
        float distance = direction.magnitude;
        // A target at the eye point counts as visible, and no zero-length ray is cast.
        if (distance < 0.001f) return false;

        Vector3 normalized = direction / distance;
        Debug.DrawRay(origin, normalized * distance, Color.yellow);

        // Any collider on obstructionMask closer than the target blocks the line of sight.
        return Physics.Raycast(origin, normalized, distance, obstructionMask);
    }

    /// <summary>
    /// Saves the point where the player was last seen and starts a pursuit toward it
    /// (or only updates that point while a pursuit is already running).
    /// Neutral guards only have their visibility dropped.
    /// </summary>
    public void LoseSight(Vector3 lostAt)
    {
        if (IsNeutral)
        {
            if (isTargetVisible) { isTargetVisible = false; NotifyVisibility(false); }
            return;
        }

        // Losing sight while visible starts a chase, and so does losing sight with no chase
        // running. During a running chase only the point is updated, so the timer is not extended.
        if (isTargetVisible)
        {
            isTargetVisible = false;
            NotifyVisibility(false);
            BeginChase(lostAt);
        }
        else if (!IsChaseActive)
        {
            BeginChase(lostAt);
        }
        else
        {
            lastKnownTargetPosition = lostAt;
        }
    }

    /// <summary>Огонь на подавление, прямая угроза (колл-аут), убийство союзника.</summary>
    public void BeginChase(Vector3 position)
    {
        lastKnownTargetPosition = position;
        shouldChase = true;
        // Noise is cleared so a noise investigation does not compete with the chase.
        // OnTriggerEnter and HearShout also ignore noise while a chase runs.
        hasHeardNoise = false;
        float duration = chaseDuration > 0f ? chaseDuration : 10f;
        chaseUntil = Time.time + duration;
    }

    public void EndChase()
    {
        shouldChase = false;
        // Zeroing chaseUntil keeps IsChaseActive false even if shouldChase is set again without
        // BeginChase.
        chaseUntil = 0f;
    }

    // ---------------------------------------------------------------------
    // Wall / surface systems
    // ---------------------------------------------------------------------
    //
    // The guard NavMeshAgent lies on the floor; vertical surfaces of the map are reached
    // through NavMesh links. While the agent is on the mesh, agent.nextPosition is its
    // current location, and the navigation mesh at that point tells us the surface.
    // Therefore:
    //   * "is on the wall" = the surface under the agent tilts more than 30 degrees
    //     from the horizontal plane;
    //   * "surface normal" = the SamplePosition normal, or a normal fitted to nearby mesh
    //     points when the reported one looks like floor.

    public bool IsOnWall
    {
        get { EnsureSurface(); return _isOnWall; }
    }

    /// <summary>Samples NavMesh once for the frame, not in each TryGetSurfaceUp / IsOnWall / AlignToSurface separately.</summary>
    private int _surfaceFrame = -1;
    private Vector3 _surfaceUp = Vector3.up;
    private void EnsureSurface()
    {
        // The surface is sampled at most once per frame, and every IsOnWall, TryGetSurfaceUp and
        // AlignToSurface call in the same frame reuses that result.
        if (_surfaceFrame == Time.frameCount) return;
        _surfaceFrame = Time.frameCount;

        // The previous frame's normal and wall state are captured before the reset, because
        // TryReadSurfaceUp needs them to keep a fitted normal's sign stable.
        Vector3 previousUp = _surfaceUp;
        bool wasOnWall = _isOnWall;

        _surfaceUp = Vector3.up;
        _surfaceValid = false;
        _isOnWall = false;

        // A disabled agent, an agent off the mesh or one crossing a link reports floor and an
        // invalid surface, so the wall logic stays idle during a link traversal.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || agent.isOnOffMeshLink)
            return;

        if (!TryReadSurfaceUp(out Vector3 up, previousUp, wasOnWall))
            return;

        _surfaceUp = up;
        _surfaceValid = true;
        // The guard is on the wall if there is no normal "floor", i.e. the surface tilts more than 30
        // degrees from the horizontal plane.
        _isOnWall = Vector3.Angle(_surfaceUp, Vector3.up) > 30f;
    }

    /// <summary>Real normal of NavMesh under the agent (fitted to 3 points) and the chosen "up".</summary>
    private bool TryReadSurfaceUp(out Vector3 up, Vector3 previousUp, bool wasOnWall)
    {
        up = Vector3.up;

        // Point on the current surface.
        if (!NavMesh.SamplePosition(agent.nextPosition, out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
            return false;

        Vector3 reported = hit.normal.sqrMagnitude > 0.0001f
            ? hit.normal.normalized  // SamplePosition already gives a normal
            : Vector3.up;

        // Is there more mesh straight above or below the point?
        if (!(TryProbeSurface(hit.position, Vector3.up * 0.45f, 0.2f, out Vector3 _) ||
              TryProbeSurface(hit.position, Vector3.down * 0.45f, 0.2f, out _)))
        {
            // Nothing above or below: a flat reported normal is kept, a steep one counts as floor.
            up = Vector3.Angle(reported, Vector3.up) <= 30f ? reported : Vector3.up;
            return true;
        }

        // A steep reported normal is trusted as is; otherwise the plane is fitted to nearby mesh points.
        bool reportedSteep = Vector3.Angle(reported, Vector3.up) > 30f;
        if (reportedSteep || !TryFitSurfaceNormal(hit.position, out Vector3 fitted))
        {
            up = reportedSteep ? reported : Vector3.up;
            return true;
        }

        // A fitted plane within 30 degrees of horizontal is treated as plain floor with an exact
        // world up.
        if (Vector3.Angle(fitted, Vector3.up) <= 30f)
        {
            up = Vector3.up;
            return true;
        }

        // A plane fitted by probe points can come out with the wrong sign: while already
        // on the wall, keep the normal on the same side as in the previous frame.
        if (wasOnWall && Vector3.Dot(fitted, previousUp) < 0f)
            fitted = -fitted;

        up = fitted;
        return true;
    }

    /// <summary>The normal of the plane around <paramref name="center"/>, fitted by probes along the axes.</summary>
    private static bool TryFitSurfaceNormal(Vector3 center, out Vector3 normal)
    {
        normal = Vector3.up;

        Vector3 p1 = Vector3.zero, p2 = Vector3.zero;
        int found = 0;
        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
        // Axes are tried in the order right, up, forward, and the loop stops once two points are
        // found, so at most two axes are used.
        for (int a = 0; a < axes.Length && found < 2; a++)
        {
            if (TryProbeSurface(center, axes[a] * 0.45f, 0.2f, out Vector3 h) ||
                TryProbeSurface(center, -axes[a] * 0.45f, 0.2f, out h))
            {
                if (found == 0) p1 = h; else p2 = h;
                found++;
            }
        }

        // A plane needs two points. Fewer than two probe hits, or two points in line with the
        // center (cross product near zero), give no plane.
        if (found < 2) return false;

        // The sign of the cross product depends on which two axes gave p1 and p2, so the normal
        // can point into the wall; TryReadSurfaceUp flips it against the previous frame.
        Vector3 cross = Vector3.Cross(p1 - center, p2 - center);
        if (cross.sqrMagnitude < 1e-6f)
            return false;

        normal = cross.normalized;
        return true;
    }

    /// <summary>Point on the mesh near <paramref name="center"/> in the direction of <paramref name="delta"/>, no further than <paramref name="maxSnap"/>.</summary>
    private static bool TryProbeSurface(Vector3 center, Vector3 delta, float maxSnap, out Vector3 point)
    {
        point = center;
        Vector3 probe = center + delta;
        if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, maxSnap, NavMesh.AllAreas))
            return false;

        if ((hit.position - probe).sqrMagnitude > maxSnap * maxSnap)
            return false;

        point = hit.position;
        return true;
    }

    /// <summary>Pushes <see cref="IsOnWall"/> into animators of own model: where the animation tree has
    /// an "OnWall" bool parameter, climbing animations are selected.</summary>
    private void PushOnWallFlag()
    {
        // Animators, including ones on inactive children, are fetched on first use and cached
        // until the array is empty.
        if (_wallAnimators == null || _wallAnimators.Length == 0)
            _wallAnimators = GetComponentsInChildren<Animator>(true);

        bool onWall = IsOnWall;
        for (int i = 0; i < _wallAnimators.Length; i++)
        {
            Animator anim = _wallAnimators[i];
            if (anim == null || anim.runtimeAnimatorController == null) continue;

            var parameters = anim.parameters;
            for (int p = 0; p < parameters.Length; p++)
            {
                // Only an animator whose controller has a bool named "OnWall" is driven; all other
                // animators are left untouched.
                if (parameters[p].name != "OnWall") continue;
                if (parameters[p].type != AnimatorControllerParameterType.Bool) continue;
                anim.SetBool(parameters[p].nameHash, onWall);
                break;
            }
        }
    }

    /// <summary>Normal of the surface under the agent and its validity; works for both floor and wall.</summary>
    public bool TryGetSurfaceUp(out Vector3 up)
    {
        EnsureSurface();
        up = _surfaceUp;
        return _surfaceValid;
    }

    /// <summary>The direction lying in the plane of the current surface is flat under the agent's feet.</summary>
    public Vector3 ProjectOnSurface(Vector3 direction)
    {
        Vector3 up = Vector3.up;
        if (IsOnWall) TryGetSurfaceUp(out up);
        return Vector3.ProjectOnPlane(direction, up);
    }

    /// <summary>Rotates the model in the plane of the current surface (around its normal), not around the global up.</summary>
    public void FaceOnSurface(Vector3 worldDirection, float turnSpeed)
    {
        Vector3 up = Vector3.up;
        if (IsOnWall) TryGetSurfaceUp(out up);

        Vector3 flat = Vector3.ProjectOnPlane(worldDirection, up);
        if (flat.sqrMagnitude < 0.0001f) return;

        Quaternion target = Quaternion.LookRotation(flat.normalized, up);

        float speed = turnSpeed > 0f ? turnSpeed : 10f; // fallback turn speed when none is given
        transform.rotation = Quaternion.Slerp(transform.rotation, target, Time.deltaTime * speed);
    }

    public bool IsKiting { get; private set; }

    /// <summary>Marks the kiting mode (while it is active, the agent is kept off the path).</summary>
    public void BeginKite() { IsKiting = true; }
    public void EndKite() { IsKiting = false; }

    /// <summary>Nearest off-mesh link from the local floor to the wall (endpoint - on the wall).</summary>
    public bool TryGetNearbyLinkToWall(float maxDistance, out Vector3 approach)
    {
        return TryGetLink(false, maxDistance, out approach);
    }

    // -- climbing: dropping down from the wall by the OffMeshLink to the floor while chasing --
    private void FollowPlayerOnWall()
    {
        // This is skipped while crossing a link or kiting, so no new destination interrupts those
        // moves.
        if (conversationActive || agent == null || !agent.enabled ||
            agent.isOnOffMeshLink || IsKiting)
            return;

        // Chasing means seeing the target or having a chase timer running. Neutral guards never
        // drop off the wall.
        bool chasing = !IsNeutral && ((isTargetVisible && currentTarget != null) || IsChaseActive);
        if (!chasing)
        {
            _droppingToChase = false;
            return;
        }

        if (IsOnWall)
        {
            // The flag is set before the link lookup, so AlignToSurface stops facing the target
            // even while no link to the floor is found.
            _droppingToChase = true;
            if (!TryGetLinkToFloor(out Vector3 approach)) return;

            agent.updateRotation = false;
            agent.speed = chaseSpeed;
            if (agent.isStopped) agent.isStopped = false;

            // The path is rebuilt only when there is none or the approach point moved more than
            // 0.6 m (0.36 is 0.6 squared), so it is not recalculated every frame.
            if (!agent.hasPath || (agent.destination - approach).sqrMagnitude > 0.36f)
                agent.SetDestination(approach);
        }
        else
        {
            _droppingToChase = false;
        }
    }

    /// <summary>Nearest off-mesh link to the floor - it is used from the wall when the player has fallen to the ground.</summary>
    private bool TryGetLinkToFloor(out Vector3 approach)
    {
        // Any path length is allowed on the way to the floor.
        return TryGetLink(true, float.PositiveInfinity, out approach);
    }

    /// <summary>
    /// OffMeshLink accessible by NavMesh path of this guard from the current point: one of its ends
    /// must follow the specified set (true - the wall) and be closer than <paramref name="maxDistance"/>.
    /// <paramref name="approach"/> is the point proper on this end of the pair.
    /// </summary>
    private bool TryGetLink(bool nearShouldBeWall, float maxDistance, out Vector3 approach)
    {
        // approach keeps the agent's own position when no link qualifies.
        approach = agent.nextPosition;
        if (_linkPath == null) return false;

        // The link list is rebuilt at most once a second. A link added in between is seen at the
        // next rescan, and destroyed ones are skipped by the null check.
        if (Time.time >= _nextLinkScan)
        {
            _links = Object.FindObjectsOfType<NavMeshLink>();
            _nextLinkScan = Time.time + 1f;
        }

        float bestDistance = float.MaxValue;
        bool found = false;

        Vector3 from = agent.nextPosition;
        for (int i = 0; i < _links.Length; i++)
        {
            NavMeshLink link = _links[i];
            // A link for another agent type cannot be traversed by this agent.
            if (link == null || !link.isActiveAndEnabled || link.agentTypeID != agent.agentTypeID)
                continue;

            Vector3 a = link.transform.TransformPoint(link.startPoint);
            Vector3 b = link.transform.TransformPoint(link.endPoint);

            if (ConsiderLinkEnd(from, a, b, nearShouldBeWall, maxDistance, ref approach, ref bestDistance))
                found = true;

            // the same link can be moved to either side
            if (link.bidirectional &&
                ConsiderLinkEnd(from, b, a, nearShouldBeWall, maxDistance, ref approach, ref bestDistance))
                found = true;
        }

        return found;
    }

    /// <summary>Checks one end of the link (<paramref name="near"/>) and, if it is the right kind, evaluates the way in back to it.</summary>
    private bool ConsiderLinkEnd(Vector3 from, Vector3 near, Vector3 far,
        bool nearShouldBeWall, float maxDistance, ref Vector3 approach, ref float bestDistance)
    {
        if (!NavMesh.SamplePosition(near, out NavMeshHit hitNear, 1.5f, NavMesh.AllAreas))
            return false;
        if (!NavMesh.SamplePosition(far, out NavMeshHit hitFar, 1.5f, NavMesh.AllAreas))
            return false;

        // The reported normal alone is not enough on convex steps - IsVerticalSurface
        // also probes the geometry itself.
        bool nearVertical = IsVerticalSurface(hitNear.position, hitNear.normal);
        bool farVertical = IsVerticalSurface(hitFar.position, hitFar.normal);

        if (nearShouldBeWall)
        {
            Debug.Log($"Wall is near");
            // Here the near end must be on the wall and the far end on the floor.
            if (!nearVertical || farVertical)
            {
                Debug.Log($"Wall is not near");
                return false;
            }
        }
        else if (nearVertical || !farVertical)
        {
            return false;
        }

        // The path, not the air distance: a link close by may still be reachable only
        // by a long way round.
        if (!NavMesh.CalculatePath(from, hitNear.position, agent.areaMask, _linkPath))
            return false;
        if (_linkPath.status != NavMeshPathStatus.PathComplete)
            return false;

        float length = 0f;
        Vector3[] corners = _linkPath.corners;
        // Path length is the sum of the corner-to-corner segments. Corners (0,0,0), (3,0,0),
        // (3,0,4) give 3 + 4 = 7 m.
        for (int k = 1; k < corners.Length; k++)
            length += Vector3.Distance(corners[k - 1], corners[k]);

        // A tie does not replace the best, so of two links at equal length the first one found is
        // kept.
        if (length > maxDistance || length >= bestDistance)
            return false;

        bestDistance = length;
        approach = hitNear.position;
        return true;
    }

    /// <summary>
    /// Is the surface under the specified position vertical (suitable for climbing)? A steep SamplePosition
    /// normal is the primary criterion; otherwise more mesh directly above or below the point
    /// also counts as a wall.
    /// </summary>
    private static bool IsVerticalSurface(Vector3 position, Vector3 reportedNormal)
    {
        // Steeper than 30 degrees from world up counts as a wall, the same threshold EnsureSurface
        // uses.
        if (reportedNormal.sqrMagnitude > 0.0001f &&
            Vector3.Angle(reportedNormal, Vector3.up) > 30f) return true;
        Debug.Log($"Is vertical surf");
        // convex outer corners (the top of the wall) report a floor normal via SamplePosition –
        // the probe catches them anyway
        return TryProbeSurface(position, Vector3.up * 0.45f, 0.2f, out _) ||
               TryProbeSurface(position, Vector3.down  * 0.45f, 0.2f, out _);
    }

    /// <summary>
    /// Rotation of the model along the surface while on the wall: "up" is the surface normal,
    /// the gaze follows the agent's movement (or the visible target) projected on the surface.
    /// Called in <see cref="LateUpdate"/>.
    /// </summary>
    private void AlignToSurface()
    {
        if (conversationActive || agent == null || !IsOnWall) return;

        // Turning is done here (on an inclined local "up") – the agent's own rotation
        // would turn the body around the world up.
        agent.updateRotation = false;

        // Looking along the wall according to the agent's steering: velocity when moving, next path point
        // when slow, the target when standing.
        Vector3 lookDir;
        // Above about 0.22 m/s (0.05 is the squared speed), the velocity gives the facing.
        if (agent.velocity.sqrMagnitude > 0.05f)
            lookDir = agent.velocity;
        else if (!agent.isStopped && agent.hasPath)
            lookDir = agent.steeringTarget - transform.position;
        else if (isTargetVisible && currentTarget != null && !_droppingToChase)
            lookDir = currentTarget.position - transform.position;
        else
            lookDir = transform.forward;

        FaceOnSurface(lookDir, 10f);
    }

    /// <summary>Turns the model toward the current target in the plane of the current surface.</summary>
    public void FaceCurrentTarget(float turnSpeed)
    {
        if (currentTarget == null) return;
        FaceOnSurface(currentTarget.position - transform.position, turnSpeed);
    }

    public bool CanShoot()
    {
        if (Time.time <= nextFireTime)
        {
            return false;
        }
        if (currentTarget == null)
        {
            return false;
        }

        float distanceToTarget = Vector3.Distance(transform.position, currentTarget.position);
        return distanceToTarget <= maxAttackRange;
    }
    
    public void ResetFireCooldown()
    {
        // fireRate is shots per second, so 0.5 gives a 2 s wait.
        nextFireTime = Time.time + 1.0f/fireRate;
    }

    public void ShootIfReady()
    {
        if (firePoint == null)
        {
            Debug.LogWarning($"[{gameObject.name}] Попытка выстрела, но firePoint не назначен (нет оружия)!");
            return;
        }

        Debug.DrawRay(firePoint.position, firePoint.forward * 5f, Color.red, 2f);
        GameObject bullet = Instantiate(bulletPrefab, firePoint.position, firePoint.rotation);
        if (bullet.TryGetComponent<Rigidbody>(out Rigidbody rb))
        {
            // Bullets fly along firePoint.forward at 30 m/s. A prefab without a Rigidbody is
            // spawned unmoved.
            rb.velocity = firePoint.forward * 30f;
        }
    }
    
    private void OnTriggerEnter(Collider other)
    {
        // 1. First, the absolute condition. If the enemy is dead, we cancel the entire physics function right away.
        if (_checkEnemyDeath != null && _checkEnemyDeath._isDead == true) 
        {
            return; 
        }

        // 2. Checking the noise sphere (at this point we already know that the enemy is alive)
        if (other.CompareTag("NoiseSphere"))
        {
            // If we are already chasing or seeing the target, noise is ignored.
            if (IsChaseActive || isTargetVisible) 
                return;

            lastNoisePosition = other.transform.position; 
            hasHeardNoise = true;
        }
    }

    public void HearShout(Vector3 noisePosition, GuardAI shoutingGuard)
    {
        if (IgnoresShoutFrom(shoutingGuard)) return;

        // If the shouting guard sees the player, the listener starts a pursuit toward the
        // shouter's last known position (if already chasing, it only takes over that position).
        if (shoutingGuard != null && shoutingGuard.isTargetVisible)
        {
            if (IsChaseActive)
                lastKnownTargetPosition = shoutingGuard.lastKnownTargetPosition;
            else
            {
                BeginChase(shoutingGuard.lastKnownTargetPosition);
                if (_alertText != null) _alertText.text = "OMW!";
            }
            return;
        }

        // Ignore shouting if actively pursuing or see the player personally.
        if (IsChaseActive || isTargetVisible) return;
        
        lastNoisePosition = noisePosition; 
        hasHeardNoise = true; 
        if (_alertText != null) _alertText.text = "OMW!";
    }

    /// <summary>
    /// Ally units ignore shouts coming from guards and targets.
    /// </summary>
    private bool IgnoresShoutFrom(GuardAI shoutingGuard)
    {
        // Only guards carrying an AllyUnit filter shouts; every other guard hears all of them.
        if (shoutingGuard == null || GetComponent<AllyUnit>() == null) return false;

        return shoutingGuard.CompareTag("Guard") || shoutingGuard.CompareTag("Target");
    }

    public void GoToNextWaypoint()
    {
        if (HoldPatrol) return;
        if (patrolPaths == null || patrolPaths.Waypoints.Count == 0) return;

        List<Transform> waypointList = patrolPaths.Waypoints;

        agent.SetDestination(waypointList[waypointIndex].position);
        // The index advances after the destination is set and wraps around. With 3 waypoints the
        // order is 0, 1, 2, 0.
        waypointIndex = (waypointIndex + 1) % waypointList.Count;
    }

    /// <summary>Resets the pursuit and returns the guard to patrolling (e.g. after rescuing).</summary>
    public void ResumePatrol()
    {
        _droppingToChase = false;
        if (agent != null && agent.enabled && agent.isOnNavMesh)
            agent.isStopped = false;

        GoToNextWaypoint();
    }

    /// <summary>Damage from a silenced shot: the guard goes after the shooter without a known direction.</summary>
    public void TakeStealthDamage() => TakeStealthDamage(Vector3.zero, transform.position);

    /// <summary>Real shot: <paramref name="impactForce"/> is the projectile velocity, from which the
    /// origin point is recovered. If both are unknown, the shot is assumed to come from behind the guard.</summary>
    public void TakeStealthDamage(Vector3 impactForce, Vector3 hitPoint)
    {
        if (IsNeutral) return;

        Vector3 shotSource = EstimateShotSource(impactForce, hitPoint);
        lastKnownTargetPosition = shotSource;
        if (currentTarget == null && defaultTarget != null)
            SetCurrentTarget(defaultTarget);

        // At low health a hit may make the guard shout for help instead of chasing.
        if (ShouldFleeFromStealthHit())
        {
            SetStealthHitFlag(true);
            EndChase();
            ShoutForHelpNow();
            return;
        }

        SetStealthHitFlag(false);

        if (_alertText != null) _alertText.text = "!";
        BeginChase(shotSource);
    }

    public void ShoutForHelpNow()
    {
        if (_alertText != null) _alertText.text = "HELP!";
        // Only IsTarget guards start fleeing when they shout; other guards keep their state.
        if (IsTarget)
            IsFleeing = true;
        foreach (var col in Physics.OverlapSphere(transform.position, shoutRadius, guardMask))
        {
            GuardAI guard = col.GetComponent<GuardAI>();
            // The shouter is excluded so it does not hear itself.
            if (guard != null && guard != this)
                guard.HearShout(transform.position, this);
        }
    }

    /// <summary>
    /// Shot origin estimate: a point behind the guard along the line of the shot, flat (with the guard's Y),
    /// snapped to the navigation mesh so SetDestination is safe.
    /// </summary>
    private Vector3 EstimateShotSource(Vector3 impactForce, Vector3 hitPoint)
    {
        Vector3 shootDirection = impactForce.sqrMagnitude > 0.01f
            ? impactForce.normalized
            : hitPoint - transform.position;

        // The estimate is kept horizontal. A shot coming from straight above or below, or one with
        // neither direction known, is taken as flying along the guard's facing, from behind it.
        shootDirection.y = 0f;
        if (shootDirection.sqrMagnitude < 0.01f)
            shootDirection = transform.forward;
        else
            shootDirection.Normalize();

        // The source is placed stealthInvestigateDistance back along the shot. With the guard at
        // the origin, the bullet moving along +Z and the default 16, this gives (0, 0, −16) before
        // snapping.
        Vector3 estimated = transform.position - shootDirection * stealthInvestigateDistance;
        return SnapToNavMesh(estimated, 8f);   
    }

    private bool ShouldFleeFromStealthHit()
    {
        // A non-positive maximum HP skips the flee roll, which also avoids dividing by zero.
        if (_checkEnemyDeath == null || _checkEnemyDeath._enemyHPMax <= 0f)
            return false;

        // Health is taken as a fraction. 30 of 100 HP gives 0.3, under the default 0.35, and the
        // flee then has a 15% chance.
        float healthPercent = _checkEnemyDeath._enemyHP / _checkEnemyDeath._enemyHPMax;
        if (healthPercent > stealthLowHealthPercent)
            return false;

        return Random.value <= stealthFleeChance;
    }

    private void SetStealthHitFlag(bool value)
    {
        if (blackboard == null) return;

        BoolVariable variable = blackboard.GetVariable<BoolVariable>("isStealthHit");
        if (variable != null) variable.Value = value;
    }

    // -- Enemy lure and death --

    /// <summary>Enemy is damaged - neutral patrol breaks, guard goes to battle.</summary>
    private void OnDamaged()
    {
        if (!IsNeutral) return;

        BreakNeutralPatrol();
    }

    /// <summary>
    /// Removes peaceful behavior from guard: wipes his patrol, orders attack and
    /// view of player.
    /// </summary>
    private void BreakNeutralPatrol()
    {
        IsNeutral = false;
        // Dialogue is ended first so the agent is released before patrol and chase are reset.
        if (conversationActive) EndConversationLook();

        SetPatrolPath(null);
        EndChase();

        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = false;
            agent.ResetPath();
        }

        // If the behaviour tree is disabled, enable it so it starts checking for nearby threats.
        var tree = GetComponent<MBT.MonoBehaviourTree>();
        // A disabled tree is switched on so the now hostile guard acts.
        if (tree != null && !tree.enabled) tree.enabled = true;

        // The tree reads patrolPaths/currentTarget/lastKnownTargetPosition directly.
        Transform target = defaultTarget != null ? defaultTarget : currentTarget;
        if (target == null) return;

        SetCurrentTarget(target);
        BeginChase(target.position);
    }

    /// <summary>
    /// Called by Lure_NPC when the player hits a guard with a throwable beacon.
    /// <paramref name="targetPos"/> is where the beacon lands – the guard runs there.
    /// </summary>
    public void ActivateLure(Vector3 targetPos)
    {
        // The beacon point is snapped to mesh within 8 m; when the mesh is farther away, the raw
        // point is used.
        Vector3 nav = SnapToNavMesh(targetPos, 8f);
        lurePosition = nav;
        SetLureBlackboard(true, nav);
        hasHeardNoise = false;
        // Clearing noise and chase leaves the lure as the only pending goal.
        EndChase();
        BeginLureSteering(nav);
    }

    public void DeactivateLure()
    {
        SetLureBlackboard(false, lurePosition);
        RestoreSteering();
    }

    private void SetLureBlackboard(bool active, Vector3 destination)
    {
        if (blackboard == null)
            blackboard = GetComponent<MBT.Blackboard>();
        if (blackboard == null) return;

        BoolVariable boolVar = blackboard.GetVariable<BoolVariable>("isLureBB");
        // Both spellings of the blackboard flag are accepted, and the first one found is set.
        if (boolVar == null) boolVar = blackboard.GetVariable<BoolVariable>("IsLureBB");
        if (boolVar != null) boolVar.Value = active;

        Vector3Variable posVar = blackboard.GetVariable<Vector3Variable>("lurePosition");
        if (posVar != null) posVar.Value = destination;
    }

    /// <summary>Projects a target onto the NavMesh so the agent can path to it.</summary>
    public Vector3 SnapToNavMesh(Vector3 worldPos, float maxDistance = 4f)
    {
        if (NavMesh.SamplePosition(worldPos, out NavMeshHit hit, maxDistance, NavMesh.AllAreas))
            return hit.position;
        // When no mesh lies within maxDistance, the point comes back unchanged.
        return worldPos;
    }

    /// <summary>
    /// Steering for the lure run: full-speed run and a reliable arrival radius at the beacon
    /// (ignores a tiny inspector stoppingDistance).
    /// </summary>
    public void BeginLureSteering(Vector3 destination)
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        if (agent == null) return;

        CacheSteering();
        agent.speed = lureSpeed;
        // Acceleration is raised to at least lureSpeed²/4, so the run reaches full speed within
        // about 2 m. With lureSpeed 18 that is 81 m/s², taking 0.22 s and 18²/(2·81) = 2 m from
        // rest.
        agent.acceleration = Mathf.Max(agent.acceleration, lureSpeed * lureSpeed / 4f);
        agent.angularSpeed = Mathf.Max(agent.angularSpeed, 540f);
        agent.autoBraking = true;
        // A stopping distance of at least 1.25 m keeps the arrival radius used by HasReachedLure
        // reachable, even when the inspector value is tiny.
        agent.stoppingDistance = Mathf.Max(agent.stoppingDistance, 1.25f);
        // On a wall AlignToSurface turns the model, so the agent must not also rotate it around
        // world up.
        agent.updateRotation = !IsOnWall;

        if (!EnsureAgentOnNavMesh()) return;

        agent.isStopped = false;
        agent.SetDestination(destination);
    }

    /// <summary>
    /// Re-seats the NavMeshAgent after disable/enable or sight/chase state changes.
    /// Lure reattempts and other runtime re-seats can otherwise leave hasPath=false with velocity jitter.
    /// </summary>
    public bool EnsureAgentOnNavMesh(float sampleRadius = 12f)
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        if (agent == null) return false;
        // An agent disabled by knockback or elsewhere is switched back on before any path call.
        if (!agent.enabled) agent.enabled = true;
        if (agent.isOnNavMesh) return true;

        Vector3 pos = transform.position;
        // Samples are taken at the pivot, one metre above it, and at the pivot lowered by
        // baseOffset, in that order. The first one that finds mesh within sampleRadius wins.
        if (!NavMesh.SamplePosition(pos, out NavMeshHit hit, sampleRadius, NavMesh.AllAreas) &&
            !NavMesh.SamplePosition(pos + Vector3.up, out hit, sampleRadius, NavMesh.AllAreas) &&
            !NavMesh.SamplePosition(pos - Vector3.up * agent.baseOffset, out hit, sampleRadius, NavMesh.AllAreas))
            return false;

        // Turning the agent off, moving the transform and turning it back on seats the agent at
        // the sampled point. Warp is the fallback if the agent is still off the mesh.
        agent.enabled = false;
        transform.position = hit.position;
        agent.enabled = true;

        if (agent.isOnNavMesh)
            return true;

        return agent.Warp(hit.position);
    }

    /// <summary>Panic flee: nearest cover-prop (or safe away point), not farthest-from-player.</summary>
    public void FleeFrom(Vector3 threatPosition)
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        if (agent == null || !EnsureAgentOnNavMesh()) return;

        agent.isStopped = false;
        agent.speed = panicSpeed;
        agent.updateRotation = !IsOnWall;
        agent.SetDestination(FindFleePoint(threatPosition));
    }

    private void TickCoverFlee()
    {
        if (agent == null || currentTarget == null) return;

        float distToThreat = Vector3.Distance(transform.position, currentTarget.position);
        // Inside fleeDistance the guard keeps running to the best away point. Only outside it does
        // the guard head for cover and possibly end the flee.
        if (distToThreat <= fleeDistance)
        {
            FleeFrom(currentTarget.position);
            return;
        }

        if (!EnsureAgentOnNavMesh()) return;

        agent.isStopped = false;
        agent.speed = panicSpeed;
        agent.updateRotation = !IsOnWall;
        agent.SetDestination(FindCoverPoint(currentTarget.position));

        // Far enough from the threat and arrived at cover – the flee ends.
        if (distToThreat > fleeDistance &&
            agent.remainingDistance <= Mathf.Max(agent.stoppingDistance, 1.5f))
        {
            // IsFleeing is cleared only here, so Update keeps calling TickCoverFlee every frame
            // until the guard reaches cover out of range.
            IsFleeing = false;
        }
    }

    /// <summary>
    /// Picks a point away from the threat: either along a ray from the threat through the guard
    /// or the best cover-spot, whichever gains more distance from the threat.
    /// </summary>
    private Vector3 FindFleePoint(Vector3 threatPosition)
    {
        Vector3 away = transform.position - threatPosition;
        away.y = 0f;
        // When the threat stands on the guard's spot there is no away direction, so the guard
        // flees backwards.
        if (away.sqrMagnitude < 0.01f) away = -transform.forward;
        away.Normalize();

        Vector3 target = SnapToNavMesh(transform.position + away * fleeDistance, 8f);
        Vector3 cover = FindCoverPoint(threatPosition);

        // Cover wins only when it is safer than the straight ray.
        float targetSafety = Vector3.Distance(target, threatPosition) - Vector3.Distance(transform.position, threatPosition);
        float coverSafety = Vector3.Distance(cover, threatPosition) - Vector3.Distance(transform.position, threatPosition);
        return coverSafety > targetSafety ? cover : target;
    }

    /// <summary>Cover-spot far from the threat and close to the guard (higher score is better).</summary>
    private Vector3 FindCoverPoint(Vector3 threatPosition)
    {
        GameObject[] covers = GameObject.FindGameObjectsWithTag("CoverForNPC");
        // With no tagged cover, the guard's own position is returned, which gains no distance from
        // the threat.
        Vector3 best = transform.position;
        float bestScore = float.NegativeInfinity;

        for (int i = 0; i < covers.Length; i++)
        {
            if (covers[i] == null) continue;

            Vector3 candidate = SnapToNavMesh(covers[i].transform.position, 4f);
            float distFromThreat = Vector3.Distance(candidate, threatPosition);
            float distFromSelf = Vector3.Distance(candidate, transform.position);
            // Distance from the threat counts fully and the guard's own distance counts a quarter.
            // A cover 20 m from the threat and 8 m from the guard scores 20 − 2 = 18.
            float score = distFromThreat - distFromSelf * 0.25f;

            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>Eases off as the guard closes on the beacon so the arrival can finish inside the pickup radius.</summary>
    public void TickLureApproach(float slowdownDistance = 6f, float minSpeed = 2.5f)
    {
        // While a path is pending, remainingDistance still belongs to the previous path.
        if (agent == null || !agent.enabled || agent.pathPending) return;

        float remaining = agent.remainingDistance;
        // remainingDistance is infinite while the end of the path is unknown, and the speed is
        // left unchanged then.
        if (float.IsInfinity(remaining)) return;
        if (remaining <= slowdownDistance)
            agent.speed = Mathf.Lerp(minSpeed, lureSpeed, remaining / slowdownDistance);
        else
            agent.speed = lureSpeed;
    }

    /// <summary>True when the guard is close enough to the beacon.</summary>
    public bool HasReachedLure(float stopDistance)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;
        if (agent.pathPending || !agent.hasPath) return false;

        if (float.IsInfinity(agent.remainingDistance)) return false;

        // The pickup radius is never smaller than the agent's stopping distance, otherwise the
        // agent would halt outside it and never count as arrived.
        float pickupRadius = Mathf.Max(stopDistance, agent.stoppingDistance);
        if (agent.remainingDistance > pickupRadius) return false;

        Vector3 vel = agent.velocity;
        vel.y = 0f;
        // Arrival needs either a horizontal speed under 2.8 m/s or being within 0.4 m of the path
        // end, so a guard still running through the radius is not counted yet.
        return vel.magnitude < 2.8f || agent.remainingDistance <= 0.4f;
    }

    private void CacheSteering()
    {
        // Only the first call records values, so a second lure started before DeactivateLure
        // cannot store the lure speeds as defaults. The flag is never cleared, so every later
        // restore returns to the values seen at the first lure.
        if (_steeringCached || agent == null) return;
        _defaultAgentSpeed = agent.speed;
        _defaultAgentAccel = agent.acceleration;
        _defaultAgentAngular = agent.angularSpeed;
        _defaultAgentStopping = agent.stoppingDistance;
        _defaultAutoBraking = agent.autoBraking;
        _steeringCached = true;
    }

    private void RestoreSteering()
    {
        if (!_steeringCached || agent == null) return;
        agent.speed = _defaultAgentSpeed;
        agent.acceleration = _defaultAgentAccel;
        agent.angularSpeed = _defaultAgentAngular;
        agent.stoppingDistance = _defaultAgentStopping;
        agent.autoBraking = _defaultAutoBraking;
    }

    /// <summary>Called by BuffSystem – knocks the NPC back with physics.</summary>
    public void ApplyKnockback(Vector3 force, float duration)
    {
        if (rb == null) return;
        StartCoroutine(KnockbackRoutine(force, duration));
    }

    private System.Collections.IEnumerator KnockbackRoutine(Vector3 force, float duration)
    {
        // The agent is disabled first so it cannot pull the body back while physics moves it.
        if (agent.enabled) agent.enabled = false;
        rb.isKinematic = false;
        rb.velocity = Vector3.zero;
        rb.AddForce(force, ForceMode.Impulse);

        yield return new WaitForSeconds(duration);

        rb.velocity = Vector3.zero;
        rb.isKinematic = true;

        // The agent is re-enabled only when mesh lies within 2 m of the landing spot. Otherwise it
        // stays disabled until EnsureAgentOnNavMesh turns it on.
        if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
        {
            transform.position = hit.position;
            agent.enabled = true;
            if (currentTarget != null)
                agent.SetDestination(currentTarget.position);
        }
    }

    /// <summary>
    /// Dialog control: stops the guard and hands its rotation over to the conversation look.
    /// </summary>
    public void BeginConversationLook()
    {
        conversationActive = true;
        if (agent != null && agent.enabled)
        {
            agent.isStopped = true;
            agent.updateRotation = false;
        }
    }

    public void EndConversationLook()
    {
        conversationActive = false;
        if (agent != null && agent.enabled)
        {
            agent.isStopped = false;
            agent.updateRotation = !IsOnWall;
        }
    }

    public void BecomeNeutral()
    {
        IsNeutral = true;
        hasHeardNoise = false;
        EndChase();
        // Chase must stop, but peaceful pursuit keeps lastKnownTargetPosition as the destination.
        isTargetVisible = false;
        NotifyVisibility(false);
    }

    private void NotifyVisibility(bool visible)
    {
        OnVisibilityChanged?.Invoke(visible);

        // The HUD flag is raised only for a hostile guard that sees the player.
        bool spottingPlayer = visible && !IsNeutral && IsSpottingPlayer();
        HudStatusEvents.SetEnemySpottingPlayer(this, spottingPlayer);
    }

    private bool IsSpottingPlayer()
    {
        if (currentTarget == null) return false;

        if (currentTarget.CompareTag("Player")) return true;

        // A target counts as the player by its tag, or by an FPSInputs component on it or on a
        // parent.
        return currentTarget.GetComponentInParent<FPSInputs>() != null;
    }

    private void OnDied(DamageType type)
    {
        isTargetVisible = false;
        NotifyVisibility(false);
    }

    private void OnDisable()
    {
        // The flag is cleared on both disable and destroy, so the HUD keeps no stale spotting
        // state.
        HudStatusEvents.SetEnemySpottingPlayer(this, false);
    }

    private void OnDestroy()
    {
        if (_checkEnemyDeath != null)
        {
            _checkEnemyDeath.OnDamaged -= OnDamaged;
            _checkEnemyDeath.OnDeath -= OnDied;
        }

        HudStatusEvents.SetEnemySpottingPlayer(this, false);
    }
}
