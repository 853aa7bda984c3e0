/*
 * Grenade projectile built on Bullet: Initialize fixes the fuse, blast radius and explosion
 * visual, launches it through ConfigureShot and sets a flight deadline that Update enforces by
 * destroying it. Contact through TryHitDamageable, OnCollisionEnter or a qualifying OnTriggerEnter
 * ends in Stick, which freezes physics, parents the grenade to what it hit and schedules
 * ExplodeStuck after the fuse. LateUpdate holds the grenade at its stored local pose on the
 * target. ExplodeStuck runs once, showing the visual and spawning a short-lived trigger sphere
 * whose GrenadeBlastHazard carries the damage; OnDestroy also calls it for a stuck grenade that
 * has not gone off.
 */
using UnityEngine;

/// <summary>
/// Липкая граната лука. Обычный снаряд при полёте; при попадании прилипает, через короткий запал взрывается
/// с уроном по области. Размер и визуал взрыва — настраиваются в инспекторе (для теста хватит врождённого
/// кружка, когда VFX не назначен).
/// </summary>
public class BowBullet : Bullet
{
    /// <summary>
    /// Seconds of flight before the grenade is destroyed without exploding; Initialize applies a
    /// 0.5 s minimum.
    /// </summary>
    [SerializeField] private float flightLifeTime = 8f;
    [Header("Липкий взрыв")]
    [SerializeField] private float stickFuseSeconds = 1.25f;
    [SerializeField] private float blastRadius = 2.5f;
    [SerializeField] private float blastLifeSeconds = 0.2f;
    [SerializeField] private float knockbackForce = 18f;
    [SerializeField] private bool showDebugBlastCircle = true;
    [SerializeField] private float debugCircleLifetime = 0.4f;
    [SerializeField] private Color debugCircleColor = new Color(1f, 0.45f, 0.05f, 0.55f);
    [Header("Визуал взрыва")]
    [Tooltip("VFX взрыва. Пусто — тестовый оранжевый круг.")]
    [SerializeField] private GameObject explosionPrefab;

    /// <summary>
    /// Per-shot values chosen in Initialize; ExplodeStuck and the visual read these instead of the
    /// inspector fields.
    /// </summary>
    private float _fuse;
    private float _blastRadius;
    private GameObject _explosionPrefab;
    /// <summary>
    /// Set by Stick; together with _exploded it ends flight handling and rejects later hits.
    /// </summary>
    private bool _stuck;
    private bool _exploded;
    /// <summary>
    /// Set in OnDestroy so ExplodeStuck skips reparenting and Destroy while the object is already
    /// being torn down.
    /// </summary>
    private bool _destroying;
    /// <summary>
    /// -1 means no deadline, which is the state after sticking.
    /// </summary>
    private float _flightDiesAt = -1f;
    private Transform _stickParent;
    private Vector3 _stickLocalPos;
    private Quaternion _stickLocalRot;

    public void Initialize(BaseWeapon owner, float damage, Vector3 velocity)
    {
        // Uses the inspector fuse, radius and prefab.
        Initialize(owner, damage, velocity, stickFuseSeconds, blastRadius, explosionPrefab);
    }

    public void Initialize(BaseWeapon owner, float damage, Vector3 velocity, float fuseSeconds,
        float explosionRadius, GameObject explosionVfx)
    {
        // Zero or negative arguments and a null prefab fall back to the inspector values, so a
        // fuse of 0 becomes 1.25 s by default.
        _fuse = fuseSeconds > 0f ? fuseSeconds : stickFuseSeconds;
        _blastRadius = explosionRadius > 0f ? explosionRadius : blastRadius;
        _explosionPrefab = explosionVfx != null ? explosionVfx : explosionPrefab;

        // The impact force passed on is at least 12.
        ConfigureShot(owner, damage, Mathf.Max(12f, _bulletImpactForce), velocity);
        enabled = true;
        _flightDiesAt = Time.time + Mathf.Max(0.5f, flightLifeTime);
    }

    private void Update()
    {
        if (_stuck || _exploded)
            return;

        // An unstuck grenade that outlives its flight is destroyed; OnDestroy explodes only stuck
        // grenades, so this ends without a blast.
        if (_flightDiesAt > 0f && Time.time >= _flightDiesAt)
            Destroy(gameObject);
    }

