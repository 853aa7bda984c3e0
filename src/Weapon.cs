using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// One bullet per left click once _shotPeriod has passed; at zero ammo the weapon locks until
/// RepairAndReload.
/// </summary>
public class Weapon : MonoBehaviour
{
    [SerializeField]
    private bool isFiring = true;

    [SerializeField]
    private float zoomSpeed = 0.2f;

    [Header("Weapon Type")]
    public GameItem.GameItemType weaponType;

    [Header("Ammo Settings")]
    [SerializeField]
    private int maxAmmo = 10;

    [SerializeField]
    private float _bulletFlyForce;

    [SerializeField]
    private GameObject _bulletType;

    [SerializeField]
    private Transform _bulletSpawnPosition;

    [SerializeField]
    private float _shotPeriod;

    [SerializeField]
    private float shakeMagnitude = 0.5f;

    [SerializeField]
    private float shakeDuration = 0.1f;

    [SerializeField]
    private bool isScope;

    [SerializeField]
    private bool isImba;

    [SerializeField]
    private TextMeshProUGUI _ammoUI;

    [SerializeField]
    private int currentAmmo;

    [SerializeField]
    public bool isEmpty;

    [SerializeField]
    private WeaponArmory _weaponArmory;

    public KeyCode weaponKey = KeyCode.Keypad1;

    private float _timer;

    [Header("Audio")]
    [SerializeField]
    private AudioSource audioSource;

    [SerializeField]
    private AudioClip shootSound;

    [SerializeField]
    private AudioClip emptySound;

    [Header("Recoil & Shake")]
    [Tooltip("Ссылка на скрипт камеры, чтобы ее трясти")]
    [SerializeField]
    private PlayerCamera playerCamera;

    [Header("Weapon Kickback")]
    [Tooltip("Как сильно 'бьет' оружие назад и вверх")]
    [SerializeField]
    private Vector3 kickbackAmount = new Vector3(0f, 0.05f, -0.2f);

    [Tooltip("Как быстро происходит 'удар' (в сек)")]
    [SerializeField]
    private float kickbackDuration = 0.05f;

    [Tooltip("Как плавно оружие возвращается (в сек)")]
    [SerializeField]
    private float returnDuration = 0.3f;

    private Vector3 originalPosition;

    private Coroutine recoilCoroutine;

    [Header("Настройки рельсотрона")]
    [SerializeField]
    private WeaponRifleExtend _rifleExtender;

    [SerializeField]
    private float maxBarrelDistance = 400f;

    [SerializeField]
    private LayerMask _enemyLayerMask;

    public event System.Action<Weapon> OnWeaponEmpty; // Событие для оружейки

    private void Awake()
    {
        // Rest pose for recoil; every recoil ends by returning the weapon here.
        originalPosition = transform.localPosition;
        currentAmmo = maxAmmo;
    }

    public bool onScope;

    // Update is called once per frame
    private void Update()
    {
        _timer += Time.deltaTime;

        // try shoot pistol
        if (!isImba)
        {
            // GetMouseButtonDown means holding the button does not fire repeatedly.
            if (_timer > _shotPeriod
                && Input.GetMouseButtonDown(0)
                && isFiring)
            {
                // Reset before Shot, so a click refused as busy or empty still restarts the
                // period.
                _timer = 0;
                Shot();
            }
        }

        // try shot imba
        else if (isImba && _timer > _shotPeriod && Input.GetMouseButtonDown(0) && isFiring)
        {
            // Фиксированная точка цели
            var targetPoint = new Vector3(x: -73, y: 0.83f, z: 80);
            _timer = 0;
            ShootImbaWeapon(targetPoint);
        }

        if (Input.GetMouseButtonDown(1) && isScope)
        {
            // Cancels an unfinished zoom so two transitions don't fight over the FOV; this also
            // stops a running recoil, so the weapon is put back at its rest pose.
            StopAllCoroutines();
            transform.localPosition = originalPosition;
            // The target comes from the state before the flip: 60 when zooming out, 17 when
            // zooming in.
            StartCoroutine(ScopeTransition(onScope ? 60f : 17f));
            onScope = !onScope;
        }
    }

    private void Shot()
    {
        if (IsPlayerBusy()) return;

        //  проверка: если оружие сломано
        if (isEmpty)
        {
            PlayEmptySound();
            Debug.Log("Оружие сломано! Нужно скрафтить новое.");
            return;
        }

        if (currentAmmo > 0)
        {
            currentAmmo--;
            _ammoUI.text = currentAmmo.ToString();

            // Спавним пулю
            var bullet = Instantiate(_bulletType, _bulletSpawnPosition.position, Quaternion.identity);
            // Velocity is set directly, so bullet mass does not affect speed.
            bullet.GetComponent<Rigidbody>().velocity = _bulletSpawnPosition.forward * _bulletFlyForce;
            // Звук и тряска
            if (audioSource && shootSound) audioSource.PlayOneShot(shootSound);
            if (playerCamera != null) playerCamera.StartShake(shakeDuration, shakeMagnitude);

            // Отдача
            if (recoilCoroutine != null) StopCoroutine(recoilCoroutine);
            recoilCoroutine = StartCoroutine(ApplyRecoil());
        }
        else
        {
            // если патронов 0, не стреляем,
            // а блокируем оружие как сломанное.

            isEmpty = true;
            Debug.Log("Патроны кончились, оружие заблокировано.");
            // The last round fires normally; the lock and this event come on the next click, with
            // ammo already at 0.
            OnWeaponEmpty?.Invoke(this);
        }
    }

