/*
 * Drives a SpriteEnemy sniper that looks for ground at least heightAdvantage above the player,
 * holds there and shoots. It crosses NavMesh links with its own arcing jump instead of the agent's
 * automatic traversal. Update checks, in order: an ongoing jump, a link start, the enemy's own
 * attack, a timed replan, and then a shot. Plan shares the _holding flag with TryShoot. Jumps
 * found obstructed are stored in _blocked for 4 s, so perch search, path checks and link traversal
 * all skip them.
 */
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(SpriteEnemy))]
public class SpriteSniper : MonoBehaviour
{
    [Header("Высота")]
    [Tooltip("Насколько выше игрока должна быть точка, с которой снайпер стреляет.")]
    [SerializeField] private float heightAdvantage = 1.4f;
    [SerializeField] private float searchRadius = 24f;
    [SerializeField] private float repositionInterval = 0.8f;
    [Tooltip("Слои стен и пола. Прыжок отменяется, если дуга их пересекает.")]
    [SerializeField] private LayerMask geometryMask;
    [Tooltip("Перепад, начиная с которого участок пути считается прыжком.")]
    [SerializeField] private float minJumpRise = 0.75f;

    [Header("Прыжок")]
    [SerializeField] private float jumpSpeed = 6.5f;
    [SerializeField] private float maxArcHeight = 2.2f;

    [Header("Стрельба")]
    [SerializeField] private Transform bulletSpawn;
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private float fireRange = 22f;
    [SerializeField] private float minStandoff = 6f;
    [SerializeField] private float fireInterval = 1.35f;
    [SerializeField] private float shotSpeed = 32f;
    [Tooltip("Слои, через которые нельзя стрелять. Environment и враги блокируют отдельно.")]
    [SerializeField] private LayerMask shotBlockMask;

    private SpriteEnemy _enemy;
    private NavMeshAgent _agent;
    private NavMeshPath _path;
    /// <summary>
    /// Scene links are cached and refreshed at most every 1.25 s by TryFindPerch. The array starts
    /// empty, so perch search before the first scan only samples high ground.
    /// </summary>
    private NavMeshLink[] _links = System.Array.Empty<NavMeshLink>();

    private Vector3 _goal;
    private float _nextPlan;
    private float _nextLinkScan;
    private float _nextShot;
    /// <summary>
    /// True while Plan judges the current spot a valid firing position. TryShoot fires only while
    /// it is set and clears it when the line of fire is lost.
    /// </summary>
    private bool _holding;
    private bool _jumping;
    private float _jumpTime;
    private float _jumpDuration;
    private float _jumpArc;
    /// <summary>
    /// The jump endpoints are body points, meaning NavMesh points raised by the agent's baseOffset.
    /// </summary>
    private Vector3 _jumpStart;
    private Vector3 _jumpEnd;

    private readonly System.Collections.Generic.List<BlockedJump> _blocked = new System.Collections.Generic.List<BlockedJump>();

    /// <summary>
    /// Holds the endpoints in NavMesh coordinates, an expiry time, and the NavMeshLink that owns
    /// the link (null if the owner is some other type) so it can be re-added later.
    /// </summary>
    private struct BlockedJump
    {
        public Vector3 Start;
        public Vector3 End;
        public float Until;
        public NavMeshLink Link;
    }

    private void Awake()
    {
        _enemy = GetComponent<SpriteEnemy>();
        _agent = GetComponent<NavMeshAgent>();
        _path = new NavMeshPath();
        _enemy.HasCustomMove = true;

        if (bulletSpawn == null)
        {
            bulletSpawn = SpriteEnemyFire.FindBulletSpawn(transform);
        }
        // A zero mask counts as unset and is replaced with a fixed fallback; the shot mask falls
        // back to SpriteEnemyFire's default.
        if (geometryMask.value == 0)
        {
            geometryMask = 9;
        }
        if (shotBlockMask.value == 0)
        {
            shotBlockMask = SpriteEnemyFire.DefaultBlockMask();
        }
    }

