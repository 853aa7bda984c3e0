/*
 * Runs a scene in which brawlers press a victim NPC, then decides who gets a reward item. Start
 * puts everyone into Pressing, and damage to any brawler or an AggroGroup call switches to
 * Fighting. If every brawler dies while the victim lives, the victim waits for the player, drops
 * the item for pickup once the player is close, and walks a patrol path. If the victim dies first,
 * the item spawns at its body, the nearest living brawler grabs it, and the survivors flee along
 * the escape path. Update ticks the current state, and a static list of enabled encounters maps
 * brawlers to their group.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class BrawlerPressEncounter : MonoBehaviour
{
    [Header("Участники")]
    [SerializeField] private HandleEnemyLifeDeath victim;
    [SerializeField] private BrawlerMelee[] brawlers;

    [Header("Награда")]
    [Tooltip("Префаб предмета. После победы NPC ждёт игрока, отдаёт предмет и уходит на патруль.")]
    [SerializeField] private GameObject dropItemPrefab;
    /// <summary>
    /// Added to the drop origin, so by default the item spawns 0.6 units above the victim's
    /// position.
    /// </summary>
    [SerializeField] private Vector3 dropOffset = new Vector3(0f, 0.6f, 0f);
    /// <summary>
    /// World-space distance between victim and player that triggers the handover: with 2.2 it fires
    /// on the first frame the player is within 2.2 units.
    /// </summary>
    [SerializeField] private float approachDistance = 2.2f;

    [Header("Анимация")]
    [Tooltip("Bool у бравлеров и NPC на время пресса.")]
    [SerializeField] private string pressBool = "IsPressing";
    [Tooltip("Trigger у NPC в момент агра. Вызывается один раз.")]
    [SerializeField] private string victimAggroTrigger = "IsScared";
    [Tooltip("Trigger выхода из IsScared (Neutral-IsScaredOut). Вызывается один раз.")]
    [SerializeField] private string victimAggroExitTrigger = "IsScaredOut";
    [Tooltip("Trigger у NPC в момент выдачи предмета.")]
    [SerializeField] private string giveItemTrigger = "GiveItem";

    [Header("Уход после кражи")]
    [SerializeField] private float stealSpeed = 10f;
    /// <summary>
    /// The stealer grabs the item once it is within this distance of it; this must stay above the
    /// 0.2 stopping distance set in StartSteal, or the agent would halt before reaching range.
    /// </summary>
    [SerializeField] private float pickupDistance = 1.1f;
    [SerializeField] private float escapeSpeed = 5.5f;
    [Tooltip("Точки пути бравлеров, если они украли предмет.")]
    [SerializeField] private PatrolPaths escapePath;
    [Tooltip("Точки патруля NPC после того, как отдал предмет игроку.")]
    [SerializeField] private PatrolPaths victimPatrolPath;
    [SerializeField] private float victimWalkSpeed = 3f;
    /// <summary>
    /// Shared by the victim patrol tick and the escape tick: an agent advances to its next waypoint
    /// once its remaining path is at most this long.
    /// </summary>
    [SerializeField] private float waypointReachDistance = 0.6f;

    /// <summary>
    /// Holds every enabled encounter so the static lookups can answer from any brawler; OnEnable
    /// adds and OnDisable/OnDestroy remove, so disabled encounters are never found.
    /// </summary>
    private static readonly List<BrawlerPressEncounter> ActiveEncounters = new List<BrawlerPressEncounter>();

    /// <summary>
    /// Update has no case for Fighting or Done, so in those states the brawlers run their own logic
    /// and this class only reacts to damage and death events.
    /// </summary>
    private enum State
    {
        Pressing,
        Fighting,
        WaitingForPlayer,
        VictimLeaving,
        Stealing,
        Escaping,
        Done
    }

    private State _state = State.Pressing;
    /// <summary>
    /// Parallel to brawlers by index; an entry stays null where the brawler slot is empty or has no
    /// HandleEnemyLifeDeath, and OnDestroy unsubscribes from exactly these entries.
    /// </summary>
    private HandleEnemyLifeDeath[] _brawlerLives;
    private GameObject _droppedItem;
    private BrawlerMelee _stealer;
    /// <summary>
    /// Set by the first DropItem call even if no prefab is assigned, so the item is spawned at most
    /// once per encounter.
    /// </summary>
    private bool _itemDropped;
    private bool _itemStolen;
    private bool _playerRewarded;
    /// <summary>
    /// Orders the victim animations: the scared-out trigger can only fire after the scared
    /// animation has played, and each fires at most once.
    /// </summary>
    private bool _victimScaredPlayed;
    private bool _victimScaredExitPlayed;

    private void Awake()
    {
        // An unassigned array becomes empty so every later loop over brawlers can skip a null
        // check on the array itself.
        if (brawlers == null) brawlers = new BrawlerMelee[0];
        _brawlerLives = new HandleEnemyLifeDeath[brawlers.Length];
        for (int i = 0; i < brawlers.Length; i++)
        {
            if (brawlers[i] == null) continue;
            _brawlerLives[i] = brawlers[i].GetComponent<HandleEnemyLifeDeath>();
            if (_brawlerLives[i] != null)
            {
                _brawlerLives[i].OnDamaged += OnBrawlerDamaged;
                _brawlerLives[i].OnDeath += OnBrawlerDied;
            }
        }
        if (victim != null)
            victim.OnDeath += OnVictimDied;
    }

    private void OnEnable()
    {
        // The Contains check keeps a disable/enable cycle from adding the same encounter twice.
        if (!ActiveEncounters.Contains(this))
            ActiveEncounters.Add(this);
    }

    private void OnDisable()
    {
        ActiveEncounters.Remove(this);
    }

    public static bool IsInPressGroup(BrawlerMelee brawler)
    {
        return FindGroup(brawler) != null;
    }

    /// <summary>
    /// Scans enabled encounters in list order and returns the first whose brawlers array holds this
    /// exact instance; null brawler or no match gives null.
    /// </summary>
    public static BrawlerPressEncounter FindGroup(BrawlerMelee brawler)
    {
        if (brawler == null) return null;
        for (int i = 0; i < ActiveEncounters.Count; i++)
        {
            BrawlerPressEncounter encounter = ActiveEncounters[i];
            if (encounter != null && encounter.Contains(brawler))
                return encounter;
        }
        return null;
    }

    public bool Contains(BrawlerMelee brawler)
    {
        if (brawler == null || brawlers == null) return false;
        for (int i = 0; i < brawlers.Length; i++)
        {
            if (brawlers[i] == brawler) return true;
        }
        return false;
    }

    /// <summary>
    /// Ignored once the encounter has moved to waiting, leaving, stealing, escaping or done, so
    /// late damage cannot restart a fight; from Pressing or Fighting it re-aggroes every living
    /// brawler. The state switches to Fighting even when no Player-tagged object exists.
    /// </summary>
    public void AggroGroup()
    {
        if (_state == State.Stealing || _state == State.Escaping ||
            _state == State.WaitingForPlayer || _state == State.VictimLeaving || _state == State.Done)
            return;

        _state = State.Fighting;
        SetPressAnims(false);
        PlayVictimScaredOnce();

        GameObject playerGo = GameObject.FindGameObjectWithTag("Player");
        if (playerGo == null) return;

        for (int i = 0; i < brawlers.Length; i++)
        {
            if (brawlers[i] == null || IsDead(brawlers[i])) continue;
            brawlers[i].Aggro(playerGo.transform);
        }
    }

    /// <summary>
    /// Unsubscribes from the same components Awake stored, so their events stop calling into a
    /// destroyed encounter.
    /// </summary>
    private void OnDestroy()
    {
        ActiveEncounters.Remove(this);
        if (victim != null)
            victim.OnDeath -= OnVictimDied;
        if (_brawlerLives == null) return;
        for (int i = 0; i < _brawlerLives.Length; i++)
        {
            if (_brawlerLives[i] == null) continue;
            _brawlerLives[i].OnDamaged -= OnBrawlerDamaged;
            _brawlerLives[i].OnDeath -= OnBrawlerDied;
        }
    }

    private void Start()
    {
        BeginPress();
    }

    private void Update()
    {
        switch (_state)
        {
            case State.Pressing: FaceVictim(); break;
            case State.WaitingForPlayer: TickWaitingForPlayer(); break;
            case State.VictimLeaving: TickVictimPatrol(); break;
            case State.Stealing: TickSteal(); break;
            case State.Escaping: TickEscape(); break;
        }
    }

    /// <summary>
    /// Clears any encounter move lock, pacifies and halts each living brawler's agent, freezes the
    /// victim and sets the press bool on everyone.
    /// </summary>
    private void BeginPress()
    {
        _state = State.Pressing;
        for (int i = 0; i < brawlers.Length; i++)
        {
            BrawlerMelee brawler = brawlers[i];
            if (brawler == null || IsDead(brawler)) continue;
            brawler.SetEncounterMoveLocked(false);
            brawler.Pacify();
            NavMeshAgent agent = brawler.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled)
            {
                agent.isStopped = true;
                agent.ResetPath();
            }
        }
        FreezeVictim(true);
        SetPressAnims(true);
    }

    /// <summary>
    /// Runs every frame during Pressing; brawlers without a GuardAI are skipped and keep whatever
    /// facing they have.
    /// </summary>
    private void FaceVictim()
    {
        if (victim == null) return;
        for (int i = 0; i < brawlers.Length; i++)
        {
            BrawlerMelee brawler = brawlers[i];
            if (brawler == null || IsDead(brawler)) continue;
            GuardAI guard = brawler.GetComponent<GuardAI>();
            if (guard == null) continue;
            guard.SetCurrentTarget(victim.transform);
            guard.FaceCurrentTarget(6f);
        }
    }

    private void OnBrawlerDamaged()
    {
        AggroGroup();
    }

    /// <summary>
    /// During Stealing only the stealer's death matters: the item becomes pickable, and if others
    /// survive StartSteal picks a new nearest stealer, which turns pickup off again. Otherwise the
    /// last brawler death leads to waiting for the player if the victim lives, or to Done.
    /// </summary>
    private void OnBrawlerDied(DamageType _)
    {
        if (_state == State.Stealing)
        {
            if (IsDead(_stealer) || !HasLivingBrawler())
            {
                EnableDroppedItemPickup();
                if (!HasLivingBrawler())
                {
                    _state = State.Done;
                    return;
                }
                StartSteal();
            }
            return;
        }

        if (_state == State.Escaping || _state == State.VictimLeaving || _state == State.Done)
            return;

        if (HasLivingBrawler())
            return;

        if (IsVictimAlive())
        {
            BeginWaitForPlayer();
            return;
        }

        _state = State.Done;
    }

    /// <summary>
    /// Does nothing once the item is out or the player was rewarded. Otherwise the item drops at
    /// the victim's body (or at this object if the victim reference is gone), and survivors go
    /// after it; with no survivors the encounter ends.
    /// </summary>
    private void OnVictimDied(DamageType _)
    {
        if (_itemDropped || _playerRewarded) return;

        DropItem(victim != null ? victim.transform.position : transform.position);

        if (HasLivingBrawler())
        {
            StartSteal();
            return;
        }

        _state = State.Done;
    }

    /// <summary>
    /// The victim stays frozen while waiting, so it holds position until the player walks up.
    /// </summary>
    private void BeginWaitForPlayer()
    {
        _state = State.WaitingForPlayer;
        SetPressAnims(false);
        FreezeVictim(true);
    }

    /// <summary>
    /// Each frame the victim turns toward the player; the handover and patrol start happen together
    /// on the first frame the distance check passes.
    /// </summary>
    private void TickWaitingForPlayer()
    {
        if (!IsVictimAlive())
        {
            _state = State.Done;
            return;
        }

        Transform player = FindPlayer();
        if (player == null) return;

        GuardAI guard = victim.GetComponent<GuardAI>();
        if (guard != null)
        {
            guard.SetCurrentTarget(player);
            guard.FaceCurrentTarget(6f);
        }

        if (Vector3.Distance(victim.transform.position, player.position) > approachDistance)
            return;

        RewardPlayerFromNpc();
        StartVictimLeave();
    }

    /// <summary>
    /// Plays the scared-out trigger before the give-item trigger, spawns the item at the victim and
    /// enables its pickup triggers immediately.
    /// </summary>
    private void RewardPlayerFromNpc()
    {
        if (_playerRewarded || !IsVictimAlive()) return;
        _playerRewarded = true;

        PlayVictimScaredOutOnce();
        GetAnimator(victim)?.SetTriggerIfExists(giveItemTrigger);
        DropItem(victim.transform.position);
        EnableDroppedItemPickup();
    }

    private void DropItem(Vector3 origin)
    {
        if (_itemDropped) return;
        _itemDropped = true;

        if (dropItemPrefab == null)
        {
            Debug.LogWarning("BrawlerPressEncounter: не назначен dropItemPrefab.");
            return;
        }

        // Stores the spawned instance; with no prefab it stays null, and a later TickSteal then
        // treats the item as already taken and starts the escape at once.
        _droppedItem = Instantiate(dropItemPrefab, origin + dropOffset, Quaternion.identity);
    }

    /// <summary>
    /// Also re-entered when the current stealer dies. The stealer is the living brawler closest to
    /// the item, or to this object if no item exists. Item pickup triggers are switched off so the
    /// player cannot collect it while brawlers race for it, and each agent gets stealSpeed and a
    /// 0.2 stopping distance.
    /// </summary>
    private void StartSteal()
    {
        _state = State.Stealing;
        SetPressAnims(false);
        PlayVictimScaredOutOnce();

        _stealer = FindClosestLivingBrawler(_droppedItem != null ? _droppedItem.transform.position : transform.position);
        LockBrawlersForEncounter(true);
        SetDroppedItemPlayerPickup(false);

        for (int i = 0; i < brawlers.Length; i++)
        {
            BrawlerMelee brawler = brawlers[i];
            if (brawler == null || IsDead(brawler)) continue;
            brawler.StopCombat();
            NavMeshAgent agent = brawler.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled)
            {
                agent.speed = stealSpeed;
                agent.isStopped = false;
                agent.stoppingDistance = 0.2f;
            }
        }
    }

    private void TickSteal()
    {
        // The item object no longer existing counts as stolen and sends the group fleeing.
        if (_droppedItem == null)
        {
            _itemStolen = true;
            StartEscape();
            return;
        }

        if (_stealer == null || IsDead(_stealer))
        {
            if (!HasLivingBrawler())
            {
                EnableDroppedItemPickup();
                _state = State.Done;
                return;
            }
            StartSteal();
            return;
        }

        NavMeshAgent agent = _stealer.GetComponent<NavMeshAgent>();
        if (agent == null || !agent.enabled) return;

        // The destination is refreshed every frame, so the stealer keeps tracking the item's
        // current position.
        agent.SetDestination(_droppedItem.transform.position);
        if (Vector3.Distance(_stealer.transform.position, _droppedItem.transform.position) > pickupDistance)
            return;

        Destroy(_droppedItem);
        _droppedItem = null;
        _itemStolen = true;
        StartEscape();
    }

    /// <summary>
    /// Every living brawler, not only the stealer, stops fighting and follows the same escape path
    /// at escapeSpeed; UpdateWaypoints runs before any guard is given the path.
    /// </summary>
    private void StartEscape()
    {
        _state = State.Escaping;
        LockBrawlersForEncounter(true);

        if (escapePath != null) escapePath.UpdateWaypoints();

        for (int i = 0; i < brawlers.Length; i++)
        {
            BrawlerMelee brawler = brawlers[i];
            if (brawler == null || IsDead(brawler)) continue;
            brawler.StopCombat();
            GuardAI guard = brawler.GetComponent<GuardAI>();
            NavMeshAgent agent = brawler.GetComponent<NavMeshAgent>();
            if (guard != null) guard.SetPatrolPath(escapePath);
            if (agent != null && agent.enabled)
            {
                agent.speed = escapeSpeed;
                agent.isStopped = false;
                agent.stoppingDistance = 0.15f;
            }
            if (guard != null) guard.GoToNextWaypoint();
        }
    }

    /// <summary>
    /// Unfreezing only restarts the victim's agent; the behaviour-tree components switched off by
    /// FreezeVictim stay off, so the walk is driven by GuardAI waypoints ticked here. A victim
    /// without GuardAI ends the encounter instead.
    /// </summary>
    private void StartVictimLeave()
    {
        _state = State.VictimLeaving;
        SetPressAnims(false);

        if (!IsVictimAlive())
        {
            _state = State.Done;
            return;
        }

        FreezeVictim(false);
        if (victimPatrolPath != null) victimPatrolPath.UpdateWaypoints();

        GuardAI guard = victim.GetComponent<GuardAI>();
        NavMeshAgent agent = victim.GetComponent<NavMeshAgent>();

        if (guard != null) guard.SetPatrolPath(victimPatrolPath);
        if (agent != null && agent.enabled)
        {
            agent.speed = victimWalkSpeed;
            agent.isStopped = false;
            agent.stoppingDistance = 0.15f;
        }
        if (guard != null) guard.GoToNextWaypoint();
        else _state = State.Done;
    }

    private void TickVictimPatrol()
    {
        if (!IsVictimAlive()) { _state = State.Done; return; }

        NavMeshAgent agent = victim.GetComponent<NavMeshAgent>();
        GuardAI guard = victim.GetComponent<GuardAI>();
        if (agent == null || !agent.enabled || guard == null) return;
        // While a path is still being computed the agent's remainingDistance is not yet
        // meaningful, so the waypoint check waits for it.
        if (agent.pathPending) return;
        if (agent.remainingDistance > waypointReachDistance) return;

        guard.GoToNextWaypoint();
    }

    /// <summary>
    /// Advances each living brawler independently, so they can sit on different waypoints; when
    /// none survive the encounter ends.
    /// </summary>
    private void TickEscape()
    {
        if (!HasLivingBrawler())
        {
            _state = State.Done;
            return;
        }

        for (int i = 0; i < brawlers.Length; i++)
        {
            BrawlerMelee brawler = brawlers[i];
            if (brawler == null || IsDead(brawler)) continue;
            NavMeshAgent agent = brawler.GetComponent<NavMeshAgent>();
            GuardAI guard = brawler.GetComponent<GuardAI>();
            if (agent == null || !agent.enabled || guard == null) continue;
            if (agent.pathPending) continue;
            if (agent.remainingDistance > waypointReachDistance) continue;
            guard.GoToNextWaypoint();
        }
    }

    private void LockBrawlersForEncounter(bool locked)
    {
        for (int i = 0; i < brawlers.Length; i++)
        {
            BrawlerMelee brawler = brawlers[i];
            if (brawler == null || IsDead(brawler)) continue;
            brawler.SetEncounterMoveLocked(locked);
        }
    }

    private void EnableDroppedItemPickup()
    {
        SetDroppedItemPlayerPickup(true);
    }

    /// <summary>
    /// Toggles only trigger colliders, including those on inactive children; non-trigger colliders
    /// on the item are left as they are.
    /// </summary>
    private void SetDroppedItemPlayerPickup(bool enabled)
    {
        if (_droppedItem == null) return;
        Collider[] colliders = _droppedItem.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider collider = colliders[i];
            if (collider == null || !collider.isTrigger) continue;
            collider.enabled = enabled;
        }
    }

    /// <summary>
    /// Compares squared distances, which keeps the same order as true distances without a square
    /// root; returns null when no brawler is alive.
    /// </summary>
    private BrawlerMelee FindClosestLivingBrawler(Vector3 point)
    {
        BrawlerMelee best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < brawlers.Length; i++)
        {
            BrawlerMelee brawler = brawlers[i];
            if (brawler == null || IsDead(brawler)) continue;
            float dist = (brawler.transform.position - point).sqrMagnitude;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = brawler;
            }
        }
        return best;
    }

    private bool HasLivingBrawler()
    {
        for (int i = 0; i < brawlers.Length; i++)
        {
            if (brawlers[i] != null && !IsDead(brawlers[i])) return true;
        }
        return false;
    }

    private bool IsVictimAlive()
    {
        return victim != null && !victim._isDead;
    }

    /// <summary>
    /// A brawler with no HandleEnemyLifeDeath component is always treated as alive.
    /// </summary>
    private static bool IsDead(BrawlerMelee brawler)
    {
        HandleEnemyLifeDeath life = brawler.GetComponent<HandleEnemyLifeDeath>();
        return life != null && life._isDead;
    }

    private void SetPressAnims(bool pressing)
    {
        for (int i = 0; i < brawlers.Length; i++)
        {
            if (brawlers[i] == null || IsDead(brawlers[i])) continue;
            GetAnimator(brawlers[i])?.SetBoolIfExists(pressBool, pressing);
        }
        if (IsVictimAlive())
            GetAnimator(victim)?.SetBoolIfExists(pressBool, pressing);
    }

    private void PlayVictimScaredOnce()
    {
        if (_victimScaredPlayed || !IsVictimAlive()) return;
        _victimScaredPlayed = true;
        GetAnimator(victim)?.PlayScaredOnce();
    }

    private void PlayVictimScaredOutOnce()
    {
        if (!_victimScaredPlayed || _victimScaredExitPlayed || !IsVictimAlive()) return;
        _victimScaredExitPlayed = true;
        GetAnimator(victim)?.SetTriggerIfExists(victimAggroExitTrigger);
    }

    /// <summary>
    /// Freezing stops and clears the victim's agent path and disables its MBTExecutor and
    /// MonoBehaviourTree components; unfreezing touches only the agent.
    /// </summary>
    private void FreezeVictim(bool freeze)
    {
        if (victim == null) return;

        NavMeshAgent agent = victim.GetComponent<NavMeshAgent>();
        if (agent != null && agent.enabled)
        {
            agent.isStopped = freeze;
            if (freeze) agent.ResetPath();
        }

        if (!freeze) return;

        MBT.MBTExecutor exec = victim.GetComponent<MBT.MBTExecutor>();
        if (exec != null) exec.enabled = false;

        MBT.MonoBehaviourTree tree = victim.GetComponent<MBT.MonoBehaviourTree>();
        if (tree != null) tree.enabled = false;
    }

    private static NPCAnimator GetAnimator(Component owner)
    {
        // Searches children too, including inactive ones, so the animator may sit on a child
        // object.
        return owner != null ? owner.GetComponentInChildren<NPCAnimator>(true) : null;
    }

    private static Transform FindPlayer()
    {
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        return player != null ? player.transform : null;
    }
}