    /// <summary>
    /// Empty override: this projectile makes no point-blank hit.
    /// </summary>
    protected override void TryHitPointBlank()
    {
    }

    public override bool TryHitDamageable(IDamageable damageable, Vector3 point, Transform decalParent = null)
    {
        // Rejects the player's own health and a grenade already stuck or consumed. No damage is
        // dealt here; the grenade only sticks, and the blast deals the damage.
        if (_stuck || _exploded || _consumed || damageable == null || damageable is PlayerHandleHealth)
            return false;

        Transform parent = damageable as MonoBehaviour != null
            ? (damageable as MonoBehaviour).transform
            : null;
        Stick(point, parent, HitSurfaceType.Flesh);
        return true;
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        if (_stuck || _exploded || _consumed || collision == null)
            return;

        Collider col = collision.collider;

        // Vision and player colliders are ignored for the rest of this grenade's life, and
        // RestoreFlightVelocity is called before returning.
        if (IsVisionCollider(col) || IsPlayerCollider(col))
        {
            Physics.IgnoreCollision(col, GetComponent<Collider>());
            RestoreFlightVelocity();
            return;
        }

        Vector3 point = collision.contactCount > 0
            ? collision.GetContact(0).point
            : transform.position;

        IDamageable damageable = col.GetComponentInParent<IDamageable>();
        // Player health reached through a child collider is handled the same way.
        if (damageable is PlayerHandleHealth)
        {
            Physics.IgnoreCollision(col, GetComponent<Collider>());
            RestoreFlightVelocity();
            return;
        }
        Transform parent = null;
        // Damageables and enemy colliders count as flesh; anything else takes its surface from
        // ResolveSurface, and its collider becomes the parent, so the grenade sticks to whatever
        // it touches.
        HitSurfaceType surface = ResolveSurface(col, damageable);

        if (damageable != null)
        {
            parent = damageable as MonoBehaviour != null
                ? (damageable as MonoBehaviour).transform
                : col.transform;
            surface = HitSurfaceType.Flesh;
        }
        else if (IsEnemyCollider(col))
        {
            parent = col.transform;
            surface = HitSurfaceType.Flesh;
        }
        else
        {
            parent = col.transform;
        }

        Stick(point, parent, surface);
    }

    private void OnTriggerEnter(Collider other)
    {
        // Triggers make the grenade stick only on damageables or enemy colliders; other triggers
        // and player health are passed through, and the stick point is the spot on the trigger
        // closest to the grenade.
        if (_stuck || _exploded || _consumed || other == null)
            return;

        if (IsVisionCollider(other) || IsPlayerCollider(other))
        {
            Collider own = GetComponent<Collider>();
            if (own != null)
                Physics.IgnoreCollision(own, other, true);
            RestoreFlightVelocity();
            return;
        }

        IDamageable damageable = other.GetComponentInParent<IDamageable>();
        if (damageable is PlayerHandleHealth)
            return;
        if (damageable != null || IsEnemyCollider(other))
        {
            Transform parent = damageable as MonoBehaviour != null
                ? (damageable as MonoBehaviour).transform
                : other.transform;

            Stick(other.ClosestPoint(transform.position), parent, HitSurfaceType.Flesh);
        }
    }