    private void Update()
    {
        if (_enemy == null || _enemy.IsDead) return;

        // The agent is re-read from SpriteEnemy every frame rather than trusting the one cached in
        // Awake.
        _agent = _enemy.Agent;
        if (_agent == null || !_agent.enabled) return;

        // With automatic traversal off, the agent halts on a link with isOnOffMeshLink set, so
        // this script can decide whether to jump or abort.
        _agent.autoTraverseOffMeshLink = false;
        _enemy.HasCustomMove = true;

        Transform target = _enemy.TargetPlayer;
        // A jump in progress is finished even when the target is gone.
        if (target == null && !_jumping) return;

        if (_jumping)
        {
            AdvanceJump();
            return;
        }

        if (_agent.isOnOffMeshLink)
        {
            BeginJumpOrAbort();
            return;
        }

        // While the enemy attacks or the player is within its attack range, the sniper neither
        // plans nor shoots.
        if (_enemy.IsAttacking || _enemy.IsPlayerInAttackRange())
        {
            return;
        }

        // AdvanceJump, AbortLink and TryShoot set _nextPlan to now to force a replan on this
        // branch.
        if (Time.time >= _nextPlan)
        {
            _nextPlan = Time.time + repositionInterval;
            Plan(target);
        }

        TryShoot(target);
    }

    /// <summary>
    /// Chooses a move from four cases. Example with heightAdvantage 1.4 and the player at y 0: a
    /// sniper at y 2 counts as high. With a clear shot within fireRange it holds; if only high, it
    /// moves closer on the same level. If not high, it tries a perch. Failing that, it holds when
    /// the shot is clear and the distance lies between minStandoff and fireRange, and otherwise
    /// moves to a standoff point.
    /// </summary>
    private void Plan(Transform player)
    {
        PruneBlocked();

        // nextPosition is the agent's simulated position, which AdvanceJump keeps in step during
        // jumps.
        Vector3 from = _agent.nextPosition;
        Vector3 aim = SpriteEnemyFire.AimPoint(player);
        float distance = HorizontalDistance(from, player.position);
        bool shotClear = SpriteEnemyFire.HasClearShot(Eye(from), aim, transform, ShotMask());
        bool high = from.y >= player.position.y + heightAdvantage;

        if (high && shotClear && distance <= fireRange)
        {
            _holding = true;
            _enemy.HoldPosition();
            return;
        }

        if (high)
        {
            _holding = false;
            _enemy.SetMoveTarget(CloserOnThisHeight(from, player.position));
            return;
        }

        if (TryFindPerch(from, player, out Vector3 perch))
        {
            _goal = perch;
            _holding = false;
            _enemy.SetMoveTarget(perch);
            return;
        }

        // This assignment also clears _holding whenever the fallback holding test fails.
        _holding = shotClear && distance <= fireRange && distance >= minStandoff;
        if (_holding)
        {
            _enemy.HoldPosition();
            return;
        }

        _enemy.SetMoveTarget(StandoffPoint(from, player.position, distance));
    }

    /// <summary>
    /// Scores every candidate through ConsiderStandPoint, links first and then sampled high ground.
    /// Because bestScore starts at float.MinValue, the first candidate that passes all checks is
    /// always accepted.
    /// </summary>
    private bool TryFindPerch(Vector3 from, Transform player, out Vector3 perch)
    {
        perch = from;
        float bestScore = float.MinValue;
        bool found = false;

        if (Time.time >= _nextLinkScan)
        {
            _links = Object.FindObjectsOfType<NavMeshLink>();
            _nextLinkScan = Time.time + 1.25f;
        }

        for (int i = 0; i < _links.Length; i++)
        {
            ConsiderLink(from, player, _links[i], ref perch, ref bestScore, ref found);
        }

        ConsiderHighGround(from, player, ref perch, ref bestScore, ref found);
        return found;
    }

