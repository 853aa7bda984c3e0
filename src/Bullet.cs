/*
 * A physics projectile that works out what it struck and applies damage, knock-back, sound and a
 * decal. When it spawns, Start runs an overlap check for targets it already touches. After that,
 * OnCollisionEnter sorts each contact. Vision volumes and friendly colliders are ignored and
 * flight velocity is put back. Pickables and the heart tree take an impulse. Glass is damaged and
 * passed through, and anything else ends the bullet. The shared _consumed flag stops a second
 * consuming hit, and the velocity FixedUpdate records lets impulse and restored velocity use
 * pre-contact motion.
 */
using UnityEngine;


public class Bullet : MonoBehaviour
{
    /// <summary>
    /// Spawned only by OnCollisionResolved, and only when the struck object is on the Environment
    /// layer.
    /// </summary>
    [SerializeField] protected GameObject _noiseSpherePf;
    [SerializeField] protected DamageType _bulletDamageType;

    [Header("Decals")]
    [SerializeField] protected GameObject _bulletHolePrefab;
    [Header("Audio")]
    public AudioClip wallHitSound;
    public AudioClip glassHitSound;
    public AudioClip fleshHitSound;
    /// <summary>
    /// ConfigureShot overwrites this only with a positive value, and ApplyChargeModifiers then
    /// scales whatever value is current.
    /// </summary>
    public float _bulletDamage;
    public float _bulletImpactForce;

    /// <summary>
    /// Resolved by name in Awake. NameToLayer gives -1 for an undefined layer, which no GameObject
    /// layer (0 to 31) can equal.
    /// </summary>
    protected int _wallsLayer;
    protected int _guardLayer;

    protected Rigidbody _rb;
    /// <summary>
    /// The last velocity above 0.1 seen in FixedUpdate. A collision has already changed the body's
    /// velocity by the time OnCollisionEnter runs, so impulse and restored velocity read this
    /// instead.
    /// </summary>
    protected Vector3 _lastVelocity;
    protected Vector3 _initialVelocity;
    /// <summary>
    /// Set once the bullet commits to a hit. Destroy only takes effect at the end of the frame, so
    /// every hit path checks this first.
    /// </summary>
    protected bool _consumed;
    protected BaseWeapon _owner;
    /// <summary>
    /// The component whose hierarchy IsFriendlyTo treats as the shooter's side.
    /// </summary>
    protected Component _friendlySource;

    public bool IsConsumed => _consumed;
    public BaseWeapon Owner => _owner;

    protected virtual void Awake()
    {
        _wallsLayer = LayerMask.NameToLayer("Environment");
        _guardLayer = LayerMask.NameToLayer("Guards");

        // BindRigidbody can replace this cached body and GetBody refetches it when it is missing,
        // so reads go through GetBody.
        _rb = GetComponent<Rigidbody>();
    }

    public void BindRigidbody(Rigidbody body)
    {
        _rb = body;
    }

    protected Rigidbody GetBody()
    {
        if (_rb == null)
        {
            _rb = GetComponent<Rigidbody>();
        }

        return _rb;
    }

    protected virtual void Start()
    {
        // Handles anything the bullet already overlaps before collision callbacks are relied on.
        TryHitPointBlank();
    }

    protected virtual void FixedUpdate()
    {
        Rigidbody body = GetBody();
        if (body == null)
        {
            return;
        }

        // The 0.1 threshold keeps the last real flight velocity rather than the near-zero velocity
        // left after the body is stopped.
        if (body.velocity.magnitude > 0.1f)
        {
            _lastVelocity = body.velocity;
        }
    }

    /// <summary>
    /// Seeds both velocities so GetHitImpulse and RestoreFlightVelocity have a direction before the
    /// first FixedUpdate records one.
    /// </summary>
    public void SetInitialVelocity(Vector3 velocity)
    {
        _initialVelocity = velocity;
        _lastVelocity = velocity;
    }

