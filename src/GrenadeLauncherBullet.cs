/*
 * A grenade projectile built on Bullet: it pulls itself downward every physics step, passes
 * through vision and player colliders, and explodes on its first qualifying contact. Initialize
 * copies the blast settings into private fields and hands the shot to ConfigureShot; without that
 * call those fields stay zero, so there is no extra pull, no blast damage and a 0.2 radius.
 * Explode runs once and then plays the sound, shows the prefab or a debug disc, spawns a separate
 * trigger sphere carrying GrenadeBlastHazard, and destroys the grenade. Damage is never applied
 * directly here; it comes only from that hazard object.
 */
using UnityEngine;

public class GrenadeLauncherBullet : Bullet
{
    [Header("Взрыв (визуал)")]
    [Tooltip("Готовый VFX-префаб взрыва. Если пусто — рисуется тестовый оранжевый круг.")]
    [SerializeField] private GameObject explosionPrefab;
    [SerializeField] private AudioClip explosionSound;

    [SerializeField] private float lifeTime = 6f;
    [SerializeField] private float blastRadius = 3f;
    [SerializeField] private float blastDamage = 40f;
    [SerializeField] private float groundPull = 18f;
    [SerializeField] private float blastLifeSeconds = 0.25f;
    [SerializeField, Range(0f, 1f)] private float explosionSoundVolume = 1f;

    [SerializeField] private bool showDebugBlastCircle = true;
    [SerializeField] private float debugCircleLifetime = 0.45f;
    [SerializeField] private Color debugCircleColor = new Color(1f, 0.45f, 0.05f, 0.55f);

    private float _blastRadius;
    private float _blastDamage;
    private float _groundPull;
    private GameObject _explosionPrefab;
    private bool _exploded;

    public void Initialize(BaseWeapon owner, float blastDamage, float blastRadius, float groundPull, GameObject explosionPrefab = null)
    {
        // A non-positive argument falls back to the inspector value. For example,
        // Initialize(owner, 0, 5, -1) gives damage 40, radius 5 and pull 18 with the defaults.
        _blastDamage = blastDamage > 0f ? blastDamage : this.blastDamage;
        _blastRadius = blastRadius > 0f ? blastRadius : this.blastRadius;
        _groundPull = groundPull > 0f ? groundPull : this.groundPull;
        _explosionPrefab = explosionPrefab != null ? explosionPrefab : this.explosionPrefab;

        Rigidbody body = GetBody();
        // A grenade without a Rigidbody passes zero velocity.
        Vector3 bodyVelocity = body != null ? body.velocity : Vector3.zero;

        // The impact force is raised to at least 20; a base _bulletImpactForce of 5 becomes 20.
        ConfigureShot(owner, _blastDamage, Mathf.Max(20f, _bulletImpactForce), bodyVelocity);
        // The lifetime counts from Initialize, not from spawn.
        Destroy(gameObject, lifeTime);
    }

    protected override void TryHitPointBlank()
    {
        // Бомба игнорирует моментальный точечный луч — живёт до первой
        // физического касания (стена, enemy или конец lifeTime) и взрывается
        // из OnCollisionEnter / OnTriggerEnter.
    }

    public override bool TryHitDamageable(IDamageable damageable, Vector3 point, Transform decalParent = null)
    {
        // A grenade that has already gone off, or that touches the player's health component,
        // reports no hit.
        if (_exploded || _consumed || damageable == null || damageable is PlayerHandleHealth)
            return false;

        // Returning true tells the caller the hit was used; the damage itself comes from the blast
        // hazard spawned inside Explode.
        Explode(point);
        return true;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();

        // Once exploded, the extra pull stops for any remaining physics steps.
        if (_exploded)
            return;

        Rigidbody body = GetBody();
        if (body == null)
            return;

        // Acceleration mode ignores mass, so the default groundPull of 18 adds 18 units/s² of
        // downward acceleration to any body.
        body.AddForce(Vector3.down * _groundPull, ForceMode.Acceleration);
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        if (_exploded || _consumed || collision == null)
            return;

        // Vision and player colliders are excluded from collision with this grenade for good, and
        // RestoreFlightVelocity is called so the contact does not alter its flight.
        if (IsVisionCollider(collision.collider) || IsPlayerCollider(collision.collider))
        {
            Physics.IgnoreCollision(collision.collider, GetComponent<Collider>());
            RestoreFlightVelocity();
            return;
        }

        // The first contact point is used, or the grenade's own position when Unity reports no
        // contacts.
        Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
        Explode(point);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_exploded || _consumed || other == null)
            return;