    /// <summary>
    /// The perch is the upper end of a link that rises by at least minJumpRise, and the jump is
    /// checked from the lower end up. Example: a=(0,0,0), b=(3,2,0), minJumpRise 0.75 gives rise 2,
    /// so the stand point is b. A bidirectional link that drops that far uses a as the perch
    /// instead. Links with a smaller height difference are ignored.
    /// </summary>
    private void ConsiderLink(Vector3 from, Transform player, NavMeshLink link,
        ref Vector3 perch, ref float bestScore, ref bool found)
    {
        if (!IsUsableLink(link)) return;

        Vector3 a = link.transform.TransformPoint(link.startPoint);
        Vector3 b = link.transform.TransformPoint(link.endPoint);
        float rise = b.y - a.y;

        if (rise >= minJumpRise)
        {
            ConsiderStandPoint(from, player, b, a, b, ref perch, ref bestScore, ref found);
            return;
        }

        if (link.bidirectional && -rise >= minJumpRise)
        {
            ConsiderStandPoint(from, player, a, b, a, ref perch, ref bestScore, ref found);
        }
    }

    /// <summary>
    /// Probes 8 directions 45° apart around the player, alternating between rings at 0.45 and 0.9
    /// of searchRadius (10.8 m and 21.6 m with the default 24). Each probe sits heightAdvantage + 2
    /// above the player and is snapped to NavMesh within 3.5 m. The same point is passed as both
    /// jump ends, so the jump check is skipped.
    /// </summary>
    private void ConsiderHighGround(Vector3 from, Transform player,
        ref Vector3 perch, ref float bestScore, ref bool found)
    {
        const int samples = 8;
        for (int i = 0; i < samples; i++)
        {
            float angle = i * Mathf.PI * 2f / samples;
            float ring = searchRadius * (i % 2 == 0 ? 0.45f : 0.9f);
            Vector3 guess = player.position + new Vector3(
                Mathf.Cos(angle) * ring,
                heightAdvantage + 2f,
                Mathf.Sin(angle) * ring);

            if (!NavMesh.SamplePosition(guess, out NavMeshHit hit, 3.5f, _agent.areaMask)) continue;

            ConsiderStandPoint(from, player, hit.position, hit.position, hit.position, ref perch, ref bestScore, ref found);
        }
    }

    /// <summary>
    /// Проверяет, можно ли встать в данной точке: NavMesh, путь к ней и линия огня не заблокированы.
    /// Лучшая по очкам точка сохраняется в perch.
    /// </summary>
    private void ConsiderStandPoint(Vector3 from, Transform player, Vector3 stand,
        Vector3 jumpFrom, Vector3 jumpTo,
        ref Vector3 perch, ref float bestScore, ref bool found)
    {
        if (!NavMesh.SamplePosition(stand, out NavMeshHit standHit, 1.5f, _agent.areaMask)) return;
        // Rejects a sample that snapped more than 0.75 m below the requested point, such as the
        // floor beneath a ledge.
        if (standHit.position.y < stand.y - 0.75f) return;

        stand = NudgeTowardPlayer(standHit.position, player.position);
        // The height rule is checked after nudging, so a nudge that drops the point below the
        // player's height plus heightAdvantage disqualifies it.
        if (stand.y < player.position.y + heightAdvantage) return;

        Vector3 toPlayer = stand - player.position;
        toPlayer.y = 0f;
        if (toPlayer.sqrMagnitude > searchRadius * searchRadius) return;

        // Only link candidates have distinct jump ends, so only they are tested against blocked
        // entries and the arc sweep.
        if (jumpFrom != jumpTo && (IsBlocked(jumpFrom, jumpTo) || !JumpIsClear(BodyPoint(jumpFrom), BodyPoint(jumpTo))))
        {
            return;
        }

        if (!PathIsClear(from, stand, out float pathLength)) return;
        if (!SpriteEnemyFire.HasClearShot(Eye(stand), SpriteEnemyFire.AimPoint(player), transform, ShotMask())) return;

        float distance = toPlayer.magnitude;
        // Height dominates the score, and path length costs little. Example: 3 m above the player
        // with a 20 m path gives 9 − 2.4 = 6.6. At a horizontal distance of 25 m with fireRange
        // 22, 3 more is subtracted, giving 3.6.
        float score = (stand.y - player.position.y) * 3f - pathLength * 0.12f;
        if (distance > fireRange) score -= distance - fireRange;
        // On a tie, the earlier candidate is kept.
        if (score <= bestScore) return;

        bestScore = score;
        perch = stand;
        found = true;
    }