    public void SetOwner(BaseWeapon owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Mark which target is on the same team so friendly fire is never applied.
    /// Pass the shooter's transform; the bullet ignores its root, parents, and children.
    /// </summary>
    public void SetFriendlySource(Component source)
    {
        _friendlySource = source;
    }

    /// <summary>
    /// True when the other transform is the shooter, one of its descendants or one of its
    /// ancestors. If the shooter is a gun under a guard, the guard's root counts as friendly but a
    /// sibling limb collider does not. With no source set, nothing is friendly.
    /// </summary>
    public bool IsFriendlyTo(Component other)
    {
        if (_friendlySource == null || other == null)
        {
            return false;
        }

        Transform shooter = _friendlySource.transform;
        Transform candidate = other.transform;

        return candidate == shooter || candidate.IsChildOf(shooter) || shooter.IsChildOf(candidate);
    }

    /// <summary>
    /// A damage or force of zero or less keeps the serialized value. A positive damage passed here
    /// replaces any value ApplyChargeModifiers produced before this call.
    /// </summary>
    public void ConfigureShot(BaseWeapon owner, float damage, float impactForce, Vector3 velocity)
    {
        SetOwner(owner);

        if (damage > 0f)
        {
            _bulletDamage = damage;
        }

        if (impactForce > 0f)
        {
            _bulletImpactForce = impactForce;
        }

        SetInitialVelocity(velocity);
    }

    /// <summary>
    /// Hits on the player's health are never reported to the weapon's hit count.
    /// </summary>
    protected void NotifyOwnerHit(IDamageable damageable)
    {
        if (_owner == null || damageable == null || damageable is PlayerHandleHealth)
        {
            return;
        }

        _owner.RegisterHit();
    }

    /// <summary>Apply charge multipliers before this bullet is fired.</summary>
    public void ApplyChargeModifiers(float damageMul, float forceMul)
    {
        _bulletDamage *= damageMul;
        _bulletImpactForce *= forceMul;
    }

    /// <summary>
    /// Direct hit on a target that registered a trigger (NPCs, etc.).
    /// </summary>
    public virtual bool TryHitDamageable(IDamageable damageable, Vector3 point, Transform decalParent = null)
    {
        // Returns false without consuming for an already-used bullet, a null target or the player,
        // so the caller can still use the bullet.
        if (_consumed || damageable == null || damageable is PlayerHandleHealth)
        {
            return false;
        }

        if (damageable is Component hitComponent && IsFriendlyTo(hitComponent))
        {
            return false;
        }

        _consumed = true;
        Vector3 force = transform.forward * _bulletImpactForce;
        // The normal points from the hit point back to the bullet. When the two lie within 0.01
        // units of each other (sqrMagnitude under 0.0001), -forward is used instead.
        Vector3 normal = transform.position - point;
        if (normal.sqrMagnitude < 0.0001f)
        {
            normal = -transform.forward;
        }
        else
        {
            normal.Normalize();
        }

        PlayHitSound(HitSurfaceType.Flesh, point);
        SpawnHitDecal(HitSurfaceType.Flesh, point, normal, decalParent);
        damageable.TakeDamage(_bulletDamage, force, point, _bulletDamageType);
        NotifyOwnerHit(damageable);
        Destroy(gameObject);
        return true;
    }

    protected virtual void OnCollisionEnter(Collision collision)
    {
        if (_consumed || collision == null)
        {
            return;
        }

        Debug.Log(collision.gameObject.name);

        // Vision colliders, which carry FieldOfViewReaction, are not targets. The pair is ignored
        // for the rest of the bullet's life and the pre-contact velocity is restored, because the
        // contact has already deflected the body.
        if (IsVisionCollider(collision.collider))
        {
            Physics.IgnoreCollision(collision.collider, GetComponent<Collider>());
            RestoreFlightVelocity();
            return;
        }

        if (IsFriendlyTo(collision.collider))
        {
            Physics.IgnoreCollision(collision.collider, GetComponent<Collider>());
            RestoreFlightVelocity();
            return;
        }

        // A collider outside the shooter's hierarchy can still belong to a friendly damageable
        // found in its parents, so this second check looks at that damageable.
        IDamageable damageable = collision.collider.GetComponentInParent<IDamageable>();
        if (damageable is Component damageableComponent && IsFriendlyTo(damageableComponent))
        {
            Physics.IgnoreCollision(collision.collider, GetComponent<Collider>());
            RestoreFlightVelocity();
            return;
        }

        // Falls back to the bullet's position when the collision reports no contacts.
        Vector3 hitPoint = collision.contactCount > 0
            ? collision.GetContact(0).point
            : transform.position;
        Vector3 hitImpulse = GetHitImpulse();

        // Only non-damageable objects are tested as pickables or the heart tree. These hits
        // consume the bullet with no sound, decal or damage.
        if (damageable == null)
        {
            ItemPickable pickable = FindPickable(collision.collider);
            if (pickable != null)
            {
                pickable.HitByBullet(hitImpulse);
                ConsumeAndDestroy();
                return;
            }

            HeartTree heartTree = FindHeartTree(collision.collider);
            // If TryKnockFruit returns false, the hit falls through to normal surface handling.
            if (heartTree != null
                && heartTree.TryKnockFruit(collision.collider.transform, hitPoint, hitImpulse))
            {
                ConsumeAndDestroy();
                return;
            }
        }

        HitSurfaceType surface = ResolveSurface(collision.collider, damageable);
        bool passThroughGlass = surface == HitSurfaceType.Glass;

        if (_consumed && !passThroughGlass)
        {
            return;
        }

        // The decal needs the contact normal, so without a contact only the sound plays.
        if (collision.contactCount > 0)
        {
            ContactPoint contact = collision.GetContact(0);
            hitPoint = contact.point;
            Vector3 normal = contact.normal;

            PlayHitSound(surface, hitPoint);
            SpawnHitDecal(surface, hitPoint, normal, collision.collider.transform);
        }
        else
        {
            PlayHitSound(surface, hitPoint);
        }

        // Glass is not consumed. The bullet damages any damageable on it, stops colliding with
        // that collider and resumes its previous velocity, so it can still hit something behind.
        if (passThroughGlass)
        {
            if (damageable != null)
            {
                damageable.TakeDamage(_bulletDamage, transform.forward * _bulletImpactForce, hitPoint, _bulletDamageType);
                NotifyOwnerHit(damageable);
            }

            Physics.IgnoreCollision(collision.collider, GetComponent<Collider>());
            RestoreFlightVelocity();
            return;
        }

        // The force falls back to the flight impulse when the impact force is under 0.1 in
        // magnitude (sqrMagnitude 0.01).
        if (damageable != null && damageable is not PlayerHandleHealth)
        {
            _consumed = true;
            Vector3 force = transform.forward * _bulletImpactForce;
            if (force.sqrMagnitude < 0.01f)
            {
                force = hitImpulse;
            }

            damageable.TakeDamage(_bulletDamage, force, hitPoint, _bulletDamageType);
            NotifyOwnerHit(damageable);
            OnDamagedTarget(damageable, collision);
        }

        // Every non-glass path reaches here, including hits on the player and on plain
        // environment, so by default the bullet is destroyed.
        OnCollisionResolved(collision, damageable);
    }

    /// <summary>
    /// Hook that runs only after a damaging, non-glass, non-player hit, and before
    /// OnCollisionResolved.
    /// </summary>
    protected virtual void OnDamagedTarget(IDamageable damageable, Collision collision)
    {
    }

    /// <summary>
    /// Overrides that do not call the base keep the bullet alive, because the base is what consumes
    /// and destroys it.
    /// </summary>
    protected virtual void OnCollisionResolved(Collision collision, IDamageable damageable)
    {
        if (collision != null && _noiseSpherePf != null && collision.gameObject.layer == _wallsLayer)
        {
            Instantiate(_noiseSpherePf, transform.position, Quaternion.identity);
        }

        ConsumeAndDestroy();
    }

    protected void ConsumeAndDestroy()
    {
        _consumed = true;
        // Unity's overloaded equality makes this a no-op when the component has already been
        // destroyed.
        if (this != null && gameObject != null)
        {
            Destroy(gameObject);
        }
    }

    protected virtual void TryHitPointBlank()
    {
        if (_consumed)
        {
            return;
        }

        Collider selfCollider = GetComponent<Collider>();
        // The radius is at least 0.25. Collider extents of (0.1, 0.1, 0.3) have magnitude about
        // 0.33, so 0.33 is used.
        float radius = 0.25f;
        if (selfCollider != null)
        {
            radius = Mathf.Max(radius, selfCollider.bounds.extents.magnitude);
        }

        Collider[] hits = Physics.OverlapSphere(transform.position, radius);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider hit = hits[i];
            if (hit == null || hit == selfCollider || IsVisionCollider(hit) || IsFriendlyTo(hit))
            {
                continue;
            }

            // A trigger counts only if it belongs to a non-player, non-friendly damageable. Solid
            // colliders go on to the checks below regardless.
            if (hit.isTrigger)
            {
                IDamageable triggerDamageable = hit.GetComponentInParent<IDamageable>();
                if (triggerDamageable == null || triggerDamageable is PlayerHandleHealth)
                {
                    continue;
                }

                if (triggerDamageable is Component triggerComponent && IsFriendlyTo(triggerComponent))
                {
                    continue;
                }
            }

            Vector3 hitImpulse = GetHitImpulse();
            IDamageable damageable = hit.GetComponentInParent<IDamageable>();
            // The player's health is treated as no damageable, so a solid player collider only
            // goes through the pickable and heart-tree tests and is otherwise skipped.
            if (damageable is PlayerHandleHealth)
            {
                damageable = null;
            }

            if (damageable is Component damageableComponent && IsFriendlyTo(damageableComponent))
            {
                continue;
            }

            // Only the first qualifying overlap is resolved, and solid objects that are neither
            // damageable, pickable nor heart-tree fruit are skipped.
            if (damageable == null)
            {
                ItemPickable pickable = FindPickable(hit);
                if (pickable != null)
                {
                    _consumed = true;
                    pickable.HitByBullet(hitImpulse);
                    Destroy(gameObject);
                    return;
                }

                HeartTree heartTree = FindHeartTree(hit);
                if (heartTree != null
                    && heartTree.TryKnockFruit(hit.transform, hit.ClosestPoint(transform.position), hitImpulse))
                {
                    _consumed = true;
                    Destroy(gameObject);
                    return;
                }

                continue;
            }

            _consumed = true;
            Vector3 force = transform.forward * _bulletImpactForce;
            // ClosestPoint returns the bullet's own position when it lies inside the collider,
            // which is when the fallback normal is needed.
            Vector3 point = hit.ClosestPoint(transform.position);
            Vector3 normal = transform.position - point;
            if (normal.sqrMagnitude < 0.0001f)
            {
                normal = -transform.forward;
            }
            else
            {
                normal.Normalize();
            }

            PlayHitSound(HitSurfaceType.Flesh, point);
            SpawnHitDecal(HitSurfaceType.Flesh, point, normal, hit.transform);
            damageable.TakeDamage(_bulletDamage, force, point, _bulletDamageType);
            NotifyOwnerHit(damageable);
            Destroy(gameObject);
            return;
        }
    }

