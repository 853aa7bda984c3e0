/*
 * Runs a hold-to-draw bow: one arrow object stays parented to spawnPoint in a rest pose, TryShoot
 * starts a draw, Update raises _draw01 and slides the arrow from spawnPoint toward drawPoint, and
 * releasing the left mouse button fires through base.TryShoot once the draw reaches minDrawToFire.
 * When PerformShootLogic runs, it detaches that same arrow, turns on its physics, sets a velocity
 * scaled by the draw, hands damage to a BowBullet and nocks a new arrow. Disabling the weapon,
 * hiding it or a busy player cancels the draw and snaps the arrow back to rest. While the ult
 * lasts, the PulseRhythm good window is widened.
 */
using UnityEngine;

public class WeaponBowSadness : BaseWeapon
{
    [Header("Лук")]
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private Transform drawPoint;

    [SerializeField] private float drawSeconds = 0.85f;
    [SerializeField] private float minDrawToFire = 0.2f;
    [SerializeField] private float minBulletForce = 8f;
    [SerializeField] private float maxBulletForce = 28f;

    [Tooltip("VFX взрыва. Пусто — тестовый оранжевый круг на самой стреле.")]
    [SerializeField] private GameObject arrowExplosionPrefab;

    [Header("Липкая стрела")]
    [Tooltip("Через сколько секунд после прилипания стрела взрывается.")]
    [SerializeField] private float arrowStickFuse = 1.25f;
    [SerializeField] private float arrowBlastRadius = 2.5f;

    [Header("Ульта (полный слайдер)")]
    [Tooltip("Насколько расширяется розовая зона пульса (половина окна).")]
    [SerializeField] private float ultGoodWindowBonus = 0.12f;
    [SerializeField] private float goodDamageMultiplier = 1.25f;
    [SerializeField] private float perfectDamageMultiplier = 1.55f;

    /// <summary>
    /// Arrow held on the bow; cleared at launch so the flying arrow is no longer moved by the draw,
    /// then refilled by EnsureNockedArrow.
    /// </summary>
    private GameObject _nockedArrow;
    private Vector3 _restLocalPos;
    private Quaternion _restLocalRot;
    private Vector3 _restLocalScale = Vector3.one;
    private bool _drawing;
    private float _draw01;   // 0 — не натянут, 1 — полный натяг

    protected override void Awake()
    {
        base.Awake();
        // Runs before EnsureNockedArrow so an arrow already placed in the hierarchy is adopted
        // instead of a second one being instantiated.
        CacheRestPose();
        EnsureNockedArrow();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        EnsureNockedArrow();
        ResetNockedVisual();
    }

    private void OnDisable()
    {
        CancelDraw();
    }

    public override bool CanSwitchWeapon()
    {
        return !_drawing && base.CanSwitchWeapon();
    }

    public override void ToggleVisuals(bool state)
    {
        if (!state)
            CancelDraw();

        base.ToggleVisuals(state);

        if (state)
        {
            EnsureNockedArrow();
            ResetNockedVisual();
        }
    }

    public override void TryShoot()
    {
        if (_drawing)
            return;
        // Cooldown is checked before drawing so no draw starts during it; a lastShotTime of zero
        // or less skips the check.
        if (lastShotTime > 0f && Time.time < lastShotTime + fireRate)
            return;
        if (IsPlayerBusy())
            return;

        // With no ammo nothing is drawn; the call goes straight to base.TryShoot to handle the
        // empty case.
        if (currentAmmo <= 0)
        {
            base.TryShoot();
            return;
        }

        BeginDraw();
    }

    protected override void PerformShootLogic()
    {
        LaunchNockedArrow();
        EnsureNockedArrow();
        ResetNockedVisual();
    }

    private void Update()
    {
        if (!_drawing)
            return;

        if (IsPlayerBusy())
        {
            CancelDraw();
            return;
        }

        // Draw grows linearly: with drawSeconds 0.85 at 60 fps each frame adds about 0.0196,
        // reaching full draw after about 51 frames; a value of 0.01 or less gives a full draw at
        // once instead of dividing by a near-zero value.
        float step = drawSeconds <= 0.01f ? 1f : Time.deltaTime / drawSeconds;

        _draw01 = Mathf.Clamp01(_draw01 + step);
        ApplyDrawPose(_draw01);

        // Release is read after this frame's pose is applied, so _draw01 already includes this
        // frame's growth when the shot is decided.
        if (Input.GetMouseButtonUp(0))
            ReleaseDraw();
    }

