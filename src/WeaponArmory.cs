/*
 * Manages the player's weapon list: switching by number keys and mouse wheel, unlocking from
 * inventory items, reloading, and per-frame ammo and ult ticking. Binding to
 * PlayerInventory.Instance is attempted from OnEnable, Start and every Update, so whichever call
 * comes after the inventory exists makes the subscription. A changed instance gets rebound. Every
 * inventory change runs HandleWeaponCrafted, which unlocks and equips weapons whose type matches a
 * weapon item, then removes those items. _activeWeapon and _activeIndex are set together by
 * EquipWeapon and HideAllWeapons. Holding the left button calls TryShoot each frame, so any
 * fire-rate limit is up to the weapon.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Контроллер оружия игрока
public class WeaponArmory : MonoBehaviour
{
    [SerializeField] private List<BaseWeapon> _weapons = new List<BaseWeapon>();
    [SerializeField] private PlayerInventory _plInventory;
    private BaseWeapon _activeWeapon;
    public bool _playerIsArmed;

    [SerializeField] private bool _pulseRhythm = true;

    [SerializeField] private float _scrollCooldown = 0.12f;
    private float _nextScrollTime;
    /// <summary>
    /// A value of -1 means no weapon is equipped.
    /// </summary>
    private int _activeIndex = -1;

    private PlayerInventory _boundInventory;

    private void Awake()
    {
    }

    private void OnEnable()
    {
        TrySubscribe();
    }

    private void Start()
    {
        TrySubscribe();

        // Прячем все модели сразу, кроме уже выбранной при разблокировке, чтобы не было ошибки наслоения
        foreach (var w in _weapons) w.ToggleVisuals(w == _activeWeapon);
        // If slot 0 is still locked, this only logs and nothing is equipped.
        EquipWeapon(0); // По умолчанию Пистолет(

        SyncPulse();
    }

    // Подписка ленивая и идемпотентная, чтобы пережить гонку порядка 
    // инициализации.
    private void OnDisable()
    {
        UnbindInventory();
    }

    private void TrySubscribe()
    {
        var inventory = PlayerInventory.Instance;
        // Returning early when already bound to the same instance keeps the handler from being
        // added twice.
        if (inventory == null || inventory == _boundInventory) return;
        UnbindInventory();
        inventory.OnItemListChanged += HandleWeaponCrafted;
        _boundInventory = inventory;

        // И сразу проверяем начальное состояние
        HandleWeaponCrafted(null, EventArgs.Empty);
    }

    private void UnbindInventory()
    {
        if (_boundInventory != null)
        {
            _boundInventory.OnItemListChanged -= HandleWeaponCrafted;
        }

        _boundInventory = null;
    }

    private void Update()
    {
        // Retried every frame because the inventory singleton may appear after this component
        // starts.
        TrySubscribe();
        HandleInput();
        SyncPulse();
        TickWeaponAmmo();
        TickWeaponUlts();

        WeaponUltEffects.EnsureExists();

        // Стрельба текущим оружием

        // не стреляет, пока активна 3D-головоломка.
        if (Input.GetMouseButton(0) && _activeWeapon != null && !PuzzleManager.IsAnyPuzzleActive)
        {
            _activeWeapon.TryShoot();
        }
    }

    private void SyncPulse()
    {
        if (!_pulseRhythm) return;
        PulseRhythm p = PulseRhythm.Instance != null
            ? PulseRhythm.Instance
            : PulseRhythm.EnsureExists();
        // The rhythm is only ever engaged here and never disengaged.
        if (p != null) p.SetEngaged(true);
    }

    private void TickWeaponAmmo()
    {
        float dt = Time.deltaTime;
        for (int i = 0; i < _weapons.Count; i++)
        {
            if (_weapons[i] != null) _weapons[i].TickAmmoRegen(dt);
        }
    }

    private void TickWeaponUlts()
    {
        for (int i = 0; i < _weapons.Count; i++)
        {
            if (_weapons[i] != null) _weapons[i].TickUlt();
        }
    }

    private void HandleInput()
    {
        // Переключение по цифрам: 1, 2, 3...

        for (int i = 0; i < _weapons.Count; i++)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) EquipWeapon(i);
        }


        // Колесо мыши: 
        // * в двух направлениях (вверх и вниз), 
        // * с перезарядкой, 
        // * только среди разблокированного оружия.
        HandleScrollWeapons();
    }

    private void HandleScrollWeapons()
    {
        if (PuzzleManager.IsAnyPuzzleActive) return;
        // Wheel switching is ignored while a puzzle is active or the cursor is unlocked.
        if (CursorManager.Instance != null && CursorManager.Instance.IsCursorUnlocked) return;

        // While a CatterpillarGun is held, the wheel never switches. Number keys still go through
        // EquipWeapon and its CanSwitchWeapon check.
        if (_activeWeapon is CatterpillarGun) return;
        if (_activeWeapon != null && !_activeWeapon.CanSwitchWeapon()) return;

        float scroll = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scroll) < 0.01f) return;
        // The cooldown is only restarted after a successful switch, so a blocked attempt does not
        // delay the next one.
        if (Time.time < _nextScrollTime) return;

        int direction = scroll > 0f ? 1 : -1;
        if (!TryCycleWeapon(direction)) return;

        _nextScrollTime = Time.time + _scrollCooldown;
    }

    private bool TryCycleWeapon(int direction)
    {
        if (_weapons == null || _weapons.Count == 0) return false;

        // With nothing equipped, the search counts from slot 0. Slot 0 itself is checked last,
        // when step equals Count.
        int current = _activeIndex >= 0 ? _activeIndex : 0;

        // Ищем следующего разблокированного, не застревая на текущем.
        for (int step = 1; step <= _weapons.Count; step++)
        {
            int nextIndex = current + direction * step;
            // In C#, % keeps the sign of the left operand. With current 0, direction -1 and 4
            // weapons, -1 % 4 = -1, and the fix-up gives 3, the last slot.
            nextIndex %= _weapons.Count;
            if (nextIndex < 0) nextIndex += _weapons.Count;

            BaseWeapon next = _weapons[nextIndex];
            if (next == null || !next.isUnlocked) continue;
            // If the only unlocked weapon found is the current one, there is nothing to switch to.
            if (nextIndex == _activeIndex) return false; // цикл замкнулся о текущий

            EquipWeapon(nextIndex);
            // EquipWeapon can still refuse because of CanSwitchWeapon, so success is judged by
            // whether the index actually changed.
            return _activeIndex == nextIndex;
        }

        return false;
    }

    public void EquipWeapon(int index)
    {
        if (index < 0 || index >= _weapons.Count) return;

        BaseWeapon newWeapon = _weapons[index];

        if (!newWeapon.isUnlocked)
        {
            Debug.Log($"Оружие {newWeapon.weaponID} заблокировано!");
            return;
        }

        // The held weapon can veto the switch, leaving both the active weapon and its index
        // unchanged.
        if (_activeWeapon != null && !_activeWeapon.CanSwitchWeapon())
            return;

        if (_activeWeapon != null)
        {
            _activeWeapon.ToggleVisuals(false);
        }

        _activeWeapon = newWeapon;
        // Equipping the index already held hides the weapon and then shows it again.
        _activeWeapon.ToggleVisuals(true);
        _activeIndex = index;
    }

    public void HideAllWeapons()
    {
        foreach (BaseWeapon w in _weapons)
        {
            if (w != null)
                w.ToggleVisuals(false);
        }

        _activeWeapon = null;
        _activeIndex = -1;
    }

    // Открытие новых стволов, когда у игрока есть соответствующие предметы 
    // инвентаря. Вызывается и при каждом изменении инвентаря (первый кадр, 
    // крафт новой детали / pickup) потому что 
    // в любой из этих случаев нужно попробовать снова.
    public void HandleWeaponCrafted(object sender, EventArgs e)
    {
        if (PlayerInventory.Instance == null) return;
        // The sender and arguments are ignored, and the current list is always read from the
        // singleton.
        List<GameItem> items = PlayerInventory.Instance.GetItemList();

        // Собираем всё, что сработало, и убираем это из инвентаря 
        // уже после завершения перебора, чтобы не менять список на ходу.
        var consumedItems = new List<GameItem>();

        foreach (var w in _weapons)
        {
            // Для каждого еще заблокированного оружия проверяем, есть ли в 
            // инвентаре предмет того же типа.
            if (w == null || w.isUnlocked || w.weaponType == GameItem.GameItemType.None) continue;

            // The first item of the matching type is used. Two locked weapons sharing a type both
            // unlock from one item, and the Contains check removes that item only once.
            GameItem matchingItem = FindItemOfType(items, w.weaponType);

            if (matchingItem != null && matchingItem.IsWeapon())
            {
                w.isUnlocked = true;
                // Each unlock equips its weapon straight away. When several unlock in one pass,
                // the last one in list order ends up held, if switching is allowed.
                EquipWeapon(_weapons.IndexOf(w));

                if (!consumedItems.Contains(matchingItem))
                    consumedItems.Add(matchingItem);
            }
        }

        for (int i = 0; i < consumedItems.Count; i++)
        {
            PlayerInventory.Instance.RemoveItem(consumedItems[i]);
        }
    }

    // Перезарядка разблокированного оружия предметом из инвентаря 
    // (сам предмет потребляется).
    public bool TryReloadFromInventoryItem(GameItem item)
    {
        if (item == null || item.itemType == GameItem.GameItemType.None 
            || PlayerInventory.Instance == null) return false;

        BaseWeapon match = null;
        // The first weapon of the item's type is picked. Later weapons of the same type are never
        // reloaded by this method, and a locked first match makes it return false.
        foreach (var weapon in _weapons)
        {
            if (weapon == null || weapon.weaponType == GameItem.GameItemType.None) continue;
            if (weapon.weaponType != item.itemType) continue;
            match = weapon;
            break;
        }

        if (match == null || !match.isUnlocked) return false;

        // Returns true without removing the item, so a full weapon does not use it up.
        if (!match.NeedsReload)
        {
            // Перезарядка не нужна — просто подтверждаем
            return true;
        }

        Debug.Log($"Нашли предмет для перезарядки: {match.name}");
        match.Reload();
        PlayerInventory.Instance.RemoveItem(item);
        return true;
    }

    // Есть ли разблокированное оружие, которому нужны патроны.
    public bool AnyWeaponNeedsAmmo()
    {
        for (int i = 0; i < _weapons.Count; i++)
        {
            var w = _weapons[i];
            if (w == null || !w.isUnlocked) continue;
            if (w.NeedsReload) return true;
        }

        return false;
    }

    // Полная перезарядка всего разблокированного списка
    public bool RefillAllAmmo()
    {
        bool any = false;
        for (int i = 0; i < _weapons.Count; i++)
        {
            var w = _weapons[i];
            if (w == null || !w.isUnlocked) continue;
            // Returns true if at least one unlocked weapon reported a refill.
            if (w.RefillAmmoToMax(false)) any = true;
        }

        return any;
    }

    private static GameItem FindItemOfType(List<GameItem> items, GameItem.GameItemType type)
    {
        foreach (var item in items)
        {
            if (item != null && item.itemType == type)
                return item;
        }

        return null;
    }

    public int IndexOfWeapon(BaseWeapon weapon)
    {
        return _weapons.IndexOf(weapon);
    }

    public void UnlockWeapon(string id)
    {
        foreach (var w in _weapons)
        {
            // Only the first weapon with this ID is unlocked and equipped. An unknown ID does
            // nothing.
            if (w.weaponID == id)
            {
                w.isUnlocked = true;
                Debug.Log("ОТКРЫТО ОРУЖИЕ: " + id);
                // Сразу переключаемся на него
                EquipWeapon(_weapons.IndexOf(w));
                return;
            }
        }
    }
}