    protected Vector3 GetHitImpulse()
    {
        // The direction comes from the recorded velocity, then the initial velocity, then the
        // body's velocity, then forward times force. Its length is the impact force, clamped to at
        // least 0.01. For example, velocity (0,0,40) with force 5 gives (0,0,5).
        Vector3 direction = _lastVelocity.sqrMagnitude > 0.01f
            ? _lastVelocity
            : _initialVelocity;

        Rigidbody body = GetBody();
        if (direction.sqrMagnitude < 0.01f && body != null)
        {
            direction = body.velocity;
        }

        if (direction.sqrMagnitude < 0.01f)
        {
            direction = transform.forward * _bulletImpactForce;
        }

        if (direction.sqrMagnitude < 0.01f)
        {
            // This is reached with no motion and zero force, and returns a zero impulse.
            return Vector3.zero;
        }

        return direction.normalized * Mathf.Max(0.01f, _bulletImpactForce);
    }

    protected void RestoreFlightVelocity()
    {
        Rigidbody body = GetBody();
        if (body == null)
        {
            return;
        }

        // Uses the recorded velocity when its magnitude exceeds 0.1, and otherwise the initial
        // velocity.
        body.velocity = _lastVelocity.magnitude > 0.1f ? _lastVelocity : _initialVelocity;
    }

