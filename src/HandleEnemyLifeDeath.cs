/*
 * Tracks an enemy's hit points and turns each hit into either a survivable reaction or a death.
 * TakeDamage lowers HP and plays a random hit sound. A surviving hit then starts a knockback
 * coroutine and raises OnDamaged. A killing hit shuts down the behaviour tree and vision and calls
 * Die, which marks the enemy dead, drops its weapon as a pickup, counts the kill, raises OnDeath,
 * and then either releases the ragdoll or replaces the body with a splat decal. The _isDead flag
 * is shared by every entry point and by the knockback loop, so later hits, knockbacks and poison
 * calls return at once.
 */
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.AI;

public class HandleEnemyLifeDeath : MonoBehaviour, IDamageable, IKnockbackable
{
    [SerializeField] private GameObject _deathSprite;
    /// <summary>
    /// Starts equal to _enemyHPMax, copied in Awake, and may go below zero; any value at or below
    /// zero kills.
    /// </summary>
    public float _enemyHP;
    public float _enemyHPMax;
    [SerializeField] private LayerMask _wallLayerMask;
    [SerializeField] private LayerMask _deadBodyLayer;
    [SerializeField] private float _wallCheckDistance = 1.5f;
    
    /// <summary>
    /// Limb bodies that become non-kinematic on a ragdoll death; an entry equal to the root
    /// Rigidbody is skipped.
    /// </summary>
    [SerializeField] private Rigidbody[] _ragdollBodies;
    [SerializeField] private AudioClip[] hitSounds;

    [Header("Вылет отбрасыванием")]
    [SerializeField] private float knockbackForceScale = 1f;
    [SerializeField] private float knockbackDuration = 0.18f;

    private int _deadBodyIndex;
    private NavMeshAgent _agent;
    /// <summary>
    /// Holds the one running knockback; a new knockback stops it before starting its own.
    /// </summary>
    private Coroutine _knockbackRoutine;
    public bool _isDead = false;

    public event Action OnDamaged;
    public event Action<DamageType> OnDeath;
    
    private void Awake()
    {
        _enemyHP = _enemyHPMax; 
        // Layer index given to the whole hierarchy once the enemy dies, through
        // SetLayerRecursively.
        _deadBodyIndex = LayerMask.NameToLayer("Dead Body");
        _agent = GetComponent<NavMeshAgent>();
    }
    public void TakeDamage(float damage, Vector3 impactForce, Vector3 hitPoint, DamageType typeOfDamage)
    {

        // Once dead, later hits do nothing, including the one sent by DieFromPoison.
        if (_isDead) return;

        _enemyHP -= damage;
        PlayHitSound(hitPoint);
        GuardAI stealthTarget = GetComponent<GuardAI>();
        // Stealth damage goes to GuardAI only while its isTargetVisible flag is false; the normal
        // HP loss above still applies.
        if (stealthTarget != null && !stealthTarget.isTargetVisible)
        {
            stealthTarget.TakeStealthDamage(impactForce, hitPoint);
        }
        // Knockback only happens on a survivable hit; a killing hit passes impactForce to Die
        // instead, where it drives the ragdoll impulse or the splat direction.
        if (_enemyHP > 0)
        {
            ApplyKnockback(impactForce, knockbackDuration);
        }
        if (_enemyHP <= 0)
        {
            // The behaviour tree and its executor are switched off before Die, so the tree stops
            // ticking before the body goes limp.
            MBT.MonoBehaviourTree tree = GetComponent<MBT.MonoBehaviourTree>();
            if (tree != null) tree.enabled = false;

            MBT.MBTExecutor executor = GetComponent<MBT.MBTExecutor>();
            if (executor != null) executor.enabled = false;

            Die(impactForce, hitPoint, typeOfDamage);
            // Runs after Die; for a splat death Destroy is deferred to the end of the frame, so
            // the relayering and vision shutdown below still act on the live object.
            SetLayerRecursively(gameObject, _deadBodyIndex);

            // The vision component and the BoxCollider on its own object are both disabled, so the
            // corpse stops reacting to what it sees.
            var field = GetComponentInChildren<FieldOfViewReaction>();
            if (field != null)
            {
                field.enabled = false;
                BoxCollider collider = field.gameObject.GetComponent<BoxCollider>();
                if (collider != null)
                {
                    collider.enabled = false;
                }
            }
        }
        else
        {
            // Raised only on hits that leave HP above zero; death raises OnDeath instead.
            OnDamaged?.Invoke();
        }
    }