    private void BeginDraw()
    {
        EnsureNockedArrow();
        if (_nockedArrow == null || spawnPoint == null || drawPoint == null)
            return;

        _drawing = true;
        _draw01 = 0f;
        ApplyDrawPose(0f);
    }

    private void ReleaseDraw()
    {
        if (!_drawing)
            return;

        // _draw01 is kept, not cleared, because LaunchNockedArrow reads it for the launch force
        // and clears it itself.
        _drawing = false;

        // With the defaults, 0.2 of a 0.85 s draw is about 0.17 s of holding; a shorter hold
        // returns the arrow to rest without calling base.TryShoot.
        if (_draw01 < minDrawToFire)
        {
            ResetNockedVisual();
            return;
        }

        base.TryShoot();
    }

    private void CancelDraw()
    {
        if (!_drawing)
            return;

        _drawing = false;
        _draw01 = 0f;
        ResetNockedVisual();
    }

    private void LaunchNockedArrow()
    {
        if (_nockedArrow == null || spawnPoint == null)
            return;

        // The reference is cleared first so the arrow now belongs to its BowBullet and the
        // following EnsureNockedArrow creates a fresh one.
        GameObject arrow = _nockedArrow;
        _nockedArrow = null;

        // Keeping the world pose launches the arrow from where the draw left it, not from
        // spawnPoint.
        arrow.transform.SetParent(null, true);

        Vector3 dir = spawnPoint.forward;
        if (dir.sqrMagnitude < 0.0001f)
            dir = transform.forward;
        dir.Normalize();

        // Force scales with draw using the defaults: 0.2 gives 8 + 0.2 × 20 = 12, 0.5 gives 18, a
        // full draw gives 28.
        float force = Mathf.Lerp(minBulletForce, maxBulletForce, _draw01);
        Vector3 velocity = dir * force;

        Rigidbody rb = EnsureRigidbody(arrow);
        rb.isKinematic = false;
        rb.useGravity = true;
        rb.velocity = velocity;
        rb.angularVelocity = Vector3.zero;

        Collider col = EnsureCollider(arrow);
        col.enabled = true;
        // Run after the collider is enabled, at the launch point, so the arrow drops collisions
        // with colliders it starts near, except those Bullet.ShouldKeepCollision keeps.
        IgnoreNearbyColliders(arrow, col);

        // Damage uses the last pulse grade: a base of 20 becomes 31 on Perfect (×1.55) or 25 on
        // Good (×1.25), otherwise it stays 20.
        float finalDamage = damage;
        if (LastPulseGrade == PulseHitGrade.Perfect)
            finalDamage *= perfectDamageMultiplier;
        else if (LastPulseGrade == PulseHitGrade.Good)
            finalDamage *= goodDamageMultiplier;

        BowBullet bullet = arrow.GetComponent<BowBullet>();
        if (bullet == null)
            bullet = arrow.AddComponent<BowBullet>();

        bullet.Initialize(this, finalDamage, velocity, arrowStickFuse, arrowBlastRadius, arrowExplosionPrefab);
        _draw01 = 0f;
    }

    protected override void OnUltEffectStarted()
    {
        PulseRhythm rhythm = PulseRhythm.Instance != null ? PulseRhythm.Instance : PulseRhythm.EnsureExists();
        if (rhythm != null)
            rhythm.SetGoodWindowBoost(ultGoodWindowBonus);
    }

    protected override void OnUltEffectEnded()
    {
        if (PulseRhythm.Instance != null)
            PulseRhythm.Instance.ClearGoodWindowBoost();
    }

    private void EnsureNockedArrow()
    {
        if (_nockedArrow != null)
            return;
        if (bulletPrefab == null || spawnPoint == null)
            return;

        _nockedArrow = Instantiate(bulletPrefab, spawnPoint, false);
        PrepareNockedArrow(_nockedArrow);
        ApplyRestPose(_nockedArrow);
    }