    protected static ItemPickable FindPickable(Collider hit)
    {
        if (hit == null)
        {
            return null;
        }

        // Searches the collider itself, then its parents, then its children, and returns the first
        // match.
        ItemPickable pickable = hit.GetComponent<ItemPickable>();
        if (pickable == null)
        {
            pickable = hit.GetComponentInParent<ItemPickable>();
        }

        if (pickable == null)
        {
            pickable = hit.GetComponentInChildren<ItemPickable>();
        }

        return pickable;
    }

    protected static HeartTree FindHeartTree(Collider hit)
    {
        if (hit == null)
        {
            return null;
        }

        // Parents are searched first, then the whole root hierarchy, so any collider under the
        // same root as a heart tree resolves to it.
        HeartTree tree = hit.GetComponentInParent<HeartTree>();
        if (tree != null)
        {
            return tree;
        }

        Transform root = hit.transform.root;
        return root != null ? root.GetComponentInChildren<HeartTree>() : null;
    }

    protected static bool IsVisionCollider(Collider hit)
    {
        return hit != null && hit.GetComponent<FieldOfViewReaction>() != null;
    }

    public static bool IsEnemyCollider(Collider hit)
    {
        if (hit == null)
        {
            return false;
        }

        // Checks only the collider's own object and its root, not the parents in between.
        if (HasTagSafe(hit.gameObject, "Enemy"))
        {
            return true;
        }

        Transform root = hit.transform.root;
        return root != null && HasTagSafe(root.gameObject, "Enemy");
    }

