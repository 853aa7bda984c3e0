/*
 * Runs one sprite-drawn enemy that moves on a NavMeshAgent, chases the player, swings a timed
 * melee attack, takes damage and knockback, and dies with gibs and particles. Awake resolves or
 * creates the components it needs, and Start finds the player and snaps the agent onto the
 * NavMesh. Each Update faces the visual and, while alive, picks the sprite pose, ticks the
 * Animator and footsteps, then runs the melee state machine. When melee does not own the frame and
 * HasCustomMove is false, it chases instead. Die disables the agent and hit trigger, plays
 * effects, raises OnDeath and schedules the object's destruction after corpseTime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// The agent is required on the same object, yet every agent use below still null-checks and checks
/// enabled, because Die disables the agent.
/// </summary>
[RequireComponent(typeof(NavMeshAgent))]
public class SpriteEnemy : MonoBehaviour, IDamageable, IKnockbackable
{
	[Header("Вид")]
	[SerializeField]
	private SpriteEnemyKind kind;

	[Header("Спрайты")]
	[SerializeField]
	private Transform visual;
	[SerializeField]
	private Sprite moveSprite;
	[SerializeField]
	private Sprite attackSprite;
	[SerializeField]
	private Sprite hurtSprite;
	[SerializeField]
	private Sprite deathSprite;
	[SerializeField]
	private Collider attackTrigger;

	[Header("Здоровье")]
	[SerializeField]
	private float health = 30f;

	[Header("Движение")]
	[SerializeField]
	private float moveSpeed = 2.6f;
	[SerializeField]
	private float acceleration = 10f;
	[SerializeField]
	private float stoppingDistance = 0.85f;
	[Tooltip("Высота над NavMesh. Используется только видом Flyer.")]
	[SerializeField]
	private float flyHeight = 2.8f;
	/// <summary>
	/// Chase sets a new destination at most once per interval; 0.2 allows up to five path requests
	/// per second.
	/// </summary>
	[SerializeField]
	private float retargetInterval = 0.2f;

	[Header("Отбрасывание")]
	[SerializeField]
	private float knockbackForceScale = 1f;
	[SerializeField]
	private float knockbackDuration = 0.18f;

	[Header("Урон игроку")]
	[SerializeField]
	private float attackRange = 1.8f;
	/// <summary>
	/// Distance from the enemy origin to the attack trigger along the swing direction.
	/// </summary>
	[SerializeField]
	private float attackReach = 1.05f;
	/// <summary>
	/// With the defaults a swing lasts 0.2 + 0.16 + 0.24 = 0.6 s; the trigger is live from 0.2 s to
	/// 0.36 s, and hitCooldown then pushes the next swing to at least 1.35 s after this one
	/// started.
	/// </summary>
	[SerializeField]
	private float attackWindup = 0.2f;
	[SerializeField]
	private float attackActive = 0.16f;
	[SerializeField]
	private float attackRecovery = 0.24f;
	[Tooltip("Пауза после удара, прежде чем враг атакует снова.")]
	[SerializeField]
	private float hitCooldown = 0.75f;
	[SerializeField]
	private float attackDamage = 12f;
	/// <summary>
	/// Scales the unit swing direction into the impact vector passed to the player's TakeDamage.
	/// </summary>
	[SerializeField]
	private float attackForce = 4f;
	[Tooltip("Доля скорости после удара. 0.5 — вдвое медленнее.")]
	[SerializeField]
	private float speedMultiplier = 0.7f;
	[SerializeField]
	private float slowDuration = 1.3f;
	/// <summary>
	/// These three values are passed unchanged to PulseRhythm.ReduceRhythm on each landed hit.
	/// </summary>
	[SerializeField]
	private float pulseBpmDrop = 6f;
	[SerializeField]
	private float pulseAmplitudeDrop = 0.04f;
	[SerializeField]
	private float pulseFrequencyDrop = 0.125f;

	[SerializeField]
	private bool faceCamera = true;
	[SerializeField]
	private float hurtFlash = 0.16f;
	/// <summary>
	/// Delay between death and Destroy, floored at 0.05 s; particles get at least 3 s and gibs at
	/// least 2 s even when it is shorter.
	/// </summary>
	[SerializeField]
	private float corpseTime = 2.5f;

	[Tooltip("Если на визуале есть Animator — ходьба крутится только при движении.")]
	[SerializeField]
	private bool animateOnlyWhenMoving = true;

	[Header("Смерть")]
	[SerializeField]
	private GameObject deathParticles;
	[Tooltip("Контейнер кусков вроде enemyDeathSprites / deathSprites.")]
	[SerializeField]
	private Transform deathSpritesRoot;
	/// <summary>
	/// Gib launch speed along the outward direction; deathGibUpForce adds straight up and
	/// deathGibTorque scales a random spin.
	/// </summary>
	[SerializeField]
	private float deathGibForce = 7f;
	[SerializeField]
	private float deathGibUpForce = 4f;
	[SerializeField]
	private float deathGibTorque = 10f;

	[Header("Звук")]
	[SerializeField]
	private AudioSource audioSource;
	[SerializeField]
	private AudioClip[] walkSounds;
	[SerializeField]
	private AudioClip[] deathSounds;
	/// <summary>
	/// The two bounds may be given in either order; ScheduleNextWalkSound sorts them and floors the
	/// lower one at 0.05 s.
	/// </summary>
	[SerializeField]
	private float walkIntervalMin = 0.35f;
	[SerializeField]
	private float walkIntervalMax = 0.7f;
	[SerializeField]
	private float walkSpeedThreshold = 0.15f;

	/// <summary>
	/// Bullets this enemy should pass through; destroyed entries are pruned lazily by IsIgnored.
	/// </summary>
	private readonly List<Bullet> _ignoredBullets = new List<Bullet>();
	private NavMeshAgent _agent;
	private Collider _hitTrigger;
	private SpriteRenderer _renderer;
	private Animator _animator;
	private Transform _player;
	/// <summary>
	/// True while ApplySprite shows a fixed pose with the Animator disabled, so TickAnimator leaves
	/// the Animator alone.
	/// </summary>
	private bool _spriteOverrideActive;

	private float _health;
	/// <summary>
	/// These timestamps are all in Time.time seconds.
	/// </summary>
	private float _nextRetarget;
	private float _nextAttack;
	private float _attackStarted;
	private float _hurtUntil;
	private float _attackPoseUntil;
	private float _removeAt;
	private float _nextWalkSound;
	private bool _dead;
	private bool _attacking;
	/// <summary>
	/// Limits each swing to one hit, because both the sweep and outside callers can reach
	/// DeliverAttack several times during the active window.
	/// </summary>
	private bool _attackLanded;
	/// <summary>
	/// Makes the off-mesh warning log only once per enemy, even though Chase and SetMoveTarget
	/// retry the placement every call.
	/// </summary>
	private bool _warnedOffMesh;
	/// <summary>
	/// A horizontal unit vector chosen per swing; it positions the trigger and directs the hit
	/// force.
	/// </summary>
	private Vector3 _attackDirection = Vector3.forward;
	/// <summary>
	/// Non-null while a knockback is running; Chase checks it before restarting the agent.
	/// </summary>
	private Coroutine _knockbackRoutine;

	/// <summary>
	/// Raised once, from Die, after the kill has been registered.
	/// </summary>
	public event Action OnDeath;

	public SpriteEnemyKind Kind
	{
		get { return kind; }
	}

	public float Health
	{
		get { return _health; }
	}

	public bool IsDead
	{
		get { return _dead; }
	}

	/// <summary>
	/// When true, Update skips Chase so another component can steer through SetMoveTarget and
	/// HoldPosition; melee still runs first.
	/// </summary>
	public bool HasCustomMove
	{
		get;
		set;
	}

	public bool IsAttacking
	{
		get { return _attacking; }
	}

	public float AttackRange
	{
		get { return attackRange; }
	}

	public NavMeshAgent Agent
	{
		get { return _agent; }
	}

	public Transform TargetPlayer
	{
		get { return _player; }
	}

	/// <summary>
	/// Editor-only mirror of the inspector values onto the agent, with floors so typed values
	/// cannot set a zero speed or negative distances; ConfigureAgent applies the raw values at
	/// runtime.
	/// </summary>
	private void OnValidate()
	{
		NavMeshAgent agent = GetComponent<NavMeshAgent>();
		if (agent == null)
		{
			return;
		}

		agent.speed = Mathf.Max(0.1f, moveSpeed);
		agent.acceleration = Mathf.Max(0.1f, acceleration);
		agent.stoppingDistance = Mathf.Max(0f, stoppingDistance);

		if (kind == SpriteEnemyKind.Flyer)
		{
			agent.baseOffset = Mathf.Max(0f, flyHeight);
		}
	}

	/// <summary>
	/// Makes sure a root trigger collider exists for bullets to hit; the default capsule is 2.2
	/// high and centered at 1.1, so its bottom sits at the object's origin.
	/// </summary>
	private void Reset()
	{
		Collider c = GetComponent<Collider>();
		if (c == null)
		{
			CapsuleCollider capsule = gameObject.AddComponent<CapsuleCollider>();
			capsule.height = 2.2f;
			capsule.radius = 0.7f;
			capsule.center = new Vector3(0f, 1.1f, 0f);
			c = capsule;
		}

		c.isTrigger = true;
	}

	/// <summary>
	/// Order matters here: visual and _renderer must be set before ResolveAnimator, which fills in
	/// whichever is still missing. The kinematic, gravity-free Rigidbody lets the trigger receive
	/// contact callbacks while the agent moves the object.
	/// </summary>
	private void Awake()
	{
		_health = health;
		_agent = GetComponent<NavMeshAgent>();

		_hitTrigger = GetComponent<Collider>();
		if (_hitTrigger != null)
		{
			_hitTrigger.isTrigger = true;
		}

		Rigidbody body = GetComponent<Rigidbody>();
		if (body == null)
		{
			body = gameObject.AddComponent<Rigidbody>();
		}

		body.isKinematic = true;
		body.useGravity = false;

		if (visual == null)
		{
			SpriteRenderer fallbackRenderer = GetComponentInChildren<SpriteRenderer>();
			if (fallbackRenderer != null)
			{
				visual = fallbackRenderer.transform;
			}
		}

		if (visual != null)
		{
			_renderer = visual.GetComponent<SpriteRenderer>();
		}

		ResolveAnimator();

		if (audioSource == null)
		{
			audioSource = GetComponent<AudioSource>();
		}

		if (audioSource != null)
		{
			audioSource.playOnAwake = false;
		}

		ResolveDeathFx();
		EnsureAttackTrigger();
		ConfigureAgent();
		ScheduleNextWalkSound();

		if (kind == SpriteEnemyKind.Runner && GetComponent<SpriteSniper>() == null)
		{
			gameObject.AddComponent<SpriteSniper>();
		}

		if (kind == SpriteEnemyKind.Flyer && GetComponent<SpriteFlyer>() == null)
		{
			gameObject.AddComponent<SpriteFlyer>();
		}
	}

	/// <summary>
	/// The tag lookup runs only if SetPlayer was not already called; then the agent is warped onto
	/// the nearest NavMesh.
	/// </summary>
	private void Start()
	{
		if (_player == null)
		{
			GameObject target = GameObject.FindGameObjectWithTag("Player");
			if (target != null)
			{
				_player = target.transform;
			}
		}

		PlaceOnNavMesh();
	}

	public void SetPlayer(Transform player)
	{
		_player = player;
	}

	/// <summary>
	/// FacePlayer runs even for a corpse so it keeps facing the camera; once dead, Update only
	/// waits for _removeAt. Melee returns early so the enemy never chases in the same frame it
	/// holds for a swing.
	/// </summary>
	private void Update()
	{
		FacePlayer();

		if (_dead)
		{
			if (Time.time >= _removeAt)
			{
				Destroy(gameObject);
			}

			return;
		}

		ApplySprite();
		TickAnimator();
		TickWalkSound();

		if (TickMelee())
		{
			return;
		}

		if (!HasCustomMove)
		{
			Chase();
		}
	}

	/// <summary>
	/// For example, with attackRange 1.8 the squared limit is 3.24, so a target point 1.5 ahead and
	/// 1 above gives 2.25 + 1 = 3.25 and is just out of range.
	/// </summary>
	public bool IsPlayerInAttackRange()
	{
		if (_player == null)
		{
			return false;
		}

		return (_player.position + Vector3.up * 0.85f - transform.position).sqrMagnitude <= attackRange * attackRange;
	}

	/// <summary>
	/// Only extends the pose end time and never shortens it; durations under 0.05 s are raised to
	/// 0.05 s.
	/// </summary>
	public void PlayAttackSprite(float duration)
	{
		if (_dead)
		{
			return;
		}

		_attackPoseUntil = Mathf.Max(_attackPoseUntil, Time.time + Mathf.Max(0.05f, duration));
		ApplySprite();
	}

	/// <summary>
	/// Entries are not deduplicated; IsIgnored stops at the first match, so repeats are harmless.
	/// </summary>
	public void IgnoreBullet(Bullet bullet)
	{
		if (bullet != null)
		{
			_ignoredBullets.Add(bullet);
		}
	}

	/// <summary>
	/// The target is snapped to the NavMesh within 3 units; if the agent is off the mesh it is
	/// re-placed and this call sets no destination. The 0.16 limit is 0.4 units squared.
	/// </summary>
	public void SetMoveTarget(Vector3 worldPoint)
	{
		if (_dead || _agent == null || !_agent.enabled)
		{
			return;
		}

		if (!_agent.isOnNavMesh)
		{
			PlaceOnNavMesh();
			return;
		}

		NavMeshHit hit;
		if (NavMesh.SamplePosition(worldPoint, out hit, 3f, _agent.areaMask))
		{
			worldPoint = hit.position;
		}

		_agent.isStopped = false;
		// Пересчитываем путь только когда точка заметно сдвинулась — иначе NavMesh «дёргает» каждый кадр.
		if (_agent.hasPath && (_agent.destination - worldPoint).sqrMagnitude < 0.16f)
		{
			return;
		}

		_agent.SetDestination(worldPoint);
	}

	/// <summary>
	/// Does nothing while the agent crosses an off-mesh link; ResetPath is only called when the
	/// agent is on the NavMesh.
	/// </summary>
	public void HoldPosition()
	{
		if (_agent == null || !_agent.enabled || _agent.isOnOffMeshLink)
		{
			return;
		}

		_agent.isStopped = true;
		if (_agent.isOnNavMesh)
		{
			_agent.ResetPath();
		}
	}

	/// <summary>
	/// Slows the player's inputs and lowers the shared PulseRhythm, creating it through
	/// EnsureExists when no instance exists yet.
	/// </summary>
	public void ApplyDebuff(FPSInputs inputs)
	{
		if (inputs == null || _dead)
		{
			return;
		}

		inputs.ApplyEnemySlow(speedMultiplier, slowDuration);
		PulseRhythm rhythm = PulseRhythm.Instance != null ? PulseRhythm.Instance : PulseRhythm.EnsureExists();
		if (rhythm != null)
		{
			rhythm.ReduceRhythm(pulseBpmDrop, pulseAmplitudeDrop, pulseFrequencyDrop);
		}
	}

	/// <summary>
	/// Health may go below zero. The hurt pose and knockback start even on the killing blow; Die
	/// then sets _dead, which ends the knockback loop on its next pass. For example, 12 damage on
	/// 30 health leaves 18, and the third hit leaves -6 and kills.
	/// </summary>
	public void TakeDamage(float damage, Vector3 impactForce, Vector3 hitPoint, DamageType typeOfDamage)
	{
		if (_dead)
		{
			return;
		}

		Debug.Log("Taken " + damage);

		_health -= damage;
		_hurtUntil = Time.time + hurtFlash;
		ApplySprite();
		ApplyKnockback(impactForce, knockbackDuration);

		if (_health > 0f)
		{
			return;
		}

		Die();
	}

	/// <summary>
	/// Only the horizontal part is used, and forces under 0.1 in magnitude are dropped. For
	/// example, (40, 10, 30) at scale 1 becomes (40, 0, 30), magnitude 50, capped to (28, 0, 21). A
	/// new knockback replaces the running one.
	/// </summary>
	public void ApplyKnockback(Vector3 force, float duration = 1.5f)
	{
		if (_dead)
		{
			return;
		}

		Vector3 horizontal = force;
		horizontal.y = 0f;
		if (horizontal.sqrMagnitude < 0.01f)
		{
			return;
		}

		horizontal *= Mathf.Max(0f, knockbackForceScale);
		if (horizontal.magnitude > 35f)
		{
			horizontal = horizontal.normalized * 35f;
		}

		if (_knockbackRoutine != null)
		{
			StopCoroutine(_knockbackRoutine);
		}

		_knockbackRoutine = StartCoroutine(KnockbackRoutine(horizontal, duration > 0f ? duration : knockbackDuration));
	}

	/// <summary>
	/// The speed falls linearly from velocity to zero, so the distance covered is about half of
	/// speed times duration; 10 units/s over 0.18 s moves roughly 0.9 units. Agent.Move keeps the
	/// enemy on the mesh; otherwise the transform moves directly.
	/// </summary>
	private IEnumerator KnockbackRoutine(Vector3 velocity, float duration)
	{
		duration = Mathf.Max(0.05f, duration);
		float elapsed = 0f;
		bool stoppedAgent = false;

		if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
		{
			_agent.isStopped = true;
			stoppedAgent = true;
		}

		while (elapsed < duration && !_dead)
		{
			float t = elapsed / duration;
			Vector3 step = Vector3.Lerp(velocity, Vector3.zero, t) * Time.deltaTime;

			if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
			{
				_agent.Move(step);
			}
			else
			{
				transform.position += step;
			}

			elapsed += Time.deltaTime;
			yield return null;
		}

		// The agent is left stopped if a swing began during the knockback, because melee keeps it
		// held until the swing ends.
		if (stoppedAgent && _agent != null && _agent.enabled && !_dead && !_attacking)
		{
			_agent.isStopped = false;
		}

		_knockbackRoutine = null;
	}

	/// <summary>
	/// Only bullets are handled on contact; melee damage to the player goes through the attack
	/// trigger instead.
	/// </summary>
	private void OnTriggerEnter(Collider other)
	{
		if (_dead)
		{
			return;
		}

		TryHitByBullet(other);
	}

	/// <summary>
	/// updateRotation is off, so the agent never turns the root; only the visual is rotated, by
	/// FacePlayer.
	/// </summary>
	private void ConfigureAgent()
	{
		if (_agent == null)
		{
			return;
		}

		_agent.updateRotation = false;
		_agent.speed = moveSpeed;
		_agent.acceleration = acceleration;
		_agent.stoppingDistance = stoppingDistance;
		_agent.autoBraking = true;

		_agent.autoTraverseOffMeshLink = kind != SpriteEnemyKind.Runner;

		if (kind == SpriteEnemyKind.Flyer)
		{
			_agent.baseOffset = flyHeight;
		}
	}

	/// <summary>
	/// Searches within 6 units first, then within 20, and warps to the first hit found.
	/// </summary>
	private void PlaceOnNavMesh()
	{
		if (_agent == null)
		{
			return;
		}

		Vector3 origin = transform.position;
		NavMeshHit hit;

		if (NavMesh.SamplePosition(origin, out hit, 6f, NavMesh.AllAreas) ||
			NavMesh.SamplePosition(origin, out hit, 20f, NavMesh.AllAreas))
		{
			_agent.Warp(hit.position);
			return;
		}

		if (_warnedOffMesh)
		{
			return;
		}

		_warnedOffMesh = true;
		Debug.LogWarning(name + " не нашёл NavMesh рядом со спавном.", this);
	}

	/// <summary>
	/// Throttled by retargetInterval; the player's position is snapped to the NavMesh within 4
	/// units before it is used.
	/// </summary>
	private void Chase()
	{
		if (_player == null || _agent == null || !_agent.enabled)
		{
			return;
		}

		if (!_agent.isOnNavMesh)
		{
			PlaceOnNavMesh();
			return;
		}

		if (Time.time < _nextRetarget)
		{
			return;
		}

		_nextRetarget = Time.time + retargetInterval;

		Vector3 destination = _player.position;
		NavMeshHit hit;
		if (NavMesh.SamplePosition(destination, out hit, 4f, _agent.areaMask))
		{
			destination = hit.position;
		}

		// HoldPosition stopped the agent for the swing; the chase moves it again, unless a
		// knockback holds it, which restarts the agent itself.
		if (_knockbackRoutine == null)
		{
			_agent.isStopped = false;
		}
		_agent.SetDestination(destination);
	}

	/// <summary>
	/// Aims the visual's forward axis from the viewer toward the visual, flattened to yaw only.
	/// With no camera or player the fallback target lies straight ahead, giving a backward-facing
	/// rotation; a viewer directly above or below makes the direction near zero, and the rotation
	/// is left unchanged.
	/// </summary>
	private void FacePlayer()
	{
		if (visual == null)
		{
			return;
		}

		Vector3 lookAt = visual.position + Vector3.forward;
		if (faceCamera && Camera.main != null)
		{
			lookAt = Camera.main.transform.position;
		}
		else if (_player != null)
		{
			lookAt = _player.position;
		}

		Vector3 direction = visual.position - lookAt;
		direction.y = 0f;

		if (direction.sqrMagnitude < 0.0001f)
		{
			return;
		}

		visual.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
	}

	/// <summary>
	/// Returns true whenever the collider belongs to a bullet, even an ignored one. Ignored or
	/// friendly bullets have their collision with the hit trigger switched off, so they pass
	/// through from then on.
	/// </summary>
	private bool TryHitByBullet(Collider other)
	{
		Bullet bullet = other.GetComponent<Bullet>();
		if (bullet == null)
		{
			bullet = other.GetComponentInParent<Bullet>();
		}

		if (bullet == null)
		{
			return false;
		}

		if (IsIgnored(bullet) || bullet.IsFriendlyTo(this))
		{
			Collider bulletCollider = other.GetComponent<Collider>();
			if (bulletCollider == null)
			{
				bulletCollider = other.GetComponentInParent<Collider>();
			}

			if (bulletCollider != null && _hitTrigger != null)
			{
				Physics.IgnoreCollision(bulletCollider, _hitTrigger, true);
			}

			return true;
		}

		Vector3 hitPoint = other.ClosestPoint(transform.position);
		bullet.TryHitDamageable(this, hitPoint, null);
		return true;
	}

	/// <summary>
	/// Counts only during a swing and at most once per swing; the struck collider must have
	/// PlayerHandleHealth on itself or a parent, and the slow is looked up the same way.
	/// </summary>
	public void DeliverAttack(Collider other)
	{
		if (!_attacking || _attackLanded || other == null || _dead)
		{
			return;
		}

		PlayerHandleHealth playerHealth = other.GetComponentInParent<PlayerHandleHealth>();
		if (playerHealth == null)
		{
			return;
		}

		_attackLanded = true;
		Vector3 hitPoint = other.ClosestPoint(transform.position);
		playerHealth.TakeDamage(attackDamage, _attackDirection * attackForce, hitPoint, DamageType.Ragdoll);
		ApplyDebuff(other.GetComponentInParent<FPSInputs>());
	}

	/// <summary>
	/// Returns true when melee owns the frame. Mid-swing it holds position and opens the trigger
	/// only inside the active window. Outside a swing it holds whenever the player is in range and
	/// starts a swing once _nextAttack has passed.
	/// </summary>
	private bool TickMelee()
	{
		if (_player == null)
		{
			return false;
		}

		if (_attacking)
		{
			HoldPosition();

			float elapsed = Time.time - _attackStarted;
			float activeStart = attackWindup;
			float activeEnd = attackWindup + attackActive;
			bool inActiveWindow = elapsed >= activeStart && elapsed < activeEnd;
			SetAttackTrigger(inActiveWindow);

			if (elapsed >= activeEnd + attackRecovery)
			{
				// The cooldown is measured from the end of recovery, not from the start of the
				// swing.
				_attacking = false;
				SetAttackTrigger(false);
				_nextAttack = Time.time + hitCooldown;
			}

			return true;
		}

		if (!IsPlayerInAttackRange())
		{
			return false;
		}

		HoldPosition();

		if (Time.time >= _nextAttack)
		{
			BeginAttack();
		}

		return true;
	}

	/// <summary>
	/// The trigger is placed and then explicitly closed, so the change to open in the active window
	/// runs SweepAttack against the fresh position.
	/// </summary>
	private void BeginAttack()
	{
		_attacking = true;
		_attackLanded = false;
		_attackStarted = Time.time;
		_attackPoseUntil = Time.time + attackWindup + attackActive + attackRecovery;
		ChooseAttackDirection();
		PlaceAttackTrigger();
		SetAttackTrigger(false);
		ApplySprite();
	}

	/// <summary>
	/// The swing direction points at the player with a random yaw of up to 32 degrees either way;
	/// with the player straight overhead it falls back to world forward.
	/// </summary>
	private void ChooseAttackDirection()
	{
		Vector3 toPlayer = _player.position + Vector3.up * 0.85f - transform.position;
		Vector3 planar = Vector3.ProjectOnPlane(toPlayer, Vector3.up);
		if (planar.sqrMagnitude < 0.0001f)
		{
			planar = Vector3.forward;
		}

		float yaw = UnityEngine.Random.Range(-32f, 32f);
		planar = Quaternion.AngleAxis(yaw, Vector3.up) * planar.normalized;
		_attackDirection = planar;
	}

	/// <summary>
	/// The trigger's height follows the player's relative height: a target point 2.85 above gives
	/// 2.85 × 0.45 = 1.28, clamped to 0.45, while anything below is limited to 0.6 down.
	/// </summary>
	private void PlaceAttackTrigger()
	{
		if (attackTrigger == null)
		{
			return;
		}

		float verticalAim = Mathf.Clamp((_player.position + Vector3.up * 0.85f - transform.position).y * 0.45f, -0.6f, 0.45f);
		attackTrigger.transform.localPosition = _attackDirection * attackReach + Vector3.up * verticalAim;
		attackTrigger.transform.rotation = Quaternion.LookRotation(_attackDirection, Vector3.up);
	}

	/// <summary>
	/// Acts only on an actual change, so SweepAttack runs once per opening rather than every frame
	/// of the active window.
	/// </summary>
	private void SetAttackTrigger(bool enabled)
	{
		if (attackTrigger == null || attackTrigger.enabled == enabled)
		{
			return;
		}

		attackTrigger.enabled = enabled;
		if (enabled)
		{
			SweepAttack();
		}
	}

	/// <summary>
	/// A BoxCollider is tested as its exact rotated box; any other collider falls back to its
	/// world-aligned bounds. The absolute values keep the extents valid under negative scale.
	/// </summary>
	private void SweepAttack()
	{
		if (attackTrigger == null)
		{
			return;
		}

		Vector3 center = attackTrigger.bounds.center;
		Vector3 halfExtents = attackTrigger.bounds.extents;
		Quaternion orientation = attackTrigger.transform.rotation;

		BoxCollider box = attackTrigger as BoxCollider;
		if (box != null)
		{
			center = box.transform.TransformPoint(box.center);
			Vector3 scaledSize = Vector3.Scale(box.size, box.transform.lossyScale);
			halfExtents = new Vector3(Mathf.Abs(scaledSize.x), Mathf.Abs(scaledSize.y), Mathf.Abs(scaledSize.z)) * 0.5f;
			orientation = box.transform.rotation;
		}

		Collider[] hits = Physics.OverlapBox(center, halfExtents, orientation, Physics.AllLayers, QueryTriggerInteraction.Collide);
		for (int i = 0; i < hits.Length; i++)
		{
			DeliverAttack(hits[i]);
		}
	}

	/// <summary>
	/// The default trigger is a 1.1 × 1.25 × 0.7 box on a new child; either way, the
	/// SpriteEnemyAttack on it is bound to this enemy.
	/// </summary>
	private void EnsureAttackTrigger()
	{
		if (attackTrigger == null)
		{
			GameObject child = new GameObject("AttackTrigger");
			child.transform.SetParent(transform, false);

			BoxCollider box = child.AddComponent<BoxCollider>();
			box.isTrigger = true;
			box.size = new Vector3(1.1f, 1.25f, 0.7f);

			attackTrigger = box;
		}

		attackTrigger.isTrigger = true;
		attackTrigger.enabled = false;

		SpriteEnemyAttack bridge = attackTrigger.GetComponent<SpriteEnemyAttack>();
		if (bridge == null)
		{
			bridge = attackTrigger.gameObject.AddComponent<SpriteEnemyAttack>();
		}

		bridge.Bind(this);
	}

	/// <summary>
	/// Prefers an Animator on the visual, then any child Animator, and lets the Animator's
	/// transform supply the visual and renderer when those are still missing.
	/// </summary>
	private void ResolveAnimator()
	{
		if (visual != null)
		{
			_animator = visual.GetComponent<Animator>();
		}

		if (_animator == null)
		{
			_animator = GetComponentInChildren<Animator>();
		}

		if (_animator != null && visual == null)
		{
			visual = _animator.transform;
		}

		if (_renderer == null && visual != null)
		{
			_renderer = visual.GetComponent<SpriteRenderer>();
		}
	}

	/// <summary>
	/// Pose priority is dead, then hurt, then attack, then walk. A death sprite is skipped when the
	/// Animator has a death state to play. A fixed pose disables the Animator so it cannot
	/// overwrite the sprite.
	/// </summary>
	private void ApplySprite()
	{
		Sprite pose = null;

		if (_dead)
		{
			if (deathSprite != null && !HasDeathAnimation())
			{
				pose = deathSprite;
			}
		}
		else if (Time.time < _hurtUntil && hurtSprite != null)
		{
			pose = hurtSprite;
		}
		else if (_attacking || Time.time < _attackPoseUntil)
		{
			if (attackSprite != null)
			{
				pose = attackSprite;
			}
		}

		if (pose != null)
		{
			SetAnimatorOverride(true);
			if (_renderer != null)
			{
				_renderer.sprite = pose;
			}

			return;
		}

		SetAnimatorOverride(false);

		// Animator сам подставит кадр ходьбы, когда есть контроллер с компонентом SpriteRenderer.
		if (_animator == null && moveSprite != null && _renderer != null)
		{
			_renderer.sprite = moveSprite;
		}
	}

	/// <summary>
	/// With animateOnlyWhenMoving, speed 0 freezes the walk cycle whenever IsWalkingForSound
	/// reports no movement.
	/// </summary>
	private void TickAnimator()
	{
		if (_animator == null || _spriteOverrideActive || _dead)
		{
			return;
		}

		if (!animateOnlyWhenMoving)
		{
			if (_animator.speed != 1f)
			{
				_animator.speed = 1f;
			}

			return;
		}

		float wantedSpeed = IsWalkingForSound() ? 1f : 0f;
		if (!Mathf.Approximately(_animator.speed, wantedSpeed))
		{
			_animator.speed = wantedSpeed;
		}
	}

	/// <summary>
	/// When re-enabling, the speed is set at once so the walk cycle does not run for a frame while
	/// the enemy stands still.
	/// </summary>
	private void SetAnimatorOverride(bool overrideActive)
	{
		_spriteOverrideActive = overrideActive;
		if (_animator == null)
		{
			return;
		}

		if (overrideActive)
		{
			if (_animator.enabled)
			{
				_animator.enabled = false;
			}

			return;
		}

		if (!_dead && !_animator.enabled)
		{
			_animator.enabled = true;
			_animator.speed = animateOnlyWhenMoving && !IsWalkingForSound() ? 0f : 1f;
		}
	}

	/// <summary>
	/// Checked in this order on layer 0; the first state the controller contains is the one played.
	/// </summary>
	private static readonly int[] DeathStateHashes =
	{
		Animator.StringToHash("EnemyRunnerDeath"),
		Animator.StringToHash("EnemyBruteDeath"),
		Animator.StringToHash("EnemySniperDeath"),
		Animator.StringToHash("enemyFlyDeath"),
		Animator.StringToHash("Death")
	};

	private bool HasDeathAnimation()
	{
		if (_animator == null)
		{
			return false;
		}

		for (int i = 0; i < DeathStateHashes.Length; i++)
		{
			if (_animator.HasState(0, DeathStateHashes[i]))
			{
				return true;
			}
		}

		return false;
	}

	private void PlayDeathAnimation()
	{
		if (_animator == null)
		{
			return;
		}

		for (int i = 0; i < DeathStateHashes.Length; i++)
		{
			int stateHash = DeathStateHashes[i];
			if (_animator.HasState(0, stateHash))
			{
				_animator.enabled = true;
				_animator.speed = 1f;
				_animator.Play(stateHash, 0, 0f);
				return;
			}
		}
	}

	/// <summary>
	/// Iterates backwards so RemoveAt on destroyed entries does not skip the next element.
	/// </summary>
	private bool IsIgnored(Bullet bullet)
	{
		for (int i = _ignoredBullets.Count - 1; i >= 0; i--)
		{
			if (_ignoredBullets[i] == null)
			{
				_ignoredBullets.RemoveAt(i);
				continue;
			}

			if (_ignoredBullets[i] == bullet)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The agent and hit trigger are disabled first so no further movement or bullet contact
	/// occurs; the death animation is started before ApplySprite so HasDeathAnimation can keep the
	/// static death sprite off.
	/// </summary>
	private void Die()
	{
		if (_dead)
		{
			return;
		}

		_dead = true;
		_attacking = false;
		_health = 0f;

		SetAttackTrigger(false);

		if (_agent != null)
		{
			_agent.enabled = false;
		}

		if (_hitTrigger != null)
		{
			_hitTrigger.enabled = false;
		}

		PlayDeathAnimation();
		ApplySprite();
		PlayDeathSound();
		PlayDeathFx();
		LevelManager.RegisterEnemyKill();

		if (OnDeath != null)
		{
			OnDeath();
		}

		_removeAt = Time.time + Mathf.Max(0.05f, corpseTime);
	}

	/// <summary>
	/// Footsteps play only while moving, at random intervals set by ScheduleNextWalkSound.
	/// </summary>
	private void TickWalkSound()
	{
		if (!IsWalkingForSound())
		{
			return;
		}

		if (Time.time < _nextWalkSound)
		{
			return;
		}

		PlayRandomSound(walkSounds);
		ScheduleNextWalkSound();
	}

	/// <summary>
	/// Shared by footsteps and the Animator. Crossing an off-mesh link counts as walking; otherwise
	/// speed must reach the threshold (0.15 gives 0.0225 squared) or a computed path must still
	/// extend past the stopping distance by more than 0.05.
	/// </summary>
	private bool IsWalkingForSound()
	{
		if (_attacking || _agent == null || !_agent.enabled)
		{
			return false;
		}

		if (_agent.isOnOffMeshLink)
		{
			return true;
		}

		if (!_agent.isOnNavMesh || _agent.isStopped)
		{
			return false;
		}

		float sqrThreshold = walkSpeedThreshold * walkSpeedThreshold;
		if (_agent.velocity.sqrMagnitude >= sqrThreshold)
		{
			return true;
		}

		return _agent.hasPath
			   && !_agent.pathPending
			   && _agent.remainingDistance > _agent.stoppingDistance + 0.05f;
	}

	/// <summary>
	/// For example, min 0.7 and max 0.35 are swapped into a 0.35 to 0.7 s range, and a min of 0.01
	/// is raised to 0.05.
	/// </summary>
	private void ScheduleNextWalkSound()
	{
		float minInterval = Mathf.Max(0.05f, Mathf.Min(walkIntervalMin, walkIntervalMax));
		float maxInterval = Mathf.Max(minInterval, Mathf.Max(walkIntervalMin, walkIntervalMax));
		_nextWalkSound = Time.time + UnityEngine.Random.Range(minInterval, maxInterval);
	}

	private void PlayDeathSound()
	{
		PlayRandomSound(deathSounds);
	}

	/// <summary>
	/// Picks one clip uniformly; a null entry in the array means that pick plays nothing.
	/// </summary>
	private void PlayRandomSound(AudioClip[] clips)
	{
		if (audioSource == null || clips == null || clips.Length == 0)
		{
			return;
		}

		AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
		if (clip == null)
		{
			return;
		}

		audioSource.PlayOneShot(clip);
	}

	/// <summary>
	/// Falls back to children named for the effects when the fields are empty, and hides both until
	/// death.
	/// </summary>
	private void ResolveDeathFx()
	{
		if (deathParticles == null)
		{
			Transform particleChild = FindChildNamed(transform, "DeathParticles");
			if (particleChild == null)
			{
				particleChild = FindChildNamed(transform, "DeathParticle");
			}

			if (particleChild != null)
			{
				deathParticles = particleChild.gameObject;
			}
		}

		if (deathSpritesRoot == null)
		{
			Transform spritesRoot = FindChildNamed(transform, "enemyDeathSprites");
			if (spritesRoot == null)
			{
				spritesRoot = FindChildNamed(transform, "deathSprites");
			}

			deathSpritesRoot = spritesRoot;
		}

		if (deathParticles != null)
		{
			deathParticles.SetActive(false);
		}

		if (deathSpritesRoot != null)
		{
			deathSpritesRoot.gameObject.SetActive(false);
		}
	}

	private void PlayDeathFx()
	{
		PlayDeathParticles();
		ScatterDeathSprites();
	}

	/// <summary>
	/// Detached from the enemy so the effect outlives the corpse; the field is cleared so the same
	/// object cannot be played or destroyed twice.
	/// </summary>
	private void PlayDeathParticles()
	{
		if (deathParticles == null)
		{
			return;
		}

		deathParticles.SetActive(true);
		deathParticles.transform.SetParent(null, true);

		ParticleSystem[] systems = deathParticles.GetComponentsInChildren<ParticleSystem>(true);
		for (int i = 0; i < systems.Length; i++)
		{
			if (systems[i] == null)
			{
				continue;
			}

			systems[i].Clear(true);
			systems[i].Play(true);
		}

		Destroy(deathParticles, Mathf.Max(corpseTime, 3f));
		deathParticles = null;
	}

	/// <summary>
	/// The children are copied into an array first because detaching them changes childCount. Each
	/// gib's direction is tilted upward: an offset of (0.5, -0.2, 0) becomes (0.5, 0.55, 0),
	/// normalized to about (0.67, 0.74, 0), giving a velocity of about (4.7, 9.2, 0) with the
	/// defaults.
	/// </summary>
	private void ScatterDeathSprites()
	{
		if (deathSpritesRoot == null)
		{
			return;
		}

		deathSpritesRoot.gameObject.SetActive(true);

		if (_renderer != null)
		{
			_renderer.enabled = false;
		}

		Transform[] children = new Transform[deathSpritesRoot.childCount];
		for (int i = 0; i < children.Length; i++)
		{
			children[i] = deathSpritesRoot.GetChild(i);
		}

		Vector3 center = deathSpritesRoot.position;
		deathSpritesRoot.SetParent(null, true);

		for (int i = 0; i < children.Length; i++)
		{
			Transform gib = children[i];
			if (gib == null)
			{
				continue;
			}

			gib.SetParent(null, true);
			gib.gameObject.SetActive(true);

			Rigidbody body = gib.GetComponent<Rigidbody>();
			if (body == null)
			{
				body = gib.gameObject.AddComponent<Rigidbody>();
			}

			body.isKinematic = false;
			body.useGravity = true;
			body.detectCollisions = true;
			body.interpolation = RigidbodyInterpolation.Interpolate;
			body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

			Vector3 fromCenter = gib.position - center;
			if (fromCenter.sqrMagnitude < 0.01f)
			{
				fromCenter = UnityEngine.Random.onUnitSphere;
			}

			fromCenter.y = Mathf.Abs(fromCenter.y) + 0.35f;
			fromCenter.Normalize();

			body.velocity = fromCenter * deathGibForce + Vector3.up * deathGibUpForce;
			body.angularVelocity = UnityEngine.Random.insideUnitSphere * deathGibTorque;

			Destroy(gib.gameObject, Mathf.Max(corpseTime, 2f));
		}

		// Only the emptied container is destroyed almost at once; each gib has its own timer.
		Destroy(deathSpritesRoot.gameObject, 0.05f);
		deathSpritesRoot = null;
	}

	/// <summary>
	/// Direct children are checked before any deeper level, so a shallow match wins over a nested
	/// one with the same name.
	/// </summary>
	private static Transform FindChildNamed(Transform root, string childName)
	{
		if (root == null)
		{
			return null;
		}

		for (int i = 0; i < root.childCount; i++)
		{
			Transform child = root.GetChild(i);
			if (child.name == childName)
			{
				return child;
			}
		}

		for (int i = 0; i < root.childCount; i++)
		{
			Transform nested = FindChildNamed(root.GetChild(i), childName);
			if (nested != null)
			{
				return nested;
			}
		}

		return null;
	}
}