    /// <summary>Дать NPC вылетнуть — короткий поступательный толчок, как от NPC.</summary>
    public void ApplyKnockback(Vector3 force, float duration = 1.5f)
    {
        if (_isDead) return;

        // Knockback is horizontal only. Example: force (20, 5, 30) becomes (20, 0, 30), with a
        // magnitude of about 36.1, which is clamped to 35 when the scale is 1. The near-zero check
        // runs before scaling, so a scale of 0 still starts a routine that halts the agent for the
        // full duration without moving it.
        Vector3 velocity = force;
        velocity.y = 0f;
        if (velocity.sqrMagnitude < 0.01f) return;

        velocity *= Mathf.Max(0f, knockbackForceScale);
        if (velocity.magnitude > 35f) velocity = velocity.normalized * 35f;

        if (_knockbackRoutine != null) StopCoroutine(_knockbackRoutine);
        // A duration of zero or less falls back to the serialized knockbackDuration.
        _knockbackRoutine = StartCoroutine(KnockbackRoutine(velocity, duration > 0f ? duration : knockbackDuration));
    }
    /// <summary>
    /// Speed eases linearly from velocity to zero over the duration, so total travel is about half
    /// of velocity times duration. Example: 35 units/s over 0.18 s moves roughly 3.15 units.
    /// </summary>
    private IEnumerator KnockbackRoutine(Vector3 velocity, float duration)
    {
        duration = Mathf.Max(0.05f, duration);
        float elapsed = 0f;
        bool stoppedAgent = false;

        // The agent is paused so its own path following does not fight the push. agent.Move keeps
        // the body on the NavMesh, and plain transform movement is used when there is no usable
        // agent.
        if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
        {
            _agent.isStopped = true;
            stoppedAgent = true;
        }

        while (elapsed < duration && !_isDead)
        {
            float normalized = elapsed / duration;
            Vector3 displacement = Vector3.Lerp(velocity, Vector3.zero, normalized) * Time.deltaTime;

            if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
            {
                _agent.Move(displacement);
            }
            else
            {
                transform.position += displacement;
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Only resumes an agent that this routine stopped, and never after death. A routine cut
        // short by StopCoroutine never reaches this line, but its replacement finds the agent
        // still on the NavMesh and takes over resuming it.
        if (stoppedAgent && _agent != null && _agent.enabled && !_isDead) _agent.isStopped = false;
        _knockbackRoutine = null;
    }
    private void PlayHitSound(Vector3 hitPoint)
    {
        if (hitSounds == null || hitSounds.Length == 0) return;

        // Picks one clip at random; an empty slot just leaves that hit silent.
        AudioClip clip = hitSounds[UnityEngine.Random.Range(0, hitSounds.Length)];
        if (clip == null) return;

        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.PlayImpactSound(clip, hitPoint, 1f);
        }
        else
        {
            AudioSource.PlayClipAtPoint(clip, hitPoint);
        }
    }

    public void DieFromPoison()
    {
        if (_isDead)
        {
            return;
        }

        // Deals at least the remaining HP, so the hit always kills a living enemy. HP 7 takes 7
        // and ends at 0, while HP 0.4 takes 1 and ends at -0.6. The fixed downward force and a
        // point 1.2 units above the pivot feed the ragdoll impulse.
        Vector3 hitPoint = transform.position + Vector3.up * 1.2f;
        TakeDamage(Mathf.Max(_enemyHP, 1f), Vector3.down, hitPoint, DamageType.Ragdoll);
    }

    private void Die(Vector3 impactForce, Vector3 hitPoint, DamageType typeOfDamage)
    {
        // Set first, so any handler raised below that calls back into TakeDamage or ApplyKnockback
        // returns at once.
        _isDead = true;
        DropEquippedWeapon();
        LevelManager.RegisterEnemyKill(); // <-- вызов 1 раз
        // OnDeath fires before the ragdoll or splat code runs; NPCAnimator turns the Animator off
        // here for ragdoll deaths before the limb bodies are released.
        OnDeath?.Invoke(typeOfDamage);
        
        // Any DamageType other than Ragdoll or Splat leaves the body as it is after the events.
        switch (typeOfDamage)
        {
            case DamageType.Ragdoll:
                DieRagdoll(impactForce, hitPoint);
                break;
            case DamageType.Splat:
                DieSplat(hitPoint, impactForce.normalized);
                break;
        }
    }

    private void DropEquippedWeapon()
    {
        NPCWeaponHandler weaponHandler = GetComponent<NPCWeaponHandler>();
        // Prefers the weapon the handler releases; otherwise it falls back to any NPCWeapon in the
        // children, inactive ones included.
        GameObject weaponObject = weaponHandler != null ? weaponHandler.ReleaseWeapon() : null;

        if (weaponObject == null)
        {
            NPCWeapon weapon = GetComponentInChildren<NPCWeapon>(true);
            if (weapon != null)
            {
                weaponObject = weapon.gameObject;
            }
        }

        if (weaponObject == null) return;

        // Unparented while keeping its world pose, so it starts from where the hand held it; it is
        // then given physics and solid colliders so it falls.
        weaponObject.transform.SetParent(null, true);
        Rigidbody rb = weaponObject.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = false;
        }

        foreach (Collider col in weaponObject.GetComponentsInChildren<Collider>(true))
        {
            col.enabled = true;
            col.isTrigger = false;
        }

        // Added after the loop above, so this new trigger is not turned solid by it.
        AddPickupTrigger(weaponObject);

        ItemPickable pickable = weaponObject.GetComponent<ItemPickable>();
        if (pickable == null)
        {
            pickable = weaponObject.AddComponent<ItemPickable>();
        }
        else
        {
            pickable.enabled = true;
        }

        // A pickable with no item, or one holding an item of type None, gets the weapon's own pickup item.
        if (pickable.GetItem() == null || pickable.GetItem().itemType == GameItem.GameItemType.None)
        {
            NPCWeapon weapon = weaponObject.GetComponent<NPCWeapon>();
            if (weapon != null)
            {
                pickable.SetItem(weapon.CreatePickupItem());
            }
        }
    }

