/*
 * Feeds an NPC's Animator from the components around it. Each frame it sends the NavMeshAgent
 * speed and the GuardAI wall flag, and it plays hit, scared or death animations from the health
 * events of HandleEnemyLifeDeath. The agent, GuardAI and health component are looked up in the
 * parent chain, so the script can sit on a child model. Bools and triggers requested by name are
 * set only when the controller has a parameter with that name and type.
 */
using UnityEngine;
using UnityEngine.AI;

public class NPCAnimator : MonoBehaviour
{
    private static readonly int SpeedHash = Animator.StringToHash("Speed");
    private static readonly int IsAlertHash = Animator.StringToHash("IsAlert");
    private static readonly int HitTrigger = Animator.StringToHash("Hit");
    private static readonly int ShootTrigger = Animator.StringToHash("Shoot");
    private static readonly int DieTrigger = Animator.StringToHash("Die");

    private Animator _animator;
    private NavMeshAgent _agent;
    private GuardAI _guardAI;
    private HandleEnemyLifeDeath _healthSystem;
    /// <summary>
    /// Given as strings because they go through the exists-checks below rather than straight to the
    /// Animator.
    /// </summary>
    private const string ScaredTrigger = "IsScared";
    private const string OnWallBool = "OnWall";
    private bool _scaredPlayed;

    private void Awake()
    {
        _animator = GetComponent<Animator>();
        if (_animator == null)
        {
            _animator = GetComponentInChildren<Animator>(true);
        }

        _agent = GetComponentInParent<NavMeshAgent>();
        _guardAI = GetComponentInParent<GuardAI>();
        _healthSystem = GetComponentInParent<HandleEnemyLifeDeath>();
    }

    /// <summary>
    /// Subscriptions follow the enabled state, so disabling this component, as NpcGroundDrop does
    /// while an NPC falls, also stops hit and death reactions.
    /// </summary>
    private void OnEnable()
    {
        if (_healthSystem != null)
        {
            _healthSystem.OnDamaged += HandleDamaged;
            _healthSystem.OnDeath += HandleDeath;
        }
    }

    private void OnDisable()
    {
        if (_healthSystem != null)
        {
            _healthSystem.OnDamaged -= HandleDamaged;
            _healthSystem.OnDeath -= HandleDeath;
        }
    }

    private void Update()
    {
        if (_animator == null)
        {
            return;
        }

        float speed = _agent != null ? _agent.velocity.magnitude : 0f;
        // Damped over 0.1 s, so the Speed parameter blends instead of jumping with the agent's
        // velocity.
        _animator.SetFloat(SpeedHash, speed, 0.1f, Time.deltaTime);

        if (_guardAI != null)
        {
            SetBoolIfExists(OnWallBool, _guardAI.IsOnWall);
        }
    }

    public void TriggerShoot()
    {
        _animator.SetTrigger(ShootTrigger);
    }

    public void SetTalking(bool talking)
    {
        SetBoolIfExists("IsTalking", talking);
    }

    public void SetBoolIfExists(string paramName, bool value)
    {
        if (_animator == null || string.IsNullOrEmpty(paramName))
        {
            return;
        }

        // Scans the parameter list on each call; both name and type must match, so a trigger with
        // the same name as the bool is ignored.
        AnimatorControllerParameter[] parameters = _animator.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].name == paramName && parameters[i].type == AnimatorControllerParameterType.Bool)
            {
                _animator.SetBool(paramName, value);
                return;
            }
        }
    }

    public void PlayScaredOnce()
    {
        // The flag is never cleared, so the scared reaction plays at most once for the life of
        // this component.
        if (_scaredPlayed)
        {
            return;
        }

        _scaredPlayed = true;
        SetTriggerIfExists(ScaredTrigger);
    }

    public void SetTriggerIfExists(string paramName)
    {
        if (_animator == null || string.IsNullOrEmpty(paramName))
        {
            return;
        }

        AnimatorControllerParameter[] parameters = _animator.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].name == paramName && parameters[i].type == AnimatorControllerParameterType.Trigger)
            {
                _animator.SetTrigger(paramName);
                return;
            }
        }
    }

    public void EnableAttackCollider()
    {
        SetAttackCollider(true);
    }

    public void DisableAttackCollider()
    {
        SetAttackCollider(false);
    }

    private void SetAttackCollider(bool active)
    {
        // The search starts at GuardAI's object, or else the hierarchy root, and includes inactive
        // children.
        Transform root = _guardAI != null ? _guardAI.transform : transform.root;
        BrawlerAttackHitbox hitbox = root.GetComponentInChildren<BrawlerAttackHitbox>(true);
        if (hitbox != null)
        {
            hitbox.SetSwingActive(active);
        }
    }

    private void HandleDamaged()
    {
        // Neutral guards react to a surviving hit with the one-time scared animation instead of
        // the hit trigger.
        if (_guardAI != null && _guardAI.IsNeutral)
        {
            PlayScaredOnce();
            return;
        }

        _animator.SetTrigger(HitTrigger);
    }

    private void HandleDeath(DamageType typeOfDamage)
    {
        // Ragdoll deaths turn the Animator off so it stops posing the bones that the physics limbs
        // now drive.
        if (typeOfDamage == DamageType.Ragdoll)
        {
            _animator.enabled = false;
        }
        else
        {
            _animator.SetTrigger(DieTrigger);
        }
    }
    public void OnAnimationShootEvent()
    {
        if (_guardAI != null)
        {
            _guardAI.ShootIfReady();
        }
    }
}
