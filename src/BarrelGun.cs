/*
 * Turns cockroaches from PlayerInventory into ammo for a charged shot, and also handles a zoom
 * scope. The ammo count is re-read from the inventory, and inventory change events keep it
 * current. Pressing fire starts a charge, which locks the barrel segment count. Releasing fire
 * hands the press to the base weapon, and PerformShootLogic launches the bullet that waits in the
 * barrel. That bullet is a prefab instance parented to spawnPoint with its physics turned off.
 * Each frame, Update keeps it present only while the gun is idle, has a roach and its fire-rate
 * pause is over. On launch it is detached and given a Rigidbody, and its force is scaled by the
 * locked segment count.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections;
using TMPro;

/// BarrelGun превращает таракана в патрон рельсотрона и управляет зарядом.
public class BarrelGun : BaseWeapon
{
    /// <summary>
    /// Raised with true when the component is enabled and with false when it is disabled.
    /// </summary>
    public static event Action<bool> RifleGunIsActive;

    [Header("Projectile Settings")]
    [SerializeField] private GameObject bulletPrefab;
    [SerializeField] private float bulletForce = 20f;
    [SerializeField] private Transform spawnPoint;

    [SerializeField] private Volume scopeVolume;
    [Header("Scope Settings")]
    [SerializeField] private float scopedFOV = 17f;
    [SerializeField] private float zoomSpeed = 0.2f;
    /// <summary>
    /// Length of the ray, and so of the barrel, when nothing on _enemyLayerMask is hit.
    /// </summary>
    [SerializeField] private float maxBarrelDistance = 400f;

    [Header("Настройки рельсотрона")]
    [SerializeField] private WeaponRifleExtend _rifleExtender;
    [SerializeField] private LayerMask _enemyLayerMask;
    [SerializeField] private float _damagePerSegment = 0.25f;
    [SerializeField] private float _forcePerSegment = 0.25f;
    [Header("Зарядка")]
    [SerializeField] private GameObject _roachBase;

    [SerializeField] private ParticleSystem _chargeParticles;

    public bool onScope = false;
    /// <summary>
    /// Kept as the unscoped FOV when no main camera exists in Awake.
    /// </summary>
    private float _defaultFOV = 60f;
    private Camera _fpsCamera;
    private Coroutine _scopeCoroutine;
    private bool _charging;
    private PlayerInventory _boundInventory;
    /// <summary>
    /// Segment count captured in BeginCharge; PerformShootLogic scales damage and force by it.
    /// </summary>
    private int _lockedSegmentCount;
    /// <summary>
    /// Bullet waiting in the barrel with its physics off; this field owns it until it is launched
    /// or destroyed.
    /// </summary>
    private GameObject _chamberedBullet;
    /// <summary>
    /// Prefab local scale, restored on launch in place of the scale that was adjusted for the
    /// parent.
    /// </summary>
    private Vector3 _chamberedLocalScale;

    // Патроны не восстанавливаются сами: это тараканы из инвентаря.
    protected override bool RegeneratesAmmo => false;

    protected override void Awake()
    {
        base.Awake();

        _fpsCamera = Camera.main;
        if (_fpsCamera != null) _defaultFOV = _fpsCamera.fieldOfView;
        if (_roachBase != null) _roachBase.SetActive(false);
        if (_chargeParticles == null) _chargeParticles = GetComponentInChildren<ParticleSystem>(true);
        // Particles start hidden; SetChargeParticles(false) also deactivates their object.
        SetChargeParticles(false);
        // Subscribes only if an inventory instance already exists; Update subscribes again
        // whenever PlayerInventory.Instance changes.
        SubscribeInventory();
        RefreshCounter();
    }

    private void OnEnable()
    {
        SubscribeInventory();
        RefreshCounter();
        RifleGunIsActive?.Invoke(true);
    }

    public override void ToggleVisuals(bool state)
    {
        if (state) RefreshCounter();
        base.ToggleVisuals(state);
    }

    // Перезарядка не нужна: счётчик просто берётся из инвентаря.
    public override bool NeedsReload => false;
    public override void Reload() => RefreshCounter();

    public override void TryShoot()
    {
        // While a charge runs, repeated presses do nothing; the shot comes from Update when the
        // button is released.
        if (_charging) return;
        // TryShoot вызывается каждый кадр удержанием, поэтому сначала
        // проверяем паузу после предыдущего выстрела.
        if (lastShotTime > 0f && Time.time < lastShotTime + fireRate) return;
        if (IsPlayerBusy()) return;

        // Обязательная страховка: обновление через OnItemListChanged могло
        // не успеть к той же нажатой кнопке.
        RefreshCounter();
        // Заряжание не начинается, если в инвентаре уже нет тараканов.
        if (currentAmmo <= 0)
        {
            // With no roaches the press still goes to the base weapon, and the counter is then
            // re-read from the inventory.
            base.TryShoot();
            RefreshCounter();
            return;
        }
        BeginCharge();
    }

    protected override void PerformShootLogic()
    {
        if (spawnPoint == null || bulletPrefab == null) return;

        // Длина промежуточных сегментов фиксируется в момент начала удержания.
        // Последний сегмент при этом растёт в реальном времени.
        float chargeDamageMultiplier = 1f + _lockedSegmentCount * _damagePerSegment;
        // The multiplier is 1 plus the locked count times the per-segment value: four segments at
        // 0.25 give 1 + 4 * 0.25 = 2 for both damage and force.
        float chargeForceMultiplier = 1f + _lockedSegmentCount * _forcePerSegment;
        // If the barrel was emptied, a bullet is created here so the shot can still fire.
        if (_chamberedBullet == null) CreateChamberedBullet();
        GameObject bullet = _chamberedBullet;
        // Ownership passes to the flying bullet; clearing the field stops ClearChamberedBullet
        // from destroying it.
        _chamberedBullet = null;
        if (bullet == null) return;

        // Detaches the bullet while keeping its world pose, then resets its pose to the muzzle and
        // its scale to the prefab's.
        bullet.transform.SetParent(null, true);
        bullet.transform.SetPositionAndRotation(spawnPoint.position, spawnPoint.rotation);
        bullet.transform.localScale = _chamberedLocalScale;
        Rigidbody rb = EnableBulletPhysics(bullet);
        var scriptBullet = bullet.GetComponent<Bullet>();
        if (scriptBullet != null)
        {
            scriptBullet.enabled = true;
            scriptBullet.SetOwner(this);
            scriptBullet.ApplyChargeModifiers(chargeDamageMultiplier, chargeForceMultiplier);
        }

        // Initial velocity is the impulse divided by mass. bulletForce 20 with a multiplier of 2
        // gives an impulse of 40, and a mass of 2 gives 20 units per second. The 0.0001 floor
        // avoids division by zero.
        Vector3 launchImpulse = spawnPoint.forward * (bulletForce * chargeForceMultiplier);
        if (scriptBullet != null) scriptBullet.BindRigidbody(rb);
        if (scriptBullet != null && rb != null)
            scriptBullet.SetInitialVelocity(launchImpulse / Mathf.Max(rb.mass, 0.0001f));
        if (rb != null) rb.AddForce(launchImpulse, ForceMode.Impulse);
    }

    private void Update()
    {
        if (Input.GetMouseButtonDown(1))
            ToggleScope();

        if (_charging && (Input.GetMouseButtonUp(0) || IsPlayerBusy()))
        {
            // Занятое состояние игрока важнее отпускания кнопки:
            // в этом случае заряд отменяется без выстрела.
            if (IsPlayerBusy()) CancelCharge();
            else ReleaseShot();
        }

        // Инвентарь мог смениться: переподписываемся на текущий экземпляр.
        if (!ReferenceEquals(_boundInventory, PlayerInventory.Instance))
        {
            SubscribeInventory();
            if (_boundInventory != null) RefreshCounter();
        }
        // Barrel segments follow the raycast only while idle; during a charge they stay locked.
        if (!_charging) UpdateBarrelLength();
        // Runs every frame, so the chambered bullet appears or disappears as ammo, cooldown and
        // charging change.
        RefreshChamberedBullet();
    }

    private void OnDisable()
    {
        UnsubscribeInventory();
        CancelCharge();
        ClearChamberedBullet();
        RifleGunIsActive?.Invoke(false);
    }

    private void ToggleScope()
    {
        onScope = !onScope;
        if (onScope) scopeVolume.enabled = true;
        else scopeVolume.enabled = false;

        float targetFOV = onScope ? scopedFOV : _defaultFOV;

        if (_scopeCoroutine != null) StopCoroutine(_scopeCoroutine);
        // Stopping the running transition first makes a quick second toggle start from the current
        // FOV.
        _scopeCoroutine = StartCoroutine(ScopeTransition(targetFOV));
    }

    private IEnumerator ScopeTransition(float targetFOV)
    {
        if (_fpsCamera == null) _fpsCamera = Camera.main;
        if (_fpsCamera == null) yield break;

        float startFOV = _fpsCamera.fieldOfView;
        float elapsedTime = 0f;

        while (elapsedTime < 1f)
        {
            // elapsedTime is a 0 to 1 fraction, so zoomSpeed is the duration in seconds: 0.2 moves
            // from 60 to 17 in about 0.2 s.
            elapsedTime += Time.deltaTime / zoomSpeed;
            _fpsCamera.fieldOfView = Mathf.Lerp(startFOV, targetFOV, elapsedTime);
            yield return null;
        }

        _fpsCamera.fieldOfView = targetFOV;
        // Clearing the handle shows ToggleScope that no transition is running.
        _scopeCoroutine = null;
    }

    private void UpdateBarrelLength()
    {
        Vector3 rayDirection = spawnPoint.forward;
        float distanceToWall;

        // Only colliders on _enemyLayerMask stop the ray; otherwise the barrel extends to
        // maxBarrelDistance.
        if (Physics.Raycast(spawnPoint.position, rayDirection, out RaycastHit hit, maxBarrelDistance, _enemyLayerMask))
        {
            distanceToWall = hit.distance;
            Debug.DrawRay(spawnPoint.position, rayDirection * hit.distance, Color.green);
        }
        else
        {
            distanceToWall = maxBarrelDistance;
            Debug.DrawRay(spawnPoint.position, rayDirection * maxBarrelDistance, Color.red);
        }

        if (_rifleExtender != null)
            _rifleExtender.UpdateSegments(distanceToWall);
    }

    public override bool CanSwitchWeapon()
    {
        if (onScope)
        {
            Debug.Log("Нельзя сменить оружие, пока активен прицел!");
            return false;
        }

        // Смена оружия во время заряда прервала бы выстрел.
        // Блокируем её до отпускания кнопки.
        return !_charging;
    }

    private void BeginCharge()
    {
        _charging = true;
        // Captured once at the press, so segments added during the charge do not raise the
        // multiplier.
        _lockedSegmentCount =
            _rifleExtender != null
                ? _rifleExtender.GetActiveSegmentCount()
                : 0;
        // Дальность держится, но выдвигается только финальный сегмент до точки
        // удара. Промежуточные сегменты не переносят ненадёжную визуальную длину.
        if (_rifleExtender != null) _rifleExtender.SetSegmentsLocked(true);

        // Патрон обычно уже находится в стволе; создаём его, только если его нет.
        if (_chamberedBullet == null) CreateChamberedBullet();
        SetChargeParticles(true);
    }

    private void ReleaseShot()
    {
        if (!_charging) return;
        _charging = false;
        if (_rifleExtender != null) _rifleExtender.SetSegmentsLocked(false);
        SetChargeParticles(false);

        RefreshCounter();
        // A roach leaves the inventory only if the base call lowered currentAmmo, so a refused
        // shot costs nothing.
        int ammoBeforeShot = currentAmmo;
        base.TryShoot(); // На выстрел тратится таракан, который оставался в модели до выстрела.
        if (currentAmmo < ammoBeforeShot && PlayerInventory.Instance != null)
            PlayerInventory.Instance.RemoveItemAmount(GameItem.GameItemType.Cockroach, 1);
    }

    private void CancelCharge()
    {
        // Cancelling spends no roach and leaves the chambered bullet for RefreshChamberedBullet to
        // keep or clear.
        if (!_charging) return;
        _charging = false;
        if (_rifleExtender != null) _rifleExtender.SetSegmentsLocked(false);
        SetChargeParticles(false);
    }

    private void RefreshChamberedBullet()
    {
        // Старая телесная модель таракана в руке не нужна: патрон находится в
        // стволе и не должен дублироваться в руке.
        if (_roachBase != null && _roachBase.activeSelf) _roachBase.SetActive(false);
        // Chambering needs no charge, at least one roach and a finished fire-rate pause. With
        // fireRate 0.5 and a shot at 10 s, the barrel stays empty until 10.5 s.
        bool canChamber = !_charging &&
                          currentAmmo > 0 &&
                          (lastShotTime <= 0f ||
                           Time.time >= lastShotTime + fireRate);
        if (canChamber)
        {
            if (_chamberedBullet == null) CreateChamberedBullet();
        }
        else if (!_charging)
        {
            // While idle and out of ammo or cooling down, the barrel is emptied; during a charge
            // the bullet is kept.
            ClearChamberedBullet();
        }
    }

    private GameObject CreateChamberedBullet()
    {
        if (bulletPrefab == null || spawnPoint == null) return null;
        // Destroys any earlier chambered bullet first, so at most one exists.
        ClearChamberedBullet();
        _chamberedLocalScale = bulletPrefab.transform.localScale;
        _chamberedBullet = Instantiate(bulletPrefab, spawnPoint);
        _chamberedBullet.transform.localPosition = Vector3.zero;
        _chamberedBullet.transform.localRotation = Quaternion.identity;
        // Divides by the parent's world scale so the bullet keeps its prefab size. Prefab scale 1
        // under a spawnPoint with world scale 0.5 gets local scale 2. The absolute value and the
        // 0.0001 floor cover mirrored or zero scale.
        Vector3 parentScale = spawnPoint.lossyScale;
        _chamberedBullet.transform.localScale = new Vector3(
            _chamberedLocalScale.x / Mathf.Max(Mathf.Abs(parentScale.x), 0.0001f),
            _chamberedLocalScale.y / Mathf.Max(Mathf.Abs(parentScale.y), 0.0001f),
            _chamberedLocalScale.z / Mathf.Max(Mathf.Abs(parentScale.z), 0.0001f));

        // Дочерняя заготовка не должна симулировать Rigidbody внутри дула.
        Rigidbody existingBody = _chamberedBullet.GetComponent<Rigidbody>();
        if (existingBody != null) Destroy(existingBody);
        Collider bulletCollider = _chamberedBullet.GetComponent<Collider>();
        // Collider and Bullet script stay off until EnableBulletPhysics and PerformShootLogic turn
        // them on again.
        if (bulletCollider != null) bulletCollider.enabled = false;
        Bullet bullet = _chamberedBullet.GetComponent<Bullet>();
        if (bullet != null) bullet.enabled = false;
        return _chamberedBullet;
    }

    private void ClearChamberedBullet()
    {
        if (_chamberedBullet == null) return;
        // Гарантированное уничтожение исключает двойную модель.
        Destroy(_chamberedBullet);
        _chamberedBullet = null;
    }

    private Rigidbody EnableBulletPhysics(GameObject bullet)
    {
        Rigidbody rb = bullet.GetComponent<Rigidbody>();
        // Adds a Rigidbody if none is present, then copies the prefab Rigidbody's settings when
        // the prefab has one.
        if (rb == null) rb = bullet.AddComponent<Rigidbody>();

        // Экземпляр префаба может потерять инспекторные значения: читаем их из
        // ассета без изменения префаба, поэтому управление остаётся в Unity.
        Rigidbody prefabRigidbody = bulletPrefab != null
            ? bulletPrefab.GetComponent<Rigidbody>() : null;
        if (prefabRigidbody != null)
        {
            rb.mass = prefabRigidbody.mass;
            rb.drag = prefabRigidbody.drag;
            rb.angularDrag = prefabRigidbody.angularDrag;
            rb.useGravity = prefabRigidbody.useGravity;
            rb.interpolation = prefabRigidbody.interpolation;
            rb.collisionDetectionMode = prefabRigidbody.collisionDetectionMode;
            rb.constraints = prefabRigidbody.constraints;
        }

        // Starts at the muzzle pose with zero velocity, so only the impulse added afterwards sets
        // the motion.
        rb.isKinematic = false;
        rb.detectCollisions = true;
        rb.position = spawnPoint.position;
        rb.rotation = spawnPoint.rotation;
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;

        Collider collider = bullet.GetComponent<Collider>();
        if (collider != null) collider.enabled = true;
        if (collider == null || spawnPoint == null) return rb;

        // Дуло уже внутри модели оружия. Без исключения первый же
        // OnCollisionEnter от собственной коробки/пола мгновенно завершает пулю.
        Collider[] nearby = Physics.OverlapSphere(spawnPoint.position, 0.5f);
        // Within 0.5 units of the muzzle, collisions are ignored with colliders that have no
        // IDamageable in their parents, and with the player's PlayerHandleHealth. Other damageable
        // targets still collide.
        foreach (var other in nearby)
        {
            if (other == collider) continue;
            IDamageable damageable = other.GetComponentInParent<IDamageable>();
            if (damageable == null || damageable is PlayerHandleHealth)
                Physics.IgnoreCollision(collider, other);
        }
        return rb;
    }

    private void SetChargeParticles(bool enabled)
    {
        if (_chargeParticles == null) return;
        GameObject particleObject = _chargeParticles.gameObject;
        if (enabled)
        {
            if (!particleObject.activeSelf) particleObject.SetActive(true);
            _chargeParticles.Play(true);
        }
        else
        {
            // Stop-and-clear runs only on an object active in the hierarchy; the object is
            // deactivated in either case.
            if (particleObject.activeInHierarchy) _chargeParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particleObject.SetActive(false);
        }
    }

    /// Показывает общее число тараканов в инвентаре.
    private void RefreshCounter()
    {
        int roaches = CountInInventory(GameItem.GameItemType.Cockroach);
        // currentAmmo and maxAmmo both equal the total roach count, so there is no separate
        // capacity.
        currentAmmo = roaches;
        maxAmmo = roaches;
        isEmpty = roaches <= 0;
        // Ammo fields update even while inactive; only the text waits for OnEnable or
        // ToggleVisuals to refresh it.
        if (!isActiveAndEnabled || _ammoUI == null) return;

        _ammoUI.text = roaches.ToString();
    }

    private static int CountInInventory(GameItem.GameItemType type)
    {
        if (PlayerInventory.Instance == null) return 0;
        int total = 0;
        var items = PlayerInventory.Instance.GetItemList();
        // Sums every stack of the type, so stacks of 3 and 2 give 5; null entries are skipped, and
        // a missing inventory gives 0.
        for (int i = 0; i < items.Count; i++)
            if (items[i] != null && items[i].itemType == type) total += items[i].amount;
        return total;
    }

    private void SubscribeInventory()
    {
        PlayerInventory inventory = PlayerInventory.Instance;
        // Does nothing for the instance already bound; a new instance first unsubscribes the old
        // one, so one instance never gets the handler twice.
        if (inventory == null || inventory == _boundInventory) return;
        UnsubscribeInventory();
        inventory.OnItemListChanged += OnInventoryChanged;
        _boundInventory = inventory;
    }

    private void UnsubscribeInventory()
    {
        if (_boundInventory != null) _boundInventory.OnItemListChanged -= OnInventoryChanged;
        _boundInventory = null;
    }

    private void OnInventoryChanged(object sender, EventArgs e)
    {
        // An inventory change updates the ammo and at once adds or removes the chambered bullet.
        RefreshCounter();
        RefreshChamberedBullet();
    }
}