    private static void AddPickupTrigger(GameObject weaponObject)
    {
        // Read before AddComponent, so it refers to the existing box. The trigger copies that
        // box's center and grows each side by 0.2, so size (0.3, 0.1, 1) becomes (0.5, 0.3, 1.2).
        // Without an existing box, the trigger keeps its default shape.
        BoxCollider oldCollider = weaponObject.GetComponent<BoxCollider>();
        BoxCollider pickupCollider = weaponObject.AddComponent<BoxCollider>();
        pickupCollider.isTrigger = true;

        if (oldCollider != null)
        {
            pickupCollider.center = oldCollider.center;
            pickupCollider.size = oldCollider.size + Vector3.one * 0.2f;
        }
    }
    private void DieRagdoll(Vector3 impactForce, Vector3 hitPoint)
    {
        // Caterpillars and other enemies may have no GuardAI.
        GuardAI guard = GetComponent<GuardAI>();
        if (guard != null) guard.enabled = false;
        GetComponent<NavMeshAgent>().enabled = false;

        // The root collider and every collider bound to the root Rigidbody are switched off, so
        // only limb colliders collide. If the root has no Rigidbody, mainRb is null and the loop
        // disables the colliders that have no attached Rigidbody.
        Collider mainCollider = GetComponent<Collider>();
        if (mainCollider != null)
        {
            mainCollider.enabled = false;
        }

        Rigidbody mainRb = GetComponent<Rigidbody>();
        foreach (Collider col in GetComponentsInChildren<Collider>())
        {
            if (col.attachedRigidbody == mainRb)
            {
                col.enabled = false;
            }
        }

        // Every limb is released, and the one whose centre of mass is nearest the hit point takes
        // the whole impulse at that point; with no limbs listed, no force is applied.
        Rigidbody closestBody = null;
        float closestDist = float.MaxValue;

        foreach (Rigidbody body in _ragdollBodies)
        {
            if (body == mainRb) continue;

            body.isKinematic = false;
            float dist = Vector3.Distance(body.worldCenterOfMass, hitPoint);
            if (dist < closestDist)
            {
                closestDist = dist;
                closestBody = body;
            }
        }

        if (closestBody != null)
        {
            closestBody.AddForceAtPosition(impactForce, hitPoint, ForceMode.Impulse);
        }
    }