    public void SetActive()
    {
        gameObject.SetActive(true);
        _ammoUI.text = currentAmmo.ToString();

    }
    public void SetUnactive()
    {
        gameObject.SetActive(false);
    }

    private void ShootImbaWeapon(Vector3 targetPoint)
    {
        // 1. Спавним пулю
        var bullet = Instantiate(_bulletType, _bulletSpawnPosition.position, Quaternion.identity);

        // 2. Команда пуле лететь

        bullet.GetComponent<ImbaBullet>()
              .SetTarget(targetPoint);
    }

    private IEnumerator ScopeTransition(float targetFOV)
    {
        var _fpsCamera = Camera.main;
        float startFOV = _fpsCamera.fieldOfView;
        float elapsedTime = 0;

        while (elapsedTime < 1f)
        {
            // elapsedTime is a 0–1 fraction and zoomSpeed the total time in seconds: 0.2 finishes
            // in 0.2 s.
            elapsedTime += Time.deltaTime / zoomSpeed; // замедление
            _fpsCamera.fieldOfView = Mathf.Lerp(startFOV, targetFOV, elapsedTime);
            yield return null;
        }

        _fpsCamera.fieldOfView = targetFOV; // Точная установка значения
    }

    // Метод для расчета длины ствола и вызова обновления сегментов
    private void UpdateBarrelLength()
    {
        // Получаем направление выстрела (вверх от точки спавна пули)
        Vector3 shootDirection = _bulletSpawnPosition.up;

        // Пускаем луч от точки спавна до maxBarrelDistance единиц вверх
        if (Physics.Raycast(_bulletSpawnPosition.position, shootDirection, out RaycastHit hit, maxBarrelDistance, _enemyLayerMask))
        {
            // Попали во что-то — получаем точную дистанцию
            float realDistance = hit.distance;

            // Визуализация луча в редакторе: зелёный если попали
            Debug.DrawRay(_bulletSpawnPosition.position, shootDirection * hit.distance, Color.green);

            // Обновляем визуальные сегменты, передавая реальную длину
            if (_rifleExtender != null) _rifleExtender.UpdateSegments(realDistance);
        }
        else
        {
            // Если луч ни во что не попал — ствол растягивается на максимум
            Debug.DrawRay(_bulletSpawnPosition.position, shootDirection * maxBarrelDistance, Color.red);

            if (_rifleExtender != null) _rifleExtender.UpdateSegments(maxBarrelDistance);
        }
    }
    // Корутина для плавной анимации отдачи
    private IEnumerator ApplyRecoil()
    {
        // Based on the rest pose, not the current position, so rapid shots do not drift further
        // back.
        Vector3 recoilPosition = originalPosition + kickbackAmount;
        float elapsed = 0f;

        // Резкое смещение назад и вверх
        while (elapsed < kickbackDuration)
        {
            // Lerping from the current position each frame gives an ease-out rather than a
            // straight line; the assignment after the loop lands exactly on the target.
            transform.localPosition = Vector3.Lerp(transform.localPosition, recoilPosition, elapsed / kickbackDuration);
            elapsed += Time.deltaTime;
            yield return null;
        }
        transform.localPosition = recoilPosition;

        // Плавный возврат на место
        elapsed = 0f;
        while (elapsed < returnDuration)
        {
            transform.localPosition = Vector3.Lerp(transform.localPosition, originalPosition, elapsed / returnDuration);
            elapsed += Time.deltaTime;
            yield return null;
        }
        transform.localPosition = originalPosition;
    }

    // Проигрывание звука пустого магазина
    private void PlayEmptySound()
    {
        if (audioSource && emptySound)
            audioSource.PlayOneShot(emptySound);
    }


    // --- МЕТОД РЕМОНТА/ПЕРЕЗАРЯДКИ ---
    public void RepairAndReload()
    {
        // Refills to the maximum and clears the lock regardless of how much ammo was left.
        currentAmmo = maxAmmo;
        _ammoUI.text = currentAmmo.ToString();
        isEmpty = false;
        Debug.Log($"{gameObject.name} восстановлено!");
    }


    /// <summary>
    /// Блокирует стрельбу, пока активна головоломка или виден курсор
    /// (открыт какой-либо интерфейс).
    /// </summary>
    private bool IsPlayerBusy()
    {
        if (PuzzleManager.IsAnyPuzzleActive) return true;
        if (Cursor.visible) return true;
        return false;
    }
}
