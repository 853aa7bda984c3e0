/*
 * Initialize must run after spawning. It picks the sphere prefab and DPS, falling back to
 * serialized values, and makes the bullet a gravity-free trigger with continuous detection. It
 * then configures the base shot and attaches a LaserSphereHazard that follows the bullet.
 * Collision and trigger contacts both go to HandleWorldOrPierce. It flies through its own spheres,
 * vision and player colliders, glass and enemies, damaging each IDamageable at most once, and
 * through anything during the arming delay. A stopping world collider triggers sound, decal and
 * dropping the sphere at the impact point before the bullet is consumed. If the bullet is
 * destroyed any other way, OnDestroy drops the sphere where it ended.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// LaserBullet — быстрая лазерная пуля: пробивает врагов и пропускает игрока.
/// За пулей летит лазерный <see cref="LaserSphereHazard"/> с DPS, который остаётся на месте попадания в мир.
/// </summary>
public class LaserBullet : Bullet
{
    [SerializeField] private float lifeTime = 4f;
    [SerializeField] private GameObject laserSpherePrefab;
    [SerializeField] private float sphereDamagePerSecond = 20f;
    [SerializeField] private float sphereLifeSeconds = 5f;

    /// <summary>
    /// Задержка после спавна, в течение которой столкновения с миром не останавливают пулю.
    /// </summary>
    [SerializeField] private float armWorldHitsAfter = 0.08f;

    private GameObject _spherePrefab;
    private float _sphereDps;
    /// <summary>
    /// Each damageable takes direct damage once per bullet, even with several colliders or repeated
    /// contacts.
    /// </summary>
    private readonly HashSet<IDamageable> _pierced = new HashSet<IDamageable>();
    private LaserSphereHazard _flightSphere;
    /// <summary>
    /// Set once the sphere has been dropped, so LeaveSphere acts at most once, including from
    /// OnDestroy.
    /// </summary>
    private bool _leftSphere;
    private bool _worldHitsArmed;
    private float _armWorldHitsAt;
    /// <summary>
    /// Cached layer indices; NameToLayer gives -1 for an undefined layer, which IsWorldStopLayer
    /// treats as no match.
    /// </summary>
    private int _groundLayer;
    private int _environmentLayer;

    public void Initialize(BaseWeapon owner, GameObject spherePrefab, float directDamage, float sphereDamagePerSecond)
    {
        // Arguments override the serialized values only when non-null or positive.
        _spherePrefab = spherePrefab != null ? spherePrefab : laserSpherePrefab;
        _sphereDps = sphereDamagePerSecond > 0f ? sphereDamagePerSecond : this.sphereDamagePerSecond;
        _groundLayer = LayerMask.NameToLayer("Ground");
        _environmentLayer = LayerMask.NameToLayer("Environment");
        // Example: spawned at Time.time 10 with a 0.08 delay, so it is armed at 10.08; a delay of
        // zero or less arms it immediately on the next line.
        _armWorldHitsAt = Time.time + Mathf.Max(0f, armWorldHitsAfter);
        _worldHitsArmed = armWorldHitsAfter <= 0f;

        Rigidbody body = GetBody();
        if (body != null)
        {
            body.useGravity = false;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }

        // Коллайдер пули — триггер: попадания обрабатываются в OnTriggerEnter.
        Collider col = GetComponent<Collider>();
        if (col != null)
            col.isTrigger = true;

        // The existing body velocity is kept if it exceeds 0.1 units/s (squared 0.01), else
        // forward × 10 is used; impact force is never below 10.
        Vector3 shotVelocity = body != null && body.velocity.sqrMagnitude > 0.01f ? body.velocity : transform.forward * 10f;
        ConfigureShot(owner, directDamage, Mathf.Max(10f, _bulletImpactForce), shotVelocity);
        IgnorePlayerColliders();
        AttachFlightSphere();

        // When the lifetime ends without a world hit, OnDestroy still drops the sphere.
        Destroy(gameObject, lifeTime);
    }

    /// <summary>
    /// Left empty, so the point-blank check of the base class deals no damage here; every hit goes
    /// through the contact handlers.
    /// </summary>
    protected override void TryHitPointBlank() { }

    /// <summary>
    /// Returns false for null or the player, so callers treat it as no hit; other targets get
    /// damage through ApplyPierceDamage, once per target.
    /// </summary>
    public override bool TryHitDamageable(IDamageable damageable, Vector3 point, Transform decalParent = null)
    {
        if (damageable == null || damageable is PlayerHandleHealth)
            return false;

        ApplyPierceDamage(damageable, point);
        return true;
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        HandleWorldOrPierce(collision != null ? collision.collider : null, collision);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_consumed || other == null)
            return;

        HandleWorldOrPierce(other, null);
    }

    /// <summary>
    /// По истечении задержки после спавна включает остановку пули о мир.
    /// </summary>
    private void Update()
    {
        if (!_worldHitsArmed && Time.time >= _armWorldHitsAt)
            _worldHitsArmed = true;
    }

    private void HandleWorldOrPierce(Collider hit, Collision collision)
    {
        if (_consumed || hit == null)
            return;

        // Its own spheres are checked first, so the bullet never stops on or damages them.
        if (hit.GetComponentInParent<LaserSphereHazard>() != null)
        {
            IgnoreAndKeepFlying(hit);
            return;
        }

        // Коллайдеры зрения никогда не блокируют луч.
        if (IsVisionCollider(hit))
        {
            IgnoreAndKeepFlying(hit);
            return;
        }

        // Коллайдеры игрока пропускаем.
        if (IsPlayerCollider(hit))
        {
            IgnoreAndKeepFlying(hit);
            return;
        }

        IDamageable damageable = hit.GetComponentInParent<IDamageable>();
        // FPSInputs is treated like the player and passed through.
        if (damageable is PlayerHandleHealth || damageable is FPSInputs)
        {
            IgnoreAndKeepFlying(hit);
            return;
        }

        HitSurfaceType surfaceType = ResolveSurface(hit, damageable);
        if (surfaceType == HitSurfaceType.Glass)
        {
            IgnoreAndKeepFlying(hit);
            return;
        }

        // Враги (IDamageable или Enemy-слой) — урон и пролёт насквозь, без остановки.
        if (damageable != null || IsEnemyCollider(hit))
        {
            if (damageable != null)
            {
                // Trigger contacts carry no Collision, so the closest point on the collider to the
                // bullet is used instead.
                Vector3 pierceAt = collision != null && collision.contactCount > 0
                    ? collision.GetContact(0).point
                    : hit.ClosestPoint(transform.position);
                ApplyPierceDamage(damageable, pierceAt);
            }

            // A collider on the enemy layer without an IDamageable still lets the bullet pass, but
            // deals no damage.
            IgnoreAndKeepFlying(hit);
            return;
        }

        // Сразу после спавна мир пулю не останавливает.
        if (!_worldHitsArmed)
        {
            IgnoreAndKeepFlying(hit);
            return;
        }

        if (!ShouldStopOnWorld(hit))
        {
            IgnoreAndKeepFlying(hit);
            return;
        }

        Vector3 point = collision != null && collision.contactCount > 0
            ? collision.GetContact(0).point
            : hit.ClosestPoint(transform.position);
        // With no contact, the normal points from the surface point to the bullet. If the bullet
        // centre is inside the collider, ClosestPoint returns that centre, the vector is near
        // zero, and -forward replaces it.
        Vector3 normal = collision != null && collision.contactCount > 0
            ? collision.GetContact(0).normal
            : (transform.position - point).normalized;
        if (normal.sqrMagnitude < 0.001f)
            normal = -transform.forward;

        PlayHitSound(surfaceType, point);
        SpawnHitDecal(surfaceType, point, normal, hit.transform);
        // LeaveSphere runs before ConsumeAndDestroy, so OnDestroy finds _leftSphere set and does
        // not drop a second sphere.
        LeaveSphere(point);
        ConsumeAndDestroy();
    }

    /// <summary>
    /// Останавливает ли коллайдер пулю как часть мира.
    /// </summary>
    private bool ShouldStopOnWorld(Collider hit)
    {
        if (hit == null)
            return false;

        // Триггеры пулю не останавливают.
        if (hit.isTrigger)
            return false;

        // Ground and Environment stop the bullet even if they carry an IDamageable. Otherwise any
        // solid collider that is not damageable, player or enemy stops it.
        if (IsWorldStopLayer(hit.gameObject))
            return true;

        return hit.GetComponentInParent<IDamageable>() == null
               && !IsPlayerCollider(hit)
               && !IsEnemyCollider(hit);
    }

    private void ApplyPierceDamage(IDamageable damageable, Vector3 point)
    {
        if (damageable == null || !_pierced.Add(damageable))
            return;

        // Knockback points along the bullet's facing and is scaled by its impact force.
        Vector3 forward = transform.forward * _bulletImpactForce;
        damageable.TakeDamage(_bulletDamage, forward, point, _bulletDamageType);
        NotifyOwnerHit(damageable);
    }

    /// <summary>
    /// Отключает столкновение с коллайдером и восстанавливает скорость полёта.
    /// </summary>
    private void IgnoreAndKeepFlying(Collider hit)
    {
        Collider bulletCollider = GetComponent<Collider>();
        if (bulletCollider != null && hit != null)
            Physics.IgnoreCollision(bulletCollider, hit, true);

        RestoreFlightVelocity();
    }

    private void IgnorePlayerColliders()
    {
        IgnorePlayerAndWeaponColliders(GetComponent<Collider>());
    }

    private bool IsWorldStopLayer(GameObject go)
    {
        if (go == null)
            return false;

        int layer = go.layer;
        if (_groundLayer >= 0 && layer == _groundLayer)
            return true;
        if (_environmentLayer >= 0 && layer == _environmentLayer)
            return true;
        return false;
    }

    /// <summary>Создаёт сферу, которая следует за пулей в полёте.</summary>
    private void AttachFlightSphere()
    {
        GameObject prefab = _spherePrefab != null ? _spherePrefab : laserSpherePrefab;
        if (prefab == null)
            return;

        GameObject sphereObject = Instantiate(prefab, transform.position, Quaternion.identity);
        LaserSphereHazard hazard = sphereObject.GetComponent<LaserSphereHazard>();
        if (hazard == null)
            hazard = sphereObject.AddComponent<LaserSphereHazard>();

        // The timer stays unarmed (false), so the sphere lives as long as it follows the bullet
        // and only counts down once left.
        hazard.Initialize(_owner, _sphereDps > 0f ? _sphereDps : sphereDamagePerSecond, sphereLifeSeconds, false);
        hazard.BindFollow(transform);
        _flightSphere = hazard;

        Collider bulletCol = GetComponent<Collider>();
        Collider sphereCol = sphereObject.GetComponent<Collider>();
        // Keeps the bullet and its own trailing sphere from colliding with each other.
        if (bulletCol != null && sphereCol != null)
            Physics.IgnoreCollision(bulletCol, sphereCol, true);
    }

    private void LeaveSphere(Vector3 point)
    {
        if (_leftSphere)
            return;

        _leftSphere = true;

        // An existing flight sphere is detached and its timer armed via LeaveAt. Only if there is
        // none is a fresh sphere spawned at the point, with its timer armed from the start.
        if (_flightSphere != null)
        {
            _flightSphere.LeaveAt(point);
            _flightSphere = null;
            return;
        }

        GameObject prefab = _spherePrefab != null ? _spherePrefab : laserSpherePrefab;
        if (prefab == null)
            return;

        GameObject sphereObject = Instantiate(prefab, point, Quaternion.identity);
        LaserSphereHazard hazard = sphereObject.GetComponent<LaserSphereHazard>();
        if (hazard == null)
            hazard = sphereObject.AddComponent<LaserSphereHazard>();

        hazard.Initialize(_owner, _sphereDps > 0f ? _sphereDps : sphereDamagePerSecond, sphereLifeSeconds, true);
    }

    private void OnDestroy()
    {
        // Covers destruction by lifetime; after a world hit, _leftSphere is already true.
        if (_leftSphere || _flightSphere == null)
            return;

        Vector3 at = transform != null ? transform.position : _flightSphere.transform.position;
        LeaveSphere(at);
    }

}