    /// <summary>
    /// bulletDirection is impactForce normalized; the wall probe runs from the pivot along it for
    /// _wallCheckDistance and checks _wallLayerMask only.
    /// </summary>
    private void DieSplat(Vector3 hitPoint, Vector3 bulletDirection)
    {
        // Проверяем, попадает ли луч в стену
        if (Physics.Raycast(gameObject.transform.position, bulletDirection, out RaycastHit wallHit, _wallCheckDistance, _wallLayerMask))
        {
            Debug.Log("Попали в стену. Рисуем декаль на стене.");

            // Спавним декаль на стене, поворачивая её в сторону нормали (направление удара)
            GameObject wallDecal = Instantiate(_deathSprite, wallHit.point, Quaternion.identity);
            wallDecal.transform.rotation = Quaternion.LookRotation(wallHit.normal, Vector3.up);
            wallDecal.transform.position += wallHit.normal * 0.01f; // немного отодвигаем декаль, чтобы не было z-fighting
        }
        else
        {
            // Если не попали в стену, то спавним на полу
            Debug.Log("Стена не найдена. Рисуем декаль на полу.");

            // Получаем точку попадания на полу и нормаль
            if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit groundHit, 10f))
            {
                // The downward probe reaches 10 units; if it also misses, no decal is spawned but
                // the enemy is still destroyed. The rotation set last replaces the one given to
                // Instantiate, so the decal's forward axis is the floor normal and its up axis
                // points along the projected shot.
                Vector3 surfaceNormal = groundHit.normal;

                // Вычисляем направление удара на плоскости пола (не на стене!)
                Vector3 projectedDirection = Vector3.ProjectOnPlane(bulletDirection, surfaceNormal).normalized;

                // Теперь точка, куда будем спавнить декаль на полу
                Vector3 spawnPoint = groundHit.point;

                // Получаем текущую ориентацию поверхности пола
                Quaternion surfaceRotation = Quaternion.FromToRotation(Vector3.up, surfaceNormal);

                // Теперь добавим вращение вокруг оси X
                surfaceRotation *= Quaternion.Euler(90f, projectedDirection.y, 0f); // 90 градусов для горизонтальной ориентации на полу

                // Спавним декаль на полу с корректной ориентацией
                GameObject floorDecal = Instantiate(_deathSprite, spawnPoint + surfaceNormal * 0.01f, surfaceRotation);

                // Поворачиваем декаль в направлении удара
                floorDecal.transform.rotation = Quaternion.LookRotation(surfaceNormal, projectedDirection);
            }
        }

        // Splat deaths remove the whole enemy, and the decal is all that is left of it.
        Destroy(gameObject);
    }

   /// <summary>
   /// Walks every descendant depth-first and gives each one the same layer index.
   /// </summary>
   public void SetLayerRecursively(GameObject obj, int newLayer)
    {
        if (obj == null) return;

        obj.layer = newLayer;

        foreach (Transform child in obj.transform)
        {
            if (child == null)
                continue;
            SetLayerRecursively(child.gameObject, newLayer);
        }
    }
}
