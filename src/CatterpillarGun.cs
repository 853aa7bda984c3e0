/*
 * Turns a pistol into a gun that fires three caterpillar item types taken from the player
 * inventory, and the mouse wheel cycles among the types the inventory currently holds. Scrolling,
 * inventory changes and enabling all lead to BeginMotion. BeginMotion records the motion kind and
 * the pending type, then runs SwapRoutine, which plays the weapon and caterpillar animations
 * together. The new type is committed by ApplyVariant, which is guarded by _variantApplied so it
 * takes effect at most once per motion, whoever calls it first. Ammo is never stored on its own:
 * RefreshCounter recomputes it from the inventory count of the current type, and a shot that
 * lowers currentAmmo removes one item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Три гусеницы в одном оружии — меняются колёсиком мыши.
/// Смена идёт клипом Swap; событие ApplyVariant (или ~0.5 клипа) меняет цвет, OnSwapFinished — в конце.
/// </summary>
public class CatterpillarGun : Pistol
{
    /// <summary>
    /// If left unassigned, Awake uses the Animator on this object; the state names or triggers
    /// below drive the weapon half of every motion.
    /// </summary>
    [Header("Смена гусеницы")]
    [Tooltip("Animator на оружии с контроллером Caterpillar_Gun. Клип Swap лежит там, чтобы двигались и пистолет, и гусеница.")]
    [SerializeField] Animator _weaponAnimator;
    /// <summary>
    /// Falls back to an Animator on the ColorChanger's object; SwapRoutine changes its speed so its
    /// clip ends together with the weapon clip.
    /// </summary>
    [SerializeField] Animator _caterpillarAnimator;
    [Tooltip("Доля клипа, на которой меняется цвет, если на клипе нет события ApplyVariant")]
    [SerializeField] float _applyNormalizedTime = 0.5f;
    /// <summary>
    /// StartClip first tries each of these as a state name with Animator.Play, and falls back to
    /// the trigger only when the controller has no state by that name.
    /// </summary>
    [SerializeField] string _swapTrigger = "Swap";
    [SerializeField] string _swapStateName = "Swap";
    [SerializeField] string _equipTrigger = "Equip";
    [SerializeField] string _equipStateName = "Equip";
    [SerializeField] string _unequipTrigger = "Unequip";
    [SerializeField] string _unequipStateName = "Unequip";
    /// <summary>
    /// The caterpillar animator is started with this same string as both state name and trigger, so
    /// these values are tried as state names first.
    /// </summary>
    [SerializeField] string _caterpillarSwapTrigger = "PlayReload";
    [SerializeField] string _caterpillarEquipTrigger = "PlayEquip";
    [SerializeField] string _caterpillarUnequipTrigger = "PlayUnequip";
    /// <summary>
    /// Minimum seconds between accepted scroll steps; a scroll inside this window is dropped, not
    /// queued.
    /// </summary>
    [SerializeField] float _scrollCooldown = 0.12f;
    /// <summary>
    /// The GameObject of this ColorChanger is treated as the caterpillar visual that is shown and
    /// hidden.
    /// </summary>
    [SerializeField] ColorChanger _colorChanger;
    [SerializeField] AudioClip switchBullet;

    [Header("Патроны")]
    [SerializeField] GameObject _averageBullet;
    [SerializeField] GameObject _toxicBullet;
    [SerializeField] GameObject _flameBullet;

    /// <summary>
    /// Sets both the scroll order and the equip preference: TryEquipIfEmpty picks the first type in
    /// this list that the inventory holds.
    /// </summary>
    static readonly GameItem.GameItemType[] VariantOrder =
    {
        GameItem.GameItemType.Caterpillar_average,
        GameItem.GameItemType.Caterpillar_toxic,
        GameItem.GameItemType.Caterpillar_flame
    };

    /// <summary>
    /// Static, so listeners need no reference to the gun; raised with true in OnEnable and with
    /// false in OnDisable.
    /// </summary>
    public static event Action<bool> CaterpillarGunIsActive;

    FPSInputs _fps;
    Coroutine _swapRoutine;
    GameObject _caterpillarVisual;
    /// <summary>
    /// Type that selects bullets and the counter; it is None while nothing is loaded.
    /// </summary>
    GameItem.GameItemType _currentType;
    /// <summary>
    /// Target of the running motion, copied into _currentType by ApplyVariant.
    /// </summary>
    GameItem.GameItemType _pendingType;
    CaterpillarMotion _motion;
    string _activeStateName = "Swap";
    /// <summary>
    /// True from BeginMotion until SwapRoutine ends or OnDisable runs; it blocks shooting,
    /// scrolling, weapon switching and automatic equips.
    /// </summary>
    bool _swapping;
    /// <summary>
    /// Mirrors the last SetCaterpillarVisible call, even when there is no visual object.
    /// </summary>
    bool _mounted;
    bool _variantApplied;
    /// <summary>
    /// Compared each frame with PlayerInventory.Instance so the subscription follows a replaced or
    /// late singleton.
    /// </summary>
    PlayerInventory _boundInventory;
    float _nextScrollTime;

    /// <summary>
    /// Ammo comes only from the inventory.
    /// </summary>
    protected override bool RegeneratesAmmo => false;

    protected override void Awake()
    {
        base.Awake();
        _fps = GetComponentInParent<FPSInputs>();

        if (_weaponAnimator == null)
            _weaponAnimator = GetComponent<Animator>();

        if (_colorChanger == null)
            _colorChanger = GetComponentInChildren<ColorChanger>(true);

        if (_colorChanger != null)
            _caterpillarVisual = _colorChanger.gameObject;

        if (_caterpillarAnimator == null && _caterpillarVisual != null)
            _caterpillarAnimator = _caterpillarVisual.GetComponent<Animator>();

        // Starts unmounted; the first equip from OnEnable or from a scroll makes the caterpillar
        // visible.
        SetCaterpillarVisible(false);
        // Runs after the _weaponAnimator fallback, because the bridge is placed on that animator's
        // object.
        BindSwapEvents();
    }

    /// <summary>
    /// Shows a caterpillar again if it was mounted when the gun was disabled, syncs the counter,
    /// and equips the first held type if nothing is mounted.
    /// </summary>
    void OnEnable()
    {
        SubscribeInventory();

        if (_mounted)
            SetCaterpillarVisible(true);

        RefreshCounter();
        TryEquipIfEmpty();
        CaterpillarGunIsActive?.Invoke(true);
    }

    void OnDisable()
    {
        UnsubscribeInventory();

        // Stopping the coroutine leaves the motion unfinished, so the pending type is committed
        // here and an unequip is completed by hiding the visual.
        if (_swapRoutine != null)
        {
            StopCoroutine(_swapRoutine);
            _swapRoutine = null;
        }

        if (_swapping && !_variantApplied)
            ApplyVariant();
        if (_swapping && _motion == CaterpillarMotion.Unequip)
            SetCaterpillarVisible(false);

        _swapping = false;
        CaterpillarGunIsActive?.Invoke(false);
    }

    void Update()
    {
        // Only when the inventory binding changes is an automatic equip tried again.
        if (_boundInventory != PlayerInventory.Instance)
        {
            SubscribeInventory();
            if (_boundInventory != null)
                TryEquipIfEmpty();
        }

        HandleScroll();
    }

    public override void ToggleVisuals(bool state)
    {
        // The counter is refreshed before the base class shows the visuals.
        if (state)
            RefreshCounter();
        base.ToggleVisuals(state);
    }

    public override bool NeedsReload => false;

    /// <summary>
    /// There is nothing to reload; this only resyncs the counter with the inventory.
    /// </summary>
    public override void Reload()
    {
        RefreshCounter();
    }

    public override bool CanSwitchWeapon() => !_swapping && base.CanSwitchWeapon();

    /// <summary>
    /// With no bullet prefab or no ammo, currentAmmo is forced to 0 and the base shot is still
    /// called, then the counter is resynced. Otherwise one item is removed only if base.TryShoot
    /// lowered currentAmmo: for example, 3 before and 2 after removes one item of the current type.
    /// </summary>
    public override void TryShoot()
    {
        if (_swapping)
            return;

        RefreshCounter();
        if (GetBulletPrefab() == null || currentAmmo <= 0)
        {
            currentAmmo = 0;
            base.TryShoot();
            RefreshCounter();
            return;
        }

        var before = currentAmmo;
        base.TryShoot();

        if (currentAmmo < before && PlayerInventory.Instance != null)
            PlayerInventory.Instance.RemoveItemAmount(_currentType, 1);
    }

    /// <summary>
    /// None, or any other type, gives null, which TryShoot treats as empty.
    /// </summary>
    protected override GameObject GetBulletPrefab()
    {
        switch (_currentType)
        {
            case GameItem.GameItemType.Caterpillar_average:
                return _averageBullet;
            case GameItem.GameItemType.Caterpillar_toxic:
                return _toxicBullet;
            case GameItem.GameItemType.Caterpillar_flame:
                return _flameBullet;
            default:
                return null;
        }
    }

    /// <summary>
    /// For Unequip it clears both types so the counter shows 0. For Swap or Equip it copies
    /// _pendingType into _currentType, shows the caterpillar on Equip, recolours it and refreshes
    /// the counter. If there is no pending type on a non-unequip motion, it returns without setting
    /// _variantApplied, so a later call can still apply.
    /// </summary>
    public void ApplyVariant()
    {
        if (_variantApplied)
            return;

        if (_motion == CaterpillarMotion.Unequip)
        {
            _variantApplied = true;
            _currentType = GameItem.GameItemType.None;
            _pendingType = GameItem.GameItemType.None;
            RefreshCounter();
            return;
        }

        if (_pendingType == GameItem.GameItemType.None)
            return;

        _variantApplied = true;
        _currentType = _pendingType;

        if (_motion == CaterpillarMotion.Equip)
            SetCaterpillarVisible(true);

        if (_colorChanger != null)
            _colorChanger.ApplyCaterpillar(_currentType);

        RefreshCounter();
    }

    void SetCaterpillarVisible(bool visible)
    {
        _mounted = visible;
        // SetActive is called only when the active state actually differs.
        if (_caterpillarVisual != null && _caterpillarVisual.activeSelf != visible)
            _caterpillarVisual.SetActive(visible);
    }

    /// <summary>
    /// Automatic equip happens only when no motion is running and nothing is mounted, and it uses
    /// the first held type in VariantOrder.
    /// </summary>
    void TryEquipIfEmpty()
    {
        if (_swapping || _mounted)
            return;

        var available = GetAvailableVariants();
        if (available.Count == 0)
            return;

        BeginEquip(available[0]);
    }

    /// <summary>
    /// Public, so it can be called from outside; it does nothing if the variant was already applied
    /// during the clip.
    /// </summary>
    public void OnSwapFinished()
    {
        if (!_variantApplied)
            ApplyVariant();
    }

    /// <summary>
    /// Example: if only average and flame are held, scrolling up from flame wraps to average.
    /// Scrolling while nothing is mounted equips instead of swapping. The cooldown starts only
    /// after a valid next type has been found.
    /// </summary>
    void HandleScroll()
    {
        if (!CanHandleScroll())
            return;

        // Uses the legacy Input manager; deltas below 0.01 count as no scroll.
        float scroll = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scroll) < 0.01f)
            return;

        if (Time.time < _nextScrollTime)
            return;

        int direction = scroll > 0f ? 1 : -1;
        if (!TryGetNextVariant(direction, out var next))
            return;

        _nextScrollTime = Time.time + _scrollCooldown;

        if (_mounted)
            BeginSwap(next);
        else
            BeginEquip(next);
    }

    /// <summary>
    /// Scrolling is refused during a motion, while the cursor is unlocked, or while FPS input is
    /// locked or a dialogue is open.
    /// </summary>
    bool CanHandleScroll()
    {
        if (_swapping)
            return false;

        if (CursorManager.Instance != null && CursorManager.Instance.IsCursorUnlocked)
            return false;

        if (_fps != null && (_fps.IsInputLocked || _fps.playerInDialogue))
            return false;

        return true;
    }

    /// <summary>
    /// Steps through held types with wraparound. With 3 held and the current type at index 2, +1
    /// gives (2+1+3)%3 = 0, and -1 from index 0 gives (0-1+3)%3 = 2. If the current type is not
    /// held, up picks the first type and down picks the last. Returns false when the only held type
    /// is already current.
    /// </summary>
    bool TryGetNextVariant(int direction, out GameItem.GameItemType next)
    {
        next = GameItem.GameItemType.None;
        var available = GetAvailableVariants();
        if (available.Count == 0)
            return false;

        int index = available.IndexOf(_currentType);
        int nextIndex;
        if (index < 0)
            nextIndex = direction > 0 ? 0 : available.Count - 1;
        else
            nextIndex = (index + direction + available.Count) % available.Count;

        next = available[nextIndex];
        return next != _currentType;
    }

    /// <summary>
    /// Keeps VariantOrder's order and includes only types with a positive count.
    /// </summary>
    List<GameItem.GameItemType> GetAvailableVariants()
    {
        var result = new List<GameItem.GameItemType>();
        for (int i = 0; i < VariantOrder.Length; i++)
        {
            if (CountInInventory(VariantOrder[i]) > 0)
                result.Add(VariantOrder[i]);
        }
        return result;
    }

    /// <summary>
    /// Sums the amounts of all stacks of the type; returns 0 without an inventory.
    /// </summary>
    int CountInInventory(GameItem.GameItemType type)
    {
        if (PlayerInventory.Instance == null)
            return 0;

        int total = 0;
        var items = PlayerInventory.Instance.GetItemList();
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].itemType == type)
                total += items[i].amount;
        }
        return total;
    }

    void BeginSwap(GameItem.GameItemType next)
    {
        BeginMotion(next, CaterpillarMotion.Swap, _swapTrigger, _swapStateName, _caterpillarSwapTrigger);
    }

    void BeginEquip(GameItem.GameItemType next)
    {
        BeginMotion(next, CaterpillarMotion.Equip, _equipTrigger, _equipStateName, _caterpillarEquipTrigger);
    }

    void BeginUnequip()
    {
        // An unequip targets None, so ApplyVariant clears the type instead of loading one.
        BeginMotion(GameItem.GameItemType.None, CaterpillarMotion.Unequip, _unequipTrigger, _unequipStateName, _caterpillarUnequipTrigger);
    }

    /// <summary>
    /// A new motion cancels any running coroutine without applying its pending type. The fields are
    /// set before StartCoroutine because the coroutine runs synchronously up to its first yield and
    /// reads them there.
    /// </summary>
    void BeginMotion(GameItem.GameItemType next, CaterpillarMotion motion, string trigger, string stateName, string caterpillarTrigger)
    {
        if (_swapRoutine != null)
            StopCoroutine(_swapRoutine);

        _motion = motion;
        _pendingType = next;
        _activeStateName = stateName;
        _variantApplied = false;
        _swapping = true;
        _swapRoutine = StartCoroutine(SwapRoutine(trigger, caterpillarTrigger));
    }

    IEnumerator SwapRoutine(string trigger, string caterpillarTrigger)
    {
        // An equip shows the caterpillar from the start of the clip so the mounting animation is
        // visible.
        if (_motion == CaterpillarMotion.Equip)
            SetCaterpillarVisible(true);

        // PrepareCaterpillar is given the target type before any clip plays.
        if (_colorChanger != null && _pendingType != GameItem.GameItemType.None)
            _colorChanger.PrepareCaterpillar(_pendingType);

        var weaponClip = StartClip(_weaponAnimator, _activeStateName, trigger);
        var caterpillarClip = StartClip(_caterpillarAnimator, caterpillarTrigger, caterpillarTrigger);
        // The caterpillar speed is matched before the loop, so both clips finish together.
        MatchClipLengths(weaponClip, caterpillarClip);
        audioSource.PlayOneShot(switchBullet);

        // If the weapon clip never started, ClipNormalizedTime returns 1, so the variant is
        // applied on the first frame.
        while (IsClipPlaying(weaponClip) || IsClipPlaying(caterpillarClip))
        {
            if (!_variantApplied && ClipNormalizedTime(weaponClip) >= _applyNormalizedTime)
                ApplyVariant();

            yield return null;
        }

        // Covers clips that ended before reaching the threshold, or that never started.
        if (!_variantApplied)
            ApplyVariant();

        // Resets the speed that MatchClipLengths may have changed.
        if (_caterpillarAnimator != null)
            _caterpillarAnimator.speed = 1f;

        if (_motion == CaterpillarMotion.Unequip)
            SetCaterpillarVisible(false);
        _swapping = false;
        _swapRoutine = null;
    }

    /// <summary>
    /// Returns Playing false if the animator is missing or inactive, or if neither a state nor a
    /// trigger parameter with that name exists. Play restarts the state at time 0, and
    /// Animator.Update(0) makes the new state readable in the same frame so its hash can be
    /// recorded.
    /// </summary>
    PlayedClip StartClip(Animator animator, string stateName, string trigger)
    {
        var result = new PlayedClip { Animator = animator };
        if (animator == null || !animator.isActiveAndEnabled)
            return result;

        if (!string.IsNullOrEmpty(stateName) && animator.HasState(0, Animator.StringToHash(stateName)))
        {
            animator.Play(stateName, 0, 0f);
            animator.Update(0f);
            result.StateHash = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            result.Playing = true;
            return result;
        }

        if (string.IsNullOrEmpty(trigger) || !HasAnimatorParameter(animator, trigger, AnimatorControllerParameterType.Trigger))
            return result;

        animator.ResetTrigger(trigger);
        animator.SetTrigger(trigger);
        animator.Update(0f);
        // After a trigger the animator may already be transitioning, so the target is the next
        // state rather than the current one.
        var info = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
        result.StateHash = info.shortNameHash;
        result.Playing = true;
        return result;
    }

    /// <summary>
    /// Sets the caterpillar speed to its clip length divided by the weapon clip length, clamped to
    /// 0.25–4. For example, a 1.2 s caterpillar clip against a 0.6 s weapon clip plays at speed 2.
    /// Nothing changes if either length is under 0.01 s.
    /// </summary>
    void MatchClipLengths(PlayedClip weaponClip, PlayedClip caterpillarClip)
    {
        if (!weaponClip.Playing || !caterpillarClip.Playing || _caterpillarAnimator == null)
            return;

        float weaponLength = ClipLength(weaponClip);
        float caterpillarLength = ClipLength(caterpillarClip);
        if (weaponLength < 0.01f || caterpillarLength < 0.01f)
            return;

        _caterpillarAnimator.speed = Mathf.Clamp(caterpillarLength / weaponLength, 0.25f, 4f);
    }

    /// <summary>
    /// Prefers the next state during a transition; returns 0 when the recorded state is neither
    /// current nor next.
    /// </summary>
    static float ClipLength(PlayedClip clip)
    {
        if (clip.Animator.IsInTransition(0))
        {
            var next = clip.Animator.GetNextAnimatorStateInfo(0);
            if (next.shortNameHash == clip.StateHash)
                return next.length;
        }

        var current = clip.Animator.GetCurrentAnimatorStateInfo(0);
        if (current.shortNameHash == clip.StateHash)
            return current.length;

        return 0f;
    }

    /// <summary>
    /// Returns 1 when the clip never started or its animator has moved on, so callers treat it as
    /// finished.
    /// </summary>
    static float ClipNormalizedTime(PlayedClip clip)
    {
        if (!clip.Playing || clip.Animator == null)
            return 1f;

        if (clip.Animator.IsInTransition(0))
        {
            var next = clip.Animator.GetNextAnimatorStateInfo(0);
            if (next.shortNameHash == clip.StateHash)
                return next.normalizedTime;
        }

        var current = clip.Animator.GetCurrentAnimatorStateInfo(0);
        if (current.shortNameHash == clip.StateHash)
            return current.normalizedTime;

        return 1f;
    }

    /// <summary>
    /// During a transition out of the recorded state, the clip counts as playing. When the recorded
    /// state is the transition target, or outside a transition, the clip plays until its normalized
    /// time reaches 1.
    /// </summary>
    static bool IsClipPlaying(PlayedClip clip)
    {
        if (!clip.Playing || clip.Animator == null || !clip.Animator.isActiveAndEnabled)
            return false;

        if (clip.Animator.IsInTransition(0))
        {
            var next = clip.Animator.GetNextAnimatorStateInfo(0);
            if (next.shortNameHash == clip.StateHash)
                return next.normalizedTime < 1f;

            var current = clip.Animator.GetCurrentAnimatorStateInfo(0);
            return current.shortNameHash == clip.StateHash;
        }

        var info = clip.Animator.GetCurrentAnimatorStateInfo(0);
        return info.shortNameHash == clip.StateHash && info.normalizedTime < 1f;
    }

    /// <summary>
    /// Both name and type must match, so a non-trigger parameter with the same name is not
    /// accepted.
    /// </summary>
    bool HasAnimatorParameter(Animator animator, string paramName, AnimatorControllerParameterType type)
    {
        if (animator == null)
            return false;

        var parameters = animator.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].name == paramName && parameters[i].type == type)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sets both currentAmmo and maxAmmo to the held count, so the magazine always reads full, and
    /// sets isEmpty at zero. The text is written only while enabled and when the UI exists.
    /// </summary>
    void RefreshCounter()
    {
        int total = _currentType == GameItem.GameItemType.None ? 0 : CountInInventory(_currentType);
        currentAmmo = total;
        maxAmmo = total;
        isEmpty = total <= 0;

        if (!isActiveAndEnabled || _ammoUI == null)
            return;

        _ammoUI.text = total.ToString();
    }

    /// <summary>
    /// Unsubscribes from the old inventory first, so the handler stays attached to at most one
    /// inventory.
    /// </summary>
    void SubscribeInventory()
    {
        var inv = PlayerInventory.Instance;
        if (inv == null || ReferenceEquals(inv, _boundInventory))
            return;

        UnsubscribeInventory();
        inv.OnItemListChanged += OnInventoryChanged;
        _boundInventory = inv;
    }

    void UnsubscribeInventory()
    {
        if (_boundInventory != null)
            _boundInventory.OnItemListChanged -= OnInventoryChanged;
        _boundInventory = null;
    }

    /// <summary>
    /// The counter refreshes even during a motion, but motion decisions wait. Running out of the
    /// mounted type starts an unequip; otherwise an empty gun equips the first held type.
    /// </summary>
    void OnInventoryChanged(object sender, EventArgs e)
    {
        RefreshCounter();
        if (_swapping)
            return;

        if (_mounted && _currentType != GameItem.GameItemType.None && CountInInventory(_currentType) <= 0)
        {
            BeginUnequip();
            return;
        }

        TryEquipIfEmpty();
    }

    /// <summary>
    /// Nothing is bound without a weapon animator; the bridge is created on that animator's object
    /// if it is absent.
    /// </summary>
    void BindSwapEvents()
    {
        if (_weaponAnimator == null)
            return;

        var bridge = _weaponAnimator.GetComponent<CaterpillarSwapEvents>();
        if (bridge == null)
            bridge = _weaponAnimator.gameObject.AddComponent<CaterpillarSwapEvents>();

        bridge.Bind(this);
    }

    /// <summary>
    /// Swap only changes the type. Equip also shows the caterpillar. Unequip clears the type and
    /// hides the caterpillar at the end.
    /// </summary>
    enum CaterpillarMotion
    {
        Swap,
        Equip,
        Unequip
    }

    /// <summary>
    /// Records which animator and state hash a motion started, so later checks can tell whether
    /// that animator has moved to another state.
    /// </summary>
    struct PlayedClip
    {
        public Animator Animator;
        public int StateHash;
        public bool Playing;
    }
}