    private void CacheRestPose()
    {
        // Rest position is always spawnPoint's origin, while rotation and scale come from the
        // prefab, or identity and one without it.
        _restLocalPos = Vector3.zero;
        _restLocalRot = bulletPrefab != null ? bulletPrefab.transform.localRotation : Quaternion.identity;
        _restLocalScale = bulletPrefab != null ? bulletPrefab.transform.localScale : Vector3.one;

        // An arrow already in the hierarchy is adopted and reparented under spawnPoint, so later
        // EnsureNockedArrow calls return early.
        Transform existing = FindExistingArrow();
        if (existing == null || spawnPoint == null)
            return;

        _nockedArrow = existing.gameObject;
        if (_nockedArrow.transform.parent != spawnPoint)
            _nockedArrow.transform.SetParent(spawnPoint, false);

        PrepareNockedArrow(_nockedArrow);
        ApplyRestPose(_nockedArrow);
    }

    private Transform FindExistingArrow()
    {
        // Searched in order: a direct child named exactly bowBullet, then any direct child whose
        // name starts with it, then children of spawnPoint; the first match wins.
        Transform named = transform.Find("bowBullet");
        if (named != null)
            return named;

        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.name.StartsWith("bowBullet"))
                return child;
        }

        if (spawnPoint != null)
        {
            for (int i = 0; i < spawnPoint.childCount; i++)
            {
                Transform child = spawnPoint.GetChild(i);
                if (child.name.StartsWith("bowBullet"))
                    return child;
            }
        }

        return null;
    }

    private void PrepareNockedArrow(GameObject arrow)
    {
        if (arrow == null)
            return;

        // A held arrow must not fall, collide or run its BowBullet logic; LaunchNockedArrow turns
        // physics and the collider back on.
        Rigidbody rb = arrow.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.interpolation = RigidbodyInterpolation.None;
            rb.isKinematic = true;
            rb.detectCollisions = false;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        Collider col = arrow.GetComponent<Collider>();
        if (col != null)
            col.enabled = false;

        BowBullet bullet = arrow.GetComponent<BowBullet>();
        if (bullet != null)
            bullet.enabled = false;
    }

    private void ApplyRestPose(GameObject arrow)
    {
        if (arrow == null || spawnPoint == null)
            return;

        arrow.transform.SetParent(spawnPoint, false);
        arrow.transform.localPosition = _restLocalPos;
        arrow.transform.localRotation = _restLocalRot;
        arrow.transform.localScale = _restLocalScale;
    }

    private void ResetNockedVisual()
    {
        if (_nockedArrow == null)
            return;

        ApplyRestPose(_nockedArrow);
    }

    private void ApplyDrawPose(float t)
    {
        if (_nockedArrow == null || drawPoint == null || spawnPoint == null)
            return;

        // Works in world space: t of 0 puts the arrow at spawnPoint, 1 at drawPoint, 0.5 halfway;
        // rotation follows spawnPoint combined with the rest rotation.
        Vector3 pos = Vector3.Lerp(spawnPoint.position, drawPoint.position, t);
        _nockedArrow.transform.position = pos;
        _nockedArrow.transform.rotation = spawnPoint.rotation * _restLocalRot;
    }

    private static Rigidbody EnsureRigidbody(GameObject go)
    {
        Rigidbody rb = go.GetComponent<Rigidbody>();
        if (rb == null)
            rb = go.AddComponent<Rigidbody>();

        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.detectCollisions = true;
        return rb;
    }

    private static Collider EnsureCollider(GameObject go)
    {
        Collider col = go.GetComponent<Collider>();
        if (col == null)
        {
            SphereCollider sphere = go.AddComponent<SphereCollider>();
            sphere.radius = 0.08f;
            col = sphere;
        }
        return col;
    }

    private void IgnoreNearbyColliders(GameObject bullet, Collider bulletCollider)
    {
        if (bulletCollider == null)
            return;

        Collider[] nearby = Physics.OverlapSphere(bullet.transform.position, 0.5f);
        foreach (Collider col in nearby)
        {
            if (col == null || col == bulletCollider)
                continue;
            if (Bullet.ShouldKeepCollision(col))
                continue;
            Physics.IgnoreCollision(bulletCollider, col);
        }
    }
}