    private void Stick(Vector3 worldPoint, Transform parent, HitSurfaceType surface)
    {
        if (_stuck || _exploded)
            return;

        _stuck = true;
        // Like _stuck, this makes every hit entry point return early.
        _consumed = true;
        _flightDiesAt = -1f;

        // The body is made kinematic with collision detection off, and the collider is disabled,
        // so the stuck grenade neither falls nor is hit again.
        Rigidbody body = GetBody();
        if (body != null)
        {
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
            body.detectCollisions = false;
        }

        Collider col = GetComponent<Collider>();
        if (col != null)
            col.enabled = false;

        transform.position = worldPoint;
        // Faces the last velocity, or the launch velocity if it had nearly stopped (squared speed
        // at or below 0.01, so speed 0.1); the decal normal is the reverse of this facing.
        if (_lastVelocity.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(_lastVelocity.normalized);
        else if (_initialVelocity.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(_initialVelocity.normalized);

        _stickParent = parent;
        if (_stickParent != null)
        {
            // Жёсткая привязка в точке попадания. setParent=true сохраняет мировую позу под материалом,
            // дальше LateUpdate удерживает смещение, пока цель двигается.
            transform.SetParent(_stickParent, true);
            _stickLocalPos = transform.localPosition;
            _stickLocalRot = transform.localRotation;
        }

        PlayHitSound(surface, worldPoint);
        Vector3 decalNormal = -transform.forward;
        SpawnHitDecal(surface, worldPoint, decalNormal, parent);

        // The fuse has a 0.05 s floor.
        Invoke(nameof(ExplodeStuck), Mathf.Max(0.05f, _fuse));
    }

    private void LateUpdate()
    {
        // Reapplying the stored local pose every frame holds the grenade at the hit spot as the
        // target moves or animates.
        if (!_stuck || _exploded || _stickParent == null)
            return;

        if (!_stickParent)
        {
            transform.SetParent(null, true);
            _stickParent = null;
            ExplodeStuck();
            return;
        }

        transform.localPosition = _stickLocalPos;
        transform.localRotation = _stickLocalRot;
    }

    private void ExplodeStuck()
    {
        if (_exploded)
            return;

        _exploded = true;
        // Cancelling the pending Invoke matters when detonation comes before the fuse ends.
        CancelInvoke(nameof(ExplodeStuck));

        Vector3 point = transform.position;
        // The radius has a 0.2 floor.
        float radius = Mathf.Max(0.2f, _blastRadius);

        _stickParent = null;
        // Unparented before destruction, except when the object is already being destroyed.
        if (!_destroying && transform != null && transform.parent != null)
            transform.SetParent(null, true);

        SpawnExplosionVisual(point, radius);
        // The hazard deals the damage as its own object, so the blast still works after this
        // grenade is gone.
        SpawnBlastHazard(point, radius);

        if (!_destroying && this != null && gameObject != null)
            Destroy(gameObject);
    }

    /// <summary>
    /// Builds the damage zone as a new object: a trigger sphere of the blast radius, a kinematic
    /// gravity-free Rigidbody (Unity needs one on a side of a contact for trigger events), and a
    /// GrenadeBlastHazard given owner, shot damage, radius and blastLifeSeconds.
    /// </summary>
    private void SpawnBlastHazard(Vector3 point, float radius)
    {
        GameObject hazardObj = new GameObject("BowArrowBlast");
        hazardObj.transform.position = point;

        Rigidbody rb = hazardObj.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;

        SphereCollider sphere = hazardObj.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = radius;

        GrenadeBlastHazard hazard = hazardObj.AddComponent<GrenadeBlastHazard>();
        hazard.Initialize(_owner, _bulletDamage, radius, blastLifeSeconds);
    }

    /// <summary>
    /// Uses the per-shot prefab first, then the inspector prefab; without either, a flat debug disc
    /// is drawn if enabled.
    /// </summary>
    private void SpawnExplosionVisual(Vector3 point, float radius)
    {
        GameObject exPrefab = _explosionPrefab != null ? _explosionPrefab : explosionPrefab;

        if (exPrefab != null)
        {
            Instantiate(exPrefab, point, Quaternion.identity);
            return;
        }

        if (!showDebugBlastCircle)
            return;

        GameObject circle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        circle.name = "BowBlastDebug";
        // Removing the collider keeps the disc from blocking anything.
        Destroy(circle.GetComponent<Collider>());
        circle.transform.position = point + Vector3.up * 0.05f;
        // Scaled to the blast diameter: radius 2.5 gives a disc 5 units across.
        float d = radius * 2f;
        circle.transform.localScale = new Vector3(d, 0.05f, d);

        var mr = circle.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            // Falls back to Standard when Sprites/Default is not found.
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null)
                sh = Shader.Find("Standard");
            Material mat = new Material(sh);
            mat.color = debugCircleColor;
            mr.material = mat;
            // The material made here goes with the disc.
            Destroy(mat, Mathf.Max(0.05f, debugCircleLifetime));
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // The disc is removed after debugCircleLifetime, with a 0.05 s floor.
        Destroy(circle, Mathf.Max(0.05f, debugCircleLifetime));
    }

    private void OnDestroy()
    {
        // Detonates a stuck grenade destroyed before its fuse ends, as when the target it is
        // parented to is destroyed and takes its children with it; _destroying is set first so
        // ExplodeStuck leaves teardown to Unity.
        _destroying = true;
        if (_stuck && !_exploded)
            ExplodeStuck();
    }
}
