/*
 * Runs a brawler NPC's melee combat. Aggro switches off the behaviour-tree components, aims the
 * GuardAI at the player and lets the NavMeshAgent chase. Update then closes to attackRange and
 * triggers the attack animation on a cooldown. Being damaged or killed escalates either the
 * brawler's press group or the wider BrawlersEncounter. The encounter lock and the static AggroAll
 * and PacifyAll let encounter code decide who fights, and they leave press-group members to their
 * group.
 */
using UnityEngine;
using UnityEngine.AI;

public class BrawlerMelee : MonoBehaviour
{
    [SerializeField] private float attackRange = 1.8f;
    [SerializeField] private float attackCooldown = 1.2f;

    private GuardAI _guard;
    private NavMeshAgent _agent;
    private NPCAnimator _animator;
    private HandleEnemyLifeDeath _life;
    private bool _aggro;
    private float _nextAttackTime;
    private bool _encounterMoveLocked;

    public bool IsAggro => _aggro;

    public void SetEncounterMoveLocked(bool locked)
    {
        // Locking also drops aggro, so Update stops moving and attacking; the brawler fights again
        // only after unlocking and a fresh Aggro call.
        _encounterMoveLocked = locked;
        if (locked)
            _aggro = false;
    }

    public void StopCombat()
    {
        _aggro = false;
        // A dead brawler only loses aggro; a live one goes neutral and has its agent resumed with
        // a short 0.25 stopping distance.
        if (_life != null && _life._isDead)
            return;

        if (_guard != null)
            _guard.BecomeNeutral();

        if (_agent != null && _agent.enabled)
        {
            _agent.isStopped = false;
            _agent.stoppingDistance = 0.25f;
        }
    }

    private void Awake()
    {
        _guard = GetComponent<GuardAI>();
        _agent = GetComponent<NavMeshAgent>();
        _animator = GetComponentInChildren<NPCAnimator>();
        _life = GetComponent<HandleEnemyLifeDeath>();
    }

    private void OnEnable()
    {
        if (_life != null)
        {
            // Subscribed here and removed in OnDisable, so a disabled brawler does not react to
            // hits or deaths.
            _life.OnDamaged += OnHitByPlayer;
            _life.OnDeath += OnKilledByPlayer;
        }
    }

    private void OnDisable()
    {
        if (_life != null)
        {
            _life.OnDamaged -= OnHitByPlayer;
            _life.OnDeath -= OnKilledByPlayer;
        }
    }

    public void Aggro(Transform player)
    {
        if (_encounterMoveLocked || player == null)
            return;
        if (_life != null && _life._isDead)
            return;

        _aggro = true;

        // The behaviour-tree components are disabled so they do not steer the agent alongside
        // Update; nothing here turns them back on.
        var executor = GetComponent<MBT.MBTExecutor>();
        if (executor != null)
            executor.enabled = false;

        var mbt = GetComponent<MBT.MonoBehaviourTree>();
        if (mbt != null)
            mbt.enabled = false;

        if (_guard != null)
        {
            _guard.IsNeutral = false;
            _guard.SetCurrentTarget(player);
            _guard.BeginChase(player.position);
            if (_agent != null)
                _agent.speed = _guard.chaseSpeed;
        }

        if (_agent != null)
        {
            _agent.enabled = true;
            _agent.isStopped = false;
            // The agent halts inside the attack range rather than at its edge, e.g. 1.8 × 0.75 =
            // 1.35.
            _agent.stoppingDistance = attackRange * 0.75f;
        }
    }

    public static void AggroAll(Transform player)
    {
        foreach (BrawlerMelee brawler in Object.FindObjectsOfType<BrawlerMelee>())
        {
            // Press-group members are skipped because their group aggroes them through AggroGroup.
            if (BrawlerPressEncounter.IsInPressGroup(brawler))
                continue;
            brawler.Aggro(player);
        }
    }

    public static void PacifyAll()
    {
        foreach (BrawlerMelee brawler in Object.FindObjectsOfType<BrawlerMelee>())
        {
            if (BrawlerPressEncounter.IsInPressGroup(brawler))
                continue;
            brawler.Pacify();
        }
    }

    public void Pacify()
    {
        // A brawler already in combat is left alone; others go neutral, get their
        // FieldOfViewReaction disabled even if it is inactive, and drop their path.
        if (_aggro)
            return;

        if (_guard != null)
            _guard.BecomeNeutral();

        var fov = GetComponentInChildren<FieldOfViewReaction>(true);
        if (fov != null)
            fov.enabled = false;

        if (_agent != null && _agent.enabled)
        {
            _agent.isStopped = false;
            _agent.ResetPath();
        }
    }

    private void OnHitByPlayer()
    {
        if (_encounterMoveLocked)
            return;

        var group = BrawlerPressEncounter.FindGroup(this);
        if (group != null)
            group.AggroGroup();
        else
            BrawlersEncounter.Aggro();

        // A hit delays the next attack to 0.45 s from now.
        _nextAttackTime = Time.time + 0.45f;
    }

    private void OnKilledByPlayer(DamageType _)
    {
        var group = BrawlerPressEncounter.FindGroup(this);
        // A grouped brawler's death only aggroes its group; a solo death escalates the encounter,
        // has PainterQuestDirector ensure its item drops at the body, and then reports the death.
        if (group != null)
        {
            group.AggroGroup();
        }
        else
        {
            BrawlersEncounter.Aggro();

            var painter = FindObjectOfType<PainterQuestDirector>();
            if (painter != null)
                painter.EnsureItemDropped(transform.position);

            BrawlersEncounter.NotifyBrawlerDied();
        }
    }

    private void Update()
    {
        if (_encounterMoveLocked || !_aggro || _agent == null || _guard == null || _guard.currentTarget == null)
            return;

        if (_life != null && _life._isDead)
        {
            // Death clears aggro, so later frames return at the first check.
            _aggro = false;
            return;
        }

        var target = _guard.currentTarget;
        _guard.FaceCurrentTarget(8f);

        // Out of range, the agent re-paths to the target's current position every frame.
        if (Vector3.Distance(transform.position, target.position) > attackRange)
        {
            _agent.isStopped = false;
            _agent.SetDestination(target.position);
            return;
        }

        // In range, the agent stops and drops its path so it holds position while attacking.
        _agent.isStopped = true;
        _agent.ResetPath();

        if (Time.time < _nextAttackTime || _animator == null)
            return;

        // Cooldown starts at the attack, e.g. an attack at t = 10 s allows the next one at 11.2 s.
        _nextAttackTime = Time.time + attackCooldown;
        _animator.TriggerShoot();
    }
}