    private bool IsUsableLink(NavMeshLink link)
    {
        // A link must be active and built for this agent's type.
        return link != null && link.isActiveAndEnabled && _agent != null && link.agentTypeID == _agent.agentTypeID;
    }

    /// <summary>
    /// Сдвигает точку к игроку, к краю площадки, если там она остаётся на той же высоте.
    /// </summary>
    private Vector3 NudgeTowardPlayer(Vector3 stand, Vector3 player)
    {
        Vector3 flat = player - stand;
        flat.y = 0f;
        // Within 0.2 m horizontally (0.04 is 0.2 squared), no nudge is made.
        if (flat.sqrMagnitude < 0.04f) return stand;

        // The point moves 0.8 m toward the player. It is kept only if NavMesh lies within 1.2 m
        // and is no more than 0.4 m lower, so the nudge does not step off the edge.
        Vector3 nudged = stand + flat.normalized * 0.8f;
        if (NavMesh.SamplePosition(nudged, out NavMeshHit hit, 1.2f, _agent.areaMask) &&
            hit.position.y >= stand.y - 0.4f)
        {
            return hit.position;
        }

        return stand;
    }

    /// <summary>
    /// Путь годится, только если он полный и каждый участок-прыжок на нём не помечен заблокированным
    /// и его дуга свободна. Попутно считается длина пути.
    /// </summary>
    private bool PathIsClear(Vector3 from, Vector3 to, out float length)
    {
        length = 0f;

        // The shared _path is reused; a partial or invalid path fails.
        if (!NavMesh.CalculatePath(from, to, _agent.areaMask, _path) || _path.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }

        Vector3[] corners = _path.corners;
        // When this returns false midway, length holds only the part summed so far.
        for (int i = 1; i < corners.Length; i++)
        {
            Vector3 c0 = corners[i - 1];
            Vector3 c1 = corners[i];
            length += Vector3.Distance(c0, c1);

            if (!IsJumpSegment(c0, c1)) continue;
            if (IsBlocked(c0, c1) || !JumpIsClear(BodyPoint(c0), BodyPoint(c1))) return false;
        }

        return true;
    }