        if (IsVisionCollider(other) || IsPlayerCollider(other))
        {
            Collider col = GetComponent<Collider>();
            if (col != null)
                Physics.IgnoreCollision(col, other, true);
            RestoreFlightVelocity();
            return;
        }

        // A trigger detonates the grenade only if it belongs to something damageable or an enemy;
        // any solid collider always detonates it, and other triggers are passed through.
        bool enemy = other.GetComponentInParent<IDamageable>() != null || IsEnemyCollider(other);
        if (enemy || other.isTrigger == false)
            Explode(other.ClosestPoint(transform.position));
    }

    private void Explode(Vector3 point)
    {
        if (_exploded)
            return;

        // Both flags are set before any effect spawns, so later collisions or TryHitDamageable
        // calls in the same frame return early.
        _exploded = true;
        _consumed = true;

        // The radius is clamped to at least 0.2, so the sphere and the disc are never zero-sized.
        float radius = Mathf.Max(0.2f, _blastRadius);
        PlayExplosionSound(point);
        SpawnExplosionVisual(point, radius);
        SpawnBlastHazard(point, radius);

        if (this != null && gameObject != null)
            Destroy(gameObject);
    }

    private void SpawnBlastHazard(Vector3 point, float radius)
    {
        // The hazard is a separate object, so it outlives the grenade that is destroyed right
        // after this call.
        GameObject hazard = new GameObject("GrenadeBlast");
        hazard.transform.position = point;

        Rigidbody body = hazard.AddComponent<Rigidbody>();
        // The kinematic Rigidbody lets the trigger sphere raise trigger events while staying fixed
        // at the blast point.
        body.isKinematic = true;
        body.useGravity = false;

        SphereCollider sphere = hazard.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = radius;

        GrenadeBlastHazard blast = hazard.AddComponent<GrenadeBlastHazard>();
        blast.Initialize(_owner, _blastDamage, radius, blastLifeSeconds);
    }

    private void PlayExplosionSound(Vector3 point)
    {
        GameObject prefab = _explosionPrefab != null ? _explosionPrefab : explosionPrefab;
        // The clip is skipped when the chosen prefab carries a GrenadeExplosion component, so it
        // plays only for other prefabs or the debug disc.
        if (prefab != null && prefab.GetComponent<GrenadeExplosion>() != null)
            return;

        if (explosionSound == null)
            return;

        AudioSource.PlayClipAtPoint(explosionSound, point, explosionSoundVolume);
    }

    private void SpawnExplosionVisual(Vector3 point, float radius)
    {
        GameObject prefab = _explosionPrefab != null ? _explosionPrefab : explosionPrefab;

        if (prefab != null)
        {
            Instantiate(prefab, point, Quaternion.identity);
            return;
        }

        if (showDebugBlastCircle == false)
            return;

        // With no prefab, a flattened cylinder marks the blast area, as long as the debug option
        // is on.
        GameObject circle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        circle.name = "GrenadeBlastDebug";

        // The primitive's collider is removed so the disc cannot collide with the grenade, the
        // hazard or anything else.
        Collider circleCollider = circle.GetComponent<Collider>();
        if (circleCollider != null)
            Destroy(circleCollider);

        circle.transform.position = point + Vector3.up * 0.05f;
        circle.transform.rotation = Quaternion.identity;

        // The Unity cylinder has a base diameter of 1, so radius 3 gives a scale of 6 and a disc 6
        // units wide and 0.1 tall.
        float diameter = radius * 2f;
        circle.transform.localScale = new Vector3(diameter, 0.05f, diameter);

        MeshRenderer renderer = circle.GetComponent<MeshRenderer>();
        if (renderer != null)
        {
            // Sprites/Default is tried first so the translucent colour's alpha shows; Standard is
            // the fallback.
            Material mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Standard"));
            mat.color = debugCircleColor;
            renderer.material = mat;
            // The material made here goes with the disc.
            Destroy(mat, Mathf.Max(0.05f, debugCircleLifetime));
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        // Both the disc and its material last at least 0.05 seconds, even if the lifetime is set
        // to zero or less.
        Destroy(circle, Mathf.Max(0.05f, debugCircleLifetime));
    }
}
