using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// LaserSphereHazard — зона поражения лазерной пули.
/// Каждый шаг физики, пока враг внутри, начисляет урон пропорционально DPS и дельта-времени.
/// На месте попадания живёт <see cref="duration"/> секунд; пока пуля ещё в полёте,
/// зона следует за ней через <see cref="BindFollow"/> и таймер жизни не идёт.
/// </summary>
public class LaserSphereHazard : MonoBehaviour
{
    [SerializeField] private float duration = 5f;
    [SerializeField] private float damagePerSecond = 20f;
    [SerializeField] private DamageType damageType;

    private BaseWeapon _owner;
    private float _timer;
    private readonly HashSet<IDamageable> _hitThisFrame = new HashSet<IDamageable>();
    private readonly Dictionary<IDamageable, float> _damageAcc = new Dictionary<IDamageable, float>();
    private bool _timerArmed;
    private Transform _followHost;

    /// <summary>
    /// Lifetime is at least 0.05 s. Passing armTimer as false keeps the zone alive until LeaveAt or
    /// ArmTimer starts the countdown.
    /// </summary>
    public void Initialize(BaseWeapon owner, float dps, float lifeSeconds, bool armTimer)
    {
        _owner = owner;
        damagePerSecond = dps;
        duration = Mathf.Max(0.05f, lifeSeconds);
        _timer = duration;
        _timerArmed = armTimer;

        SphereCollider col = GetComponent<SphereCollider>();
        if (col != null)
            col.isTrigger = true;

        IgnorePlayerColliders();
    }

    /// <summary>
    /// Следует за пулей, пока она в полёте; таймер жизни в это время не идёт.
    /// </summary>
    public void BindFollow(Transform host)
    {
        _followHost = host;
        // Detached from any parent. Position follows the host in LateUpdate, with rotation kept at
        // identity.
        transform.SetParent(null, true);
        if (_followHost != null)
        {
            transform.position = _followHost.position;
            transform.rotation = Quaternion.identity;
        }
    }

    /// <summary>Остаётся в заданной точке — таймер жизни начинает идти.</summary>
    public void LeaveAt(Vector3 worldPosition)
    {
        _followHost = null;
        transform.SetParent(null, true);
        transform.position = worldPosition;
        transform.rotation = Quaternion.identity;
        ArmTimer();
    }

    /// <summary>
    /// Restarts the full duration, so a zone that is left behind always lives duration seconds from
    /// that moment.
    /// </summary>
    public void ArmTimer()
    {
        _timer = duration;
        _timerArmed = true;
    }

    void Awake()
    {
        _timer = duration;
        SphereCollider col = GetComponent<SphereCollider>();
        if (col != null)
            col.isTrigger = true;
    }

    /// <summary>
    /// Physics messages follow each FixedUpdate, so clearing the set here allows each damageable
    /// one damage tick per physics step, however many steps a frame holds.
    /// </summary>
    void FixedUpdate()
    {
        _hitThisFrame.Clear();
    }

    /// <summary>
    /// Runs after the bullet has moved this frame. A bound host that has since been destroyed
    /// still holds a reference, which starts the life timer.
    /// </summary>
    void LateUpdate()
    {
        if ((object)_followHost != null)
        {
            if (_followHost == null)
            {
                _followHost = null;
                ArmTimer();
            }
            else
            {
                transform.position = _followHost.position;
                transform.rotation = Quaternion.identity;
            }
        }
    }

    void Update()
    {
        if (!_timerArmed)
            return;

        _timer -= Time.deltaTime;
        if (_timer <= 0f)
            Destroy(gameObject);
    }

    void OnTriggerStay(Collider other)
    {
        TryDamage(other);
    }

    void OnTriggerEnter(Collider other)
    {
        TryDamage(other);
    }

    private void TryDamage(Collider other)
    {
        if (other == null)
            return;

        // Коллайдеры игрока не повреждаются.
        if (Bullet.IsPlayerCollider(other))
            return;

        // Зоны обзора пропускаем.
        if (other.GetComponent<FieldOfViewReaction>() != null)
            return;

        IDamageable damageable = other.GetComponentInParent<IDamageable>();
        if (damageable == null || damageable is PlayerHandleHealth)
            return;

        // Enter and Stay can both fire, and one target may have several colliders, so only the
        // first call per physics step deals damage.
        if (!_hitThisFrame.Add(damageable))
            return;

        // Damage per tick is DPS times the frame step. For example, 20 DPS at 0.02 s gives 0.4.
        float amount = damagePerSecond * Time.deltaTime;
        if (amount <= 0f)
            return;

        // No knockback is applied, and the hit point is the zone centre.
        damageable.TakeDamage(amount, Vector3.zero, transform.position, damageType);

        if (_owner == null)
            return;

        if (!_damageAcc.TryGetValue(damageable, out float acc))
            acc = 0f;
        acc += amount;
        // At 0.4 per tick, the owner is credited on every third tick, and the leftover 0.2 is
        // discarded on reset.
        if (acc >= 1f)
        {
            _owner.RegisterHit();
            acc = 0f;
        }
        _damageAcc[damageable] = acc;
    }

    private void IgnorePlayerColliders()
    {
        Bullet.IgnorePlayerAndWeaponColliders(GetComponent<Collider>());
    }
}