    /// <summary>
    /// Участок считается прыжком, если в промежуточных точках нет NavMesh или его высота сильно отличается.
    /// </summary>
    private bool IsJumpSegment(Vector3 from, Vector3 to)
    {
        const int samples = 3;
        for (int i = 1; i <= samples; i++)
        {
            // Samples at 1/4, 1/2 and 3/4 along the segment, each within 0.55 m of NavMesh.
            Vector3 point = Vector3.Lerp(from, to, i / (float)(samples + 1));
            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, 0.55f, _agent.areaMask)) return true;
            if (Mathf.Abs(hit.position.y - point.y) > 0.8f) return true;
        }
        return false;
    }

    private void BeginJumpOrAbort()
    {
        OffMeshLinkData data = _agent.currentOffMeshLinkData;
        Vector3 navFrom = data.startPos;
        Vector3 navTo = data.endPos;
        // Link endpoints are NavMesh positions; the arc is computed at body height.
        Vector3 from = BodyPoint(navFrom);
        Vector3 to = BodyPoint(navTo);

        if (IsBlocked(navFrom, navTo) || !JumpIsClear(from, to))
        {
            AbortLink(navFrom, navTo);
            return;
        }

        _jumping = true;
        _jumpStart = from;
        _jumpEnd = to;
        _jumpArc = ArcHeight(from, to);
        _jumpTime = 0f;
        float distance = Vector3.Distance(from, to);
        // Duration is distance over jumpSpeed, with a floor of 0.18 s and a speed floor of 0.1.
        // Example: a 5 m jump at 6.5 takes about 0.77 s.
        _jumpDuration = Mathf.Max(0.18f, distance / Mathf.Max(0.1f, jumpSpeed));
        // With updatePosition off, the agent stops moving the transform while AdvanceJump places
        // it directly.
        _agent.updatePosition = false;
        _agent.isStopped = false;
    }

    private void AdvanceJump()
    {
        _jumpTime += Time.deltaTime;
        float t = _jumpDuration <= 0f ? 1f : Mathf.Clamp01(_jumpTime / _jumpDuration);
        Vector3 p = JumpPoint(_jumpStart, _jumpEnd, t, _jumpArc);
        transform.position = p;
        // Subtracting baseOffset keeps the agent's internal position on NavMesh height beneath the
        // body.
        _agent.nextPosition = p - Vector3.up * _agent.baseOffset;
        if (t < 1f) return;

        _jumping = false;
        _agent.updatePosition = true;
        // CompleteOffMeshLink runs only after t reaches 1 and updatePosition is restored, so the
        // agent resumes from the landing point.
        _agent.CompleteOffMeshLink();
        _nextPlan = Time.time;
    }

    private void AbortLink(Vector3 start, Vector3 end)
    {
        // The link is switched off for every agent until PruneBlocked re-adds it after 4 s. For
        // those 4 s it is also skipped by perch search and path checks, which stops the agent from
        // retrying it at once.
        RememberBlocked(start, end);
        _agent.ActivateCurrentOffMeshLink(false);
        _agent.updatePosition = true;
        _agent.isStopped = false;

        // If the agent is still on the link or has left the NavMesh, it is warped back to the link
        // start before its path is cleared.
        if (_agent.isOnOffMeshLink || !_agent.isOnNavMesh) _agent.Warp(start);
        _agent.ResetPath();
        _holding = false;
        _nextPlan = Time.time;
    }

    /// <summary>
    /// Проверяет саму дугу прыжка сферой размером с корпус агента.
    /// </summary>
    private bool JumpIsClear(Vector3 from, Vector3 to)
    {
        // Sweeping only t from 0.06 to 0.84 keeps the sphere off the takeoff ground. The landing
        // is then checked separately with a smaller sphere aimed 0.15 m above the end point.
        const float lo = 0.06f, hi = 0.84f;

        // The radius is 0.8 of the agent radius, at least 0.18, or 0.28 without an agent.
        float radius = (_agent != null) ? Mathf.Max(0.18f, _agent.radius * 0.8f) : 0.28f;
        float arc = ArcHeight(from, to);
        float dist = Vector3.Distance(from, to);
        // About one step per 0.45 m of straight distance, at least 3. Example: 5 m gives 12 steps.
        int steps = Mathf.Max(3, Mathf.CeilToInt(dist / 0.45f));
        Vector3 start = JumpPoint(from, to, lo, arc);

        for (int i = 1; i <= steps; i++)
        {
            float t = Mathf.Lerp(lo, hi, i / (float)steps);
            Vector3 end = JumpPoint(from, to, t, arc);
            if (SegmentBlocked(start, end, radius, from, to)) return false;
            Debug.DrawLine(start, end, Color.yellow, 0.15f);
            start = end;
        }

        return !SegmentBlocked(start, to + Vector3.up * 0.15f, radius * 0.7f, from, to);
    }

    /// <summary>
    /// Sphere-casts along the segment. A hit on the sniper's own colliders or on flat ground near
    /// the jump ends is stepped past by its distance plus 0.05 m, and the cast continues. After
    /// four such ignored hits the segment counts as clear.
    /// </summary>
    private bool SegmentBlocked(Vector3 from, Vector3 to, float radius, Vector3 jumpFrom, Vector3 jumpTo)
    {
        Vector3 delta = to - from;
        float remaining = delta.magnitude;
        if (remaining < 0.001f) return false;

        Vector3 direction = delta / remaining;
        Vector3 origin = from;

        for (int i = 0; i < 4 && remaining > 0.02f; i++)
        {
            if (!Physics.SphereCast(origin, radius, direction, out RaycastHit hit, remaining, geometryMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            if (!IsOwnCollider(hit.collider) && !IsGroundUnderJump(hit, jumpFrom, jumpTo))
            {
                Debug.DrawLine(origin, hit.point, Color.red, 0.4f);
                return true;
            }

            float step = Mathf.Max(0.05f, hit.distance + 0.05f);
            origin += direction * step;
            remaining -= step;
        }

        return false;
    }

    // Касания пола под концами прыжка не считаются блокировкой.
    // Слишком крутая поверхность (больше 42°) полом не считается.
    private bool IsGroundUnderJump(RaycastHit hit, Vector3 from, Vector3 to)
    {
        if (Vector3.Angle(hit.normal, Vector3.up) > 42f) return false;

        // With body-point endpoints, this is the NavMesh height of the lower end. Hits up to 0.3 m
        // above it count as ground.
        float ground = Mathf.Min(from.y, to.y) - (_agent != null ? _agent.baseOffset : 1f);
        return hit.point.y <= ground + 0.3f;
    }

    private Vector3 JumpPoint(Vector3 from, Vector3 to, float t, float arc)
    {
        // 4(t − t²) is 0 at both ends and 1 at t = 0.5. Example: arc 1.2 at t = 0.25 gives
        // 1.2·4·0.1875 = 0.9 m of lift.
        float height = arc * 4f * (t - t * t);
        return Vector3.Lerp(from, to, t) + Vector3.up * height;
    }

    private float ArcHeight(Vector3 from, Vector3 to)
    {
        // The arc is 0.45 plus 0.18 per horizontal metre plus 0.12 per metre of climb, clamped to
        // [0.45, maxArcHeight]. Example: 4 m across and 2 m up gives 0.45 + 0.72 + 0.24 = 1.41.
        // Drops add nothing, because rise is floored at 0.
        float rise = Mathf.Max(0f, to.y - from.y);
        float across = Vector3.Distance(new Vector3(from.x, 0f, from.z), new Vector3(to.x, 0f, to.z));
        return Mathf.Clamp(0.45f + across * 0.18f + rise * 0.12f, 0.45f, maxArcHeight);
    }

    private Vector3 BodyPoint(Vector3 navMeshPoint)
    {
        float offset = _agent != null ? _agent.baseOffset : 0f;
        return navMeshPoint + Vector3.up * offset;
    }

    private Vector3 Eye(Vector3 navMeshPoint)
    {
        // When bulletSpawn is assigned, its current world position is returned whatever point is
        // passed in.
        if (bulletSpawn != null) return bulletSpawn.position;
        return BodyPoint(navMeshPoint) + Vector3.up * 0.35f;
    }

    private LayerMask ShotMask()
    {
        if (shotBlockMask.value == 0) return SpriteEnemyFire.DefaultBlockMask();
        return shotBlockMask;
    }

    private void TryShoot(Transform player)
    {
        // Shots need a hold, no jump in progress, and an expired cooldown.
        if (!_holding || _jumping || Time.time < _nextShot) return;

        Vector3 from = Eye(_agent.nextPosition);
        Vector3 aim = SpriteEnemyFire.AimPoint(player);
        // Range is measured horizontally from the agent's simulated position.
        if (HorizontalDistance(_agent.nextPosition, player.position) > fireRange) return;
        // Losing the line of fire drops the hold and forces a replan on the next frame.
        if (!SpriteEnemyFire.HasClearShot(from, aim, transform, ShotMask()))
        {
            _holding = false;
            _nextPlan = Time.time;
            return;
        }

        // Точка выстрела вынесена из корпуса заранее, поэтому проверка спавна не нужна.
        float reserve = bulletSpawn != null ? 0f : 0.45f;
        // The cooldown starts only when Fire reports success, so a failed attempt retries next
        // frame.
        if (!SpriteEnemyFire.Fire(_enemy, bulletPrefab, from, aim - from, shotSpeed, reserve)) return;
        _nextShot = Time.time + fireInterval;
    }

    /// <summary>
    /// Позиция на текущей высоте снайпера, ближе к игроку. Если там не остаться выше игрока,
    /// целью становится сам игрок.
    /// </summary>
    private Vector3 CloserOnThisHeight(Vector3 from, Vector3 player)
    {
        Vector3 toward = player - from;
        toward.y = 0f;
        if (toward.sqrMagnitude < 0.01f) return from;

        // The step toward the player is capped at half fireRange, with a minimum of 2 m, and never
        // passes the player horizontally. With fireRange 22 it is at most 11 m.
        float distance = Mathf.Min(toward.magnitude, Mathf.Max(2f, fireRange * 0.5f));
        Vector3 candidate = from + toward.normalized * distance;
        candidate.y = from.y;

        // The spot is accepted only if NavMesh lies within 3 m and it stays at least half of
        // heightAdvantage above the player (0.7 m by default).
        if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 3f, _agent.areaMask) &&
            hit.position.y >= player.y + heightAdvantage * 0.5f)
        {
            return hit.position;
        }

        return player;
    }

    /// <summary>
    /// Далеко от игрока — идти к нему; слишком близко — отойти на minStandoff.
    /// </summary>
    private Vector3 StandoffPoint(Vector3 from, Vector3 player, float distance)
    {
        if (distance >= minStandoff) return player;

        // When the sniper stands on the player's spot, its forward direction picks the side to
        // back away to.
        Vector3 away = from - player;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = transform.forward;
        away.y = 0f;
        return player + away.normalized * minStandoff;
    }

    /// <summary>
    /// This must run while the agent is still on the link, because it reads the link owner from
    /// currentOffMeshLinkData.
    /// </summary>
    private void RememberBlocked(Vector3 start, Vector3 end)
    {
        _blocked.Add(new BlockedJump
        {
            Start = start,
            End = end,
            Until = Time.time + 4f,
            Link = _agent.currentOffMeshLinkData.owner as NavMeshLink
        });
    }

    /// <summary>
    /// Both ends must match within 0.6 m (0.36 is 0.6 squared) in the same order, so the reverse
    /// direction of a link does not match. Expired entries are ignored even before pruning.
    /// </summary>
    private bool IsBlocked(Vector3 start, Vector3 end)
    {
        for (int i = 0; i < _blocked.Count; i++)
        {
            BlockedJump b = _blocked[i];
            if (Time.time > b.Until) continue;
            if ((b.Start - start).sqrMagnitude < 0.36f && (b.End - end).sqrMagnitude < 0.36f) return true;
        }
        return false;
    }

    private void PruneBlocked()
    {
        // Runs only at the start of Plan, so links are re-added no sooner than the next replan
        // after expiry. Iterating backwards keeps RemoveAt from skipping entries.
        for (int i = _blocked.Count - 1; i >= 0; i--)
        {
            // Re-adding the link makes it usable again after AbortLink switched it off.
            if (Time.time > _blocked[i].Until && _blocked[i].Link != null) _blocked[i].Link.UpdateLink();
            if (Time.time > _blocked[i].Until) _blocked.RemoveAt(i);
        }
    }

    private bool IsOwnCollider(Collider other)
    {
        // Colliders on the sniper's own transform or any child are ignored by the jump sweep.
        return other != null && other.transform.IsChildOf(transform);
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }
}