    /// <summary>
    /// True when the collider belongs to the player (root / Player tag).
    /// </summary>
    public static bool IsPlayerCollider(Collider hit)
    {
        if (hit == null)
        {
            return false;
        }

        if (hit.GetComponentInParent<PlayerHandleHealth>() != null)
        {
            return true;
        }

        if (hit.GetComponentInParent<FPSInputs>() != null)
        {
            return true;
        }

        // Unlike IsEnemyCollider, this walks every ancestor looking for either player tag.
        Transform t = hit.transform;
        while (t != null)
        {
            if (HasTagSafe(t.gameObject, "Player") ||
                HasTagSafe(t.gameObject, "PlayerWeapon"))
            {
                return true;
            }

            t = t.parent;
        }

        return false;
    }

    /// <summary>
    /// Ignore collision with every Player and PlayerWeapon collider (player aim height + muzzle overlap).
    /// </summary>
    public static void IgnorePlayerAndWeaponColliders(Collider self)
    {
        if (self == null)
        {
            return;
        }

        // Runs the tag lookup scene-wide once per tag, so the cost grows with the number of tagged
        // objects.
        IgnoreTaggedColliders(self, "Player");
        IgnoreTaggedColliders(self, "PlayerWeapon");
    }

    private static void IgnoreTaggedColliders(Collider self, string tag)
    {
        GameObject[] objects;
        try
        {
            // FindGameObjectsWithTag throws for an undefined tag, and that case is treated as
            // nothing to ignore. It also returns only active objects.
            objects = GameObject.FindGameObjectsWithTag(tag);
        }
        catch (UnityException)
        {
            return;
        }

        for (int o = 0; o < objects.Length; o++)
        {
            GameObject root = objects[o];
            if (root == null)
            {
                continue;
            }

            // Inactive child colliders are included, so they stay ignored when enabled later.
            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            for (int c = 0; c < cols.Length; c++)
            {
                Collider other = cols[c];
                if (other != null && other != self)
                {
                    Physics.IgnoreCollision(self, other, true);
                }
            }
        }
    }

