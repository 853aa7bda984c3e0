/*
 * Shared base for weapon components: it counts ammo with timed regeneration, blocks firing by fire
 * rate and while a puzzle or an unlocked cursor keeps the player busy, animates recoil with a
 * coroutine, and fills a UI progress slider that locks into a timed ult window once full. TryShoot
 * spends a round, updates the ammo text, adds slider progress, plays sound, restarts recoil and
 * records a pulse grade before handing off to the subclass's PerformShootLogic. The class has no
 * Update, so an outside controller must call TickAmmoRegen and TickUlt each frame. The slider is
 * found lazily on enable and on each progress gain, and subclasses react to the ult window through
 * the virtual hooks.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public abstract class BaseWeapon : MonoBehaviour
{
    [Header ("Base Settings")] 
    public string weaponID;
    public GameItem.GameItemType weaponType;
    public bool isUnlocked = false;
    public bool isEmpty = false;

    [Header ("Stats")] 
    [SerializeField] protected float damage = 10f;

    [SerializeField] protected float fireRate = 0.5f;
    [SerializeField] protected int maxAmmo = 10;

    [Header("Восстановление патронов")]
    [SerializeField] private bool regenAmmo = true;
    [Tooltip("Сколько секунд ждать, чтобы вернулся один патрон.")]
    [SerializeField] private float ammoRegenInterval = 1.5f;
    [Tooltip("Пауза после выстрела, прежде чем начнется снова приток патронов.")]
    [SerializeField] private float ammoRegenDelay = 1.0f;

    /// <summary>
    /// Патроны приходят сами. Питание — перезарядка автомата.
    /// </summary>
    protected virtual bool RegeneratesAmmo => regenAmmo;

    /// <summary>
    /// Adds frame time to _ammoRegenBuffer and turns each full ammoRegenInterval into one round.
    /// The buffer is zeroed whenever regen is blocked, so time spent full, disabled or in the
    /// post-shot pause never carries over into a later burst.
    /// </summary>
    public void TickAmmoRegen(float deltaTime)
    {
        // An interval of 0.01 s or less counts as regen switched off.
        if (!RegeneratesAmmo || ammoRegenInterval <= 0.01f
            || currentAmmo >= maxAmmo)
        {
            _ammoRegenBuffer = 0f;
            return;
        }

        // A lastShotTime of zero means no shot yet, so regen starts at once; otherwise it waits
        // ammoRegenDelay after the last shot.
        if (lastShotTime > 0f && Time.time < lastShotTime + ammoRegenDelay)
        {
            _ammoRegenBuffer = 0f;
            return;
        }

        _ammoRegenBuffer += deltaTime;
        bool regained = false;

        // Several rounds can return in one tick after a long frame: with interval 1.5 and a buffer
        // of 3.2, two rounds come back and 0.2 s stays in the buffer. The ammo cap can end the
        // loop early, and the next tick then zeroes the remainder.
        while (_ammoRegenBuffer >= ammoRegenInterval
               && currentAmmo < maxAmmo)
        {
            _ammoRegenBuffer -= ammoRegenInterval;
            currentAmmo++;
            regained = true;
        }

        if (!regained)
            return;

        // Clearing the flag lets the next dry trigger pull raise OnWeaponEmpty again.
        isEmpty = false;
        // The text is left alone while the weapon is inactive; ToggleVisuals rewrites it when the
        // weapon is shown.
        if (_ammoUI != null && isActiveAndEnabled)
            _ammoUI.text = currentAmmo.ToString();
    }

    [Header ("Refs")] 
    [SerializeField] protected AudioSource audioSource;
    [SerializeField] protected AudioClip shootSound;
    [SerializeField] protected AudioClip emptySound;
    [SerializeField] protected AudioClip reloadSound;
    [SerializeField] protected PlayerCamera playerCamera;
    [SerializeField] protected TextMeshProUGUI _ammoUI;

    [Header("Recoil & Shake")] [Tooltip("Ссылка на скрипт камеры, чтобы ее трясти")] [SerializeField]
    protected float shakeMagnitude = 0.5f;

    [SerializeField] protected float shakeDuration = 0.1f;
    [Header("Weapon Kickback")] [Tooltip("Как сильно 'бьет' оружие назад и вверх")] [SerializeField]
    protected Vector3 kickbackAmount = new Vector3(0f, 0.05f, -0.2f);

    [Tooltip("Как быстро происходит 'удар' (в сек)")] [SerializeField]
    protected float kickbackDuration = 0.05f;

    [Tooltip("Как плавно оружие возвращается (в сек)")] [SerializeField]
    protected float returnDuration = 0.3f;

    // ===== Полоска оружия =====

    [Header("Полоска оружия")]
    [Tooltip("Слайдер в CanvasUI/WeaponSliders. Если пусто, берется по порядку оружия в арсенале.")]
    [SerializeField] private Slider _progressSlider;
    [Tooltip("Image Timer под слайдером. Если пусто, ищется дочерний объект Timer*.")]
    [SerializeField] private GameObject _sliderTimerImage;
    [Tooltip("Насколько полоска заполняется от выстрела.")]
    [SerializeField] private float _shotFill = 0.05f;
    [Tooltip("Насколько полоска заполняется от попадания.")]
    [SerializeField] private float _hitFill = 0.15f;
    [Tooltip("Сколько секунд полоска стоит полной и действует ульта, прежде чем сброситься.")]
    [SerializeField] private float _sliderLockDuration = 10f;
    /// <summary>
    /// Holds -1 whenever no ult window is running.
    /// </summary>
    private float _ultEndsAt = -1f;
    public event System.Action<BaseWeapon> OnWeaponEmpty;

    /// <summary>
    /// Read from the ammo count, so it can differ from the isEmpty field, which turns true only on
    /// a dry trigger pull and false on a refill or a regained round.
    /// </summary>
    public bool IsEmpty => currentAmmo <= 0;

    /// <summary>Есть ли смысл нажимать перезарядку (или авто сам закончил заправку).</summary>
    public virtual bool NeedsReload => currentAmmo < maxAmmo;
    private Vector3 originalPosition;
    private Coroutine recoilCoroutine;
    private float _progress;
    private bool _sliderBound;
    private bool _sliderLocked;

    /// <summary>Пульсовая оценка последнего произведённого выстрела этим оружием.</summary>
    public PulseHitGrade LastPulseGrade { get; private set; }

    /// <summary>Идет ли сейчас эффект ульты (полоска прошла 100% и ждет сброса).</summary>
    public bool IsUltActive => _sliderLocked && Time.time < _ultEndsAt;

    /// <summary>
    /// Lock length is clamped to at least 0.1 s, so a zero or negative inspector value still gives
    /// a short ult window.
    /// </summary>
    public float SliderLockDuration => Mathf.Max(0.1f, _sliderLockDuration);
    /// <summary>
    /// Filled to maxAmmo in Awake.
    /// </summary>
    protected int currentAmmo = 0;
    /// <summary>
    /// Zero until the first shot; TryShoot and TickAmmoRegen both read zero as never fired.
    /// </summary>
    protected float lastShotTime;

    /// <summary>Минимальная задержка между звуками «пусто».</summary>
    private float _emptySoundUnlockTime;

    /// <summary>Накопитель для регена патронов между кадрами (float + целые шаги).</summary>
    private float _ammoRegenBuffer;

    protected virtual void Awake()
    {
        // Rest pose that ApplyRecoil kicks away from and returns to, and that ToggleVisuals
        // restores.
        originalPosition = transform.localPosition;
        currentAmmo = maxAmmo;
    }

    protected virtual void OnEnable()
    {
        BindProgressSlider();
    }

    public virtual void TryShoot()
    {
        // The cooldown is checked before ammo, and an empty attempt never sets lastShotTime. Dry
        // clicks therefore ignore fireRate and do not restart the regen pause; the empty sound
        // throttles itself. A lastShotTime of zero means no shot yet, as in TickAmmoRegen.
        if (lastShotTime > 0f && Time.time < lastShotTime + fireRate)
            return;

        // The busy check runs before the ammo test, so it also silences dry clicks.
        if (IsPlayerBusy())
            return;

        if (currentAmmo <= 0)
        {
            PlayEmptySound();

            if (!isEmpty)
            {
                isEmpty = true;
                OnWeaponEmpty?.Invoke(this);
            }

            return;
        }

        // Set only on a real shot: it starts both the fireRate cooldown and the ammoRegenDelay
        // pause.
        lastShotTime = Time.time;

        currentAmmo--;
        if (_ammoUI != null)
            _ammoUI.text = currentAmmo.ToString();

        AddProgress(_shotFill);

        PlaySound(shootSound);

        // A recoil still running from the last shot is stopped, so only one moves the weapon.
        if (recoilCoroutine != null)
            StopCoroutine(recoilCoroutine);
        recoilCoroutine = StartCoroutine(ApplyRecoil());

        // Miss is recorded when no PulseRhythm instance exists.
        LastPulseGrade = PulseRhythm.Instance != null
            ? PulseRhythm.Instance.RegisterShot()
            : PulseHitGrade.Miss;

        // Runs last, so the subclass sees the decremented ammo and the new LastPulseGrade.
        PerformShootLogic();
    }

    public void RegisterHit()
    {
        // Like shot fill, this is ignored while the slider is locked in the ult window.
        AddProgress(_hitFill);
    }

    /// <summary>Вызывать каждый кадр из боевого контроллера активного оружия.</summary>
    public void TickUlt()
    {
        // Subclass effects are ticked on every call, locked or not.
        TickUltEffects();

        if (!_sliderLocked)
            return;

        if (Time.time < _ultEndsAt)
            return;

        // Reached once Time.time passes _ultEndsAt; the slider then drops back to zero.
        EndUltLock();
    }

    /// <summary>Эффекты, привязанные к окну ульты полоски (например, ассиста у лука).</summary>
    protected virtual void TickUltEffects()
    {
    }

    protected virtual void OnUltEffectStarted()
    {
    }

    protected virtual void OnUltEffectEnded()
    {
    }

    /// <summary>
    /// Даунтайм перезарядки у станции/автомата.
    /// </summary>
    public virtual void Reload()
    {
        RefillAmmoToMax(true);
    }

    /// <summary>
    /// Обновление магазина без даунтайма — для автомата.
    /// </summary>
    public virtual bool RefillAmmoToMax(bool playReloadSound = false)
    {
        // Returns false without sound when already full, leaving isEmpty as it is.
        if (currentAmmo >= maxAmmo)
            return false;

        currentAmmo = maxAmmo;

        if (_ammoUI != null)
            _ammoUI.text = currentAmmo.ToString();

        if (playReloadSound && reloadSound != null && audioSource != null)
            audioSource.PlayOneShot(reloadSound);

        isEmpty = false;
        return true;
    }

    protected abstract void PerformShootLogic();

    protected void PlaySound(AudioClip clip)
    {
        if (audioSource && clip) audioSource.PlayOneShot(clip);
    }

    /// <summary>
    /// Lets only one empty clip play at a time: the next unlocks after the clip's length divided by
    /// the absolute pitch, so a 0.5 s clip at pitch 2 blocks for 0.25 s.
    /// </summary>
    protected void PlayEmptySound()
    {
        if (audioSource == null || emptySound == null)
            return;

        if (Time.time < _emptySoundUnlockTime)
            return;

        audioSource.PlayOneShot(emptySound);

        float pitch = Mathf.Abs(audioSource.pitch);
        // A pitch near zero is treated as 1, which keeps the division from producing a huge
        // lockout.
        if (pitch < 0.01f)
            pitch = 1f;

        _emptySoundUnlockTime = Time.time + emptySound.length / pitch;
    }

    public virtual void ToggleVisuals(bool state)
    {
        gameObject.SetActive(state);
        // Hiding stops a running recoil, so the weapon is put back at its rest pose.
        if (!state && recoilCoroutine != null)
            transform.localPosition = originalPosition;

        if (_ammoUI != null)
        {
            _ammoUI.gameObject.SetActive(state);
            // Refreshed on show, because TickAmmoRegen skips the text while the weapon is
            // inactive.
            if (state) _ammoUI.text = currentAmmo.ToString();
        }
    }

    protected bool IsPlayerBusy()
    {
        if (PuzzleManager.IsAnyPuzzleActive)
            return true;

        if (CursorManager.Instance != null && CursorManager.Instance.IsCursorUnlocked)
            return true;

        return false;
    }

    /// <summary>
    /// Two phases: a kick toward originalPosition plus kickbackAmount over kickbackDuration, then a
    /// return over returnDuration, each ending with a snap to its target. Each frame covers a
    /// growing share of the remaining distance. Both targets come from originalPosition, so a
    /// recoil restarted mid-kick still ends at the rest pose.
    /// </summary>
    private IEnumerator ApplyRecoil()
    {
        Vector3 recoilPosition = originalPosition + kickbackAmount;

        float elapsed = 0f;

        while (elapsed < kickbackDuration)
        {
            transform.localPosition = Vector3.Lerp(
                transform.localPosition,
                recoilPosition,
                elapsed / kickbackDuration
            );

            elapsed += Time.deltaTime;
            yield return null;
        }

        transform.localPosition = recoilPosition;

        elapsed = 0f;

        while (elapsed < returnDuration)
        {
            transform.localPosition = Vector3.Lerp(
                transform.localPosition,
                originalPosition,
                elapsed / returnDuration
            );

            elapsed += Time.deltaTime;
            yield return null;
        }

        transform.localPosition = originalPosition;
    }

    public virtual bool CanSwitchWeapon()
    {
        return true;
    }

    /// <summary>
    /// Shots add _shotFill and hits add _hitFill, clamped to 0..1. The 0.999 threshold catches
    /// float sums that fall just short: at the default 0.05 per shot, twenty shots may total
    /// slightly under 1.
    /// </summary>
    private void AddProgress(float amount)
    {
        // Zero or negative amounts are dropped, as is any gain during the ult lock.
        if (amount <= 0f || _sliderLocked)
            return;

        // Binding here lets progress reach a slider that did not exist yet when the weapon was
        // enabled.
        BindProgressSlider();
        _progress = Mathf.Clamp01(_progress + amount);

        if (_progressSlider != null)
            _progressSlider.value = _progress;

        if (_progress >= 0.999f)
            BeginUltLock();
    }

    private void BeginUltLock()
    {
        // The guard keeps a second fill from restarting the window.
        if (_sliderLocked)
            return;

        _progress = 1f;
        BindProgressSlider();
        if (_progressSlider != null)
            _progressSlider.value = 1f;
        _sliderLocked = true;
        _ultEndsAt = Time.time + SliderLockDuration;
        SetSliderTimerVisible(true);
        // The hook runs after the lock fields are set, so IsUltActive is already true inside it.
        OnUltEffectStarted();
    }

    private void EndUltLock()
    {
        if (!_sliderLocked)
            return;

        _sliderLocked = false;
        _ultEndsAt = -1f;
        _progress = 0f;

        if (_progressSlider != null)
            _progressSlider.value = 0f;

        SetSliderTimerVisible(false);
        // The hook runs after the lock is cleared, so IsUltActive is already false inside it.
        OnUltEffectEnded();
    }

    private void BindProgressSlider()
    {
        // Returns early only when bound and the slider still exists; a destroyed slider compares
        // equal to null under Unity's operator, so binding runs again.
        if (_sliderBound && _progressSlider != null)
            return;

        if (_progressSlider == null)
        {
            // An unassigned slider is looked up as the child of CanvasUI/WeaponSliders at this
            // weapon's index; any missing link leaves the weapon unbound, and the next call tries
            // again.
            GameObject canvas = GameObject.Find("CanvasUI");
            if (canvas == null)
                return;

            Transform slidersRoot = canvas.transform.Find("WeaponSliders");
            if (slidersRoot == null)
                return;

            int index = ResolveSliderIndex();
            if (index < 0 || index >= slidersRoot.childCount)
                return;

            _progressSlider = slidersRoot.GetChild(index).GetComponent<Slider>();
        }

        if (_progressSlider == null)
            return;

        // Configured as a read-only 0..1 display.
        _progressSlider.minValue = 0f;
        _progressSlider.maxValue = 1f;
        _progressSlider.wholeNumbers = false;
        _progressSlider.interactable = false;
        _progressSlider.value = _progress;
        ResolveSliderTimer();
        // Timer visibility follows the lock state, so a rebind during the ult still shows the
        // timer.
        SetSliderTimerVisible(_sliderLocked);
        _sliderBound = true;
    }

    private void ResolveSliderTimer()
    {
        // Takes an assigned timer first, then a child named exactly Timer, then the first child
        // whose name starts with Timer.
        if (_sliderTimerImage == null && _progressSlider != null)
        {
            Transform timer = _progressSlider.transform.Find("Timer");
            if (timer == null)
            {
                for (int i = 0; i < _progressSlider.transform.childCount; i++)
                {
                    Transform child = _progressSlider.transform.GetChild(i);
                    if (child != null && child.name.StartsWith("Timer"))
                    {
                        timer = child;
                        break;
                    }
                }
            }

            if (timer != null)
                _sliderTimerImage = timer.gameObject;
        }

        // UiPulseScale is added only when the timer lacks one, so repeated calls do not stack
        // components.
        if (_sliderTimerImage != null
            && _sliderTimerImage.GetComponent<UiPulseScale>() == null)
        {
            _sliderTimerImage.AddComponent<UiPulseScale>();
        }
    }

    private void SetSliderTimerVisible(bool visible)
    {
        ResolveSliderTimer();

        if (_sliderTimerImage == null)
            return;

        // SetActive is called only when the state changes.
        if (_sliderTimerImage.activeSelf != visible)
            _sliderTimerImage.SetActive(visible);
    }

    /// <summary>
    /// Prefers an armory among the parents, then any armory in the scene, and without one falls
    /// back to the weapon's sibling index. BindProgressSlider rejects indices outside the slider
    /// list.
    /// </summary>
    private int ResolveSliderIndex()
    {
        WeaponArmory armory = GetComponentInParent<WeaponArmory>();
        if (armory == null)
            armory = FindObjectOfType<WeaponArmory>();

        if (armory == null)
            return transform.GetSiblingIndex();

        return armory.IndexOfWeapon(this);
    }
}
