/*
 * Owns the player's 14-slot inventory and connects it to the inventory UI, the crafting UI,
 * pickups and item use. Awake builds the inventory with UseGameItem as its use callback, and Start
 * hands that instance to the UI. Update opens and closes the inventory panels on the configured
 * key, locking look, input and cursor while they are open. Pickups come in through trigger contact
 * or a direct PickUpItem call and go into the inventory, except ammo crates, which refill weapons
 * instead. A medkit is consumed only when the heal is accepted.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class InventoryManager : MonoBehaviour
{
    public KeyCode inventoryKey = KeyCode.I;

    [SerializeField] private InventoryUI _inventoryUI;
    [SerializeField] private UI_CraftingSystem _uiCraftingSystem;
    [SerializeField] FPSInputs _fpsInputs;
    [SerializeField] GameObject _uiDragDrop;
    [SerializeField] GameObject _uiInventory;

    private PlayerInventory _inventory;


    private void Awake()
    {
        // Built in Awake so the instance already exists when Start passes it to the UI.
        _inventory = new PlayerInventory(UseGameItem, 14);
    }

    void Start()
    {
        _inventoryUI.SetPlayerInventory(_inventory);
        CraftingSystem craftingSystem = new CraftingSystem();
        _uiCraftingSystem.SetCraftingSystem(craftingSystem);
        _uiInventory.SetActive(false);

    }

    /// <summary>
    /// True only while the drag-and-drop panel is active; false when none is assigned.
    /// </summary>
    public bool IsOpen => _uiDragDrop != null && _uiDragDrop.activeSelf;

    void Update()
    {
        // While the level is paused the key is ignored, so the panel can neither open nor close.
        if (LevelManager.Instance != null && LevelManager.Instance.IsPaused)
            return;

        // The drag panel's active state decides whether the key opens or closes the panel. The
        // FPSInputs reference is looked up again on each toggle.
        if (Input.GetKeyDown(inventoryKey) && !_uiDragDrop.activeSelf)
        {
            _uiInventory.gameObject.SetActive(true);
            _uiDragDrop.SetActive(true);
            _inventoryUI.RefreshInventoryItems();//Refrash
            //LockFPSController
            _fpsInputs = FindObjectOfType<FPSInputs>();
            _fpsInputs.LockFPSLook();
            _fpsInputs.LockInput();
            CursorManager.Instance.RequestUnlockCursor();
        }
        else if(Input.GetKeyDown(inventoryKey) && _uiDragDrop.activeSelf)//Close Inventory on i press
        {
            //unlockFPS controller
            _fpsInputs = FindObjectOfType<FPSInputs>();
            _fpsInputs.UnlockFPSLook();
            _fpsInputs.UnlockInput();
            CursorManager.Instance.RequestLockCursor();
            // Any drag in progress is cancelled before the panels are hidden.
            UI_Item.CancelActiveDrag();
            _uiInventory.gameObject.SetActive(false);
            _uiDragDrop.SetActive(false);
        }


    }

    private void OnTriggerEnter(Collider collider)
    {
        ItemPickable itemPickable = collider.GetComponent<ItemPickable>();
        if (itemPickable != null)
        {
            PickUpItem(itemPickable);
        }
        
    }

    public void PickUpItem(ItemPickable itemPickable)
    {
        if (itemPickable == null)
            return;

        if (itemPickable.RefillsWeaponAmmo)
        {
            // Ammo crates never enter the inventory; the pickable destroys itself only if the
            // refill succeeds.
            itemPickable.TryRefillWeapons();
            return;
        }

        GameItem item = itemPickable.GetItem();
        if (!_inventory.CanAcceptItem(item))
        {
            // Инвентарь полон и нельзя сложить в стек — предмет остаётся в мире.
            return;
        }

        _inventory.AddItemMergeAmount(item);
        // A quest or important item takes precedence over the stackable notification, so each
        // pickup fires at most one HUD event.
        if (item != null && item.IsQuestOrImportant())
        {
            HudStatusEvents.NotifyQuestOrImportantItemReceived();
        }
        else if (item != null && item.IsStackable())
        {
            HudStatusEvents.NotifyStackableItemPicked();
        }
        itemPickable.DestroySelf();
    }

    public void UseGameItem(GameItem inventoryItem)
    {
        if (inventoryItem == null)
            return;

        WeaponArmory playerArmory = FindObjectOfType<WeaponArmory>();
        // An item the armory can reload from is consumed there, and the medkit check is skipped.
        if (playerArmory != null && playerArmory.TryReloadFromInventoryItem(inventoryItem))
            return;

        if (inventoryItem.itemType == GameItem.GameItemType.Medkit_super ||
            inventoryItem.itemType == GameItem.GameItemType.MedKit_poison)
        {
            PlayerHandleHealth playerHealth = FindObjectOfType<PlayerHandleHealth>();
            // If no PlayerHandleHealth is found, the heal check is skipped and the medkit is still
            // removed.
            if (playerHealth != null && !playerHealth.TryHeal(inventoryItem.itemType))
            {
                Debug.Log("Здоровье уже полное! Аптечка не потрачена.");
                return;
            }

            // A stackable medkit loses one unit, matched by type; a non-stackable one is removed
            // as that exact object.
            if (inventoryItem.IsStackable())
            {
                _inventory.RemoveItemAmount(inventoryItem.itemType, 1);
                return;
            }

            _inventory.RemoveItem(inventoryItem);
            return;
        }

        Debug.Log("Use Item: " + inventoryItem);
    }

    public void SplitStackableItem(GameItem item)
    {
        if (item == null || !item.IsStackable() || item.amount <= 1)
            return;

        IItemHolder holder = item.GetItemHolder();
        if (holder == null || !holder.CanAddItem())
            return;

        // Half, rounded down, moves to a new item and the original keeps the rest: 5 leaves 3 and
        // adds 2, and 2 leaves 1 and adds 1. The free-slot check above guarantees the holder has
        // room.
        int splitAmount = Mathf.FloorToInt(item.amount / 2f);
        if (splitAmount <= 0)
            return;

        item.amount -= splitAmount;
        GameItem splitItem = new GameItem { itemType = item.itemType, amount = splitAmount };
        holder.AddItem(splitItem);
    }

    public PlayerInventory GetInventory()
    {
        return _inventory;
    }
}