    /// <summary>
    /// Keeps contact with enemies and with any non-player damageable. A null collider is not kept.
    /// </summary>
    public static bool ShouldKeepCollision(Collider hit)
    {
        if (hit == null)
        {
            return false;
        }

        if (IsEnemyCollider(hit))
        {
            return true;
        }

        IDamageable damageable = hit.GetComponentInParent<IDamageable>();
        return damageable != null && damageable is not PlayerHandleHealth;
    }

    protected static bool HasTagSafe(GameObject go, string tag)
    {
        if (go == null || string.IsNullOrEmpty(tag))
        {
            return false;
        }

        try
        {
            // CompareTag throws for a tag missing from the project, which is reported here as
            // false.
            return go.CompareTag(tag);
        }
        catch (UnityException)
        {
            return false;
        }
    }

    protected static string ResolveHitTag(Collider hit)
    {
        if (hit == null)
        {
            return "Untagged";
        }

        // An untagged collider takes its root's tag. An untagged limb under a root tagged "Guard"
        // resolves to "Guard".
        if (hit.CompareTag("Untagged") && hit.transform.root != null)
        {
            return hit.transform.root.tag;
        }

        return hit.tag;
    }

    protected HitSurfaceType ResolveSurface(Collider hit, IDamageable damageable)
    {
        string tag = ResolveHitTag(hit);

        // Glass is tested first, so a damageable glass object is still passed through rather than
        // treated as flesh.
        if (tag == "Glass" || HasTagSafe(hit.gameObject, "Glass"))
        {
            return HitSurfaceType.Glass;
        }

        if (damageable != null || IsEnemyCollider(hit))
        {
            return HitSurfaceType.Flesh;
        }

        if (tag == "Enemy" ||
            tag == "Ally" ||
            tag == "Brawler" ||
            tag == "Guard" ||
            tag == "NPC")
        {
            return HitSurfaceType.Flesh;
        }

        // A collider with none of the character tags but on the Guards layer still counts as
        // flesh.
        if (hit.gameObject.layer == _guardLayer)
        {
            return HitSurfaceType.Flesh;
        }

        return HitSurfaceType.Environment;
    }

    protected void PlayHitSound(HitSurfaceType surface, Vector3 point)
    {
        // Any surface other than Flesh or Glass uses the wall clip.
        AudioClip clip = surface switch
        {
            HitSurfaceType.Flesh => fleshHitSound,
            HitSurfaceType.Glass => glassHitSound,
            _ => wallHitSound
        };

        // A missing clip or a missing AudioManager silently skips the sound.
        if (clip == null || AudioManager.Instance == null)
        {
            return;
        }

        AudioManager.Instance.PlayImpactSound(clip, point, 1f);
    }

    protected void SpawnHitDecal(HitSurfaceType surface, Vector3 point, Vector3 normal, Transform parent)
    {
        if (_bulletHolePrefab == null)
        {
            return;
        }

        // The prefab must carry HitDecal on its root object, or no decal is spawned.
        HitDecal prefab = _bulletHolePrefab.GetComponent<HitDecal>();
        if (prefab == null)
        {
            return;
        }

        HitDecal.Spawn(prefab, surface, point, normal, parent);
    }
}
