/*
 * Draws the PlayerInventory as a grid of slot cells and handles items dropped onto them.
 * SetPlayerInventory subscribes to the inventory's change event, and each change redraws the whole
 * grid while this object is active; InventoryManager also calls RefreshInventoryItems when the
 * panel opens. Each redraw destroys the previous cells, clones the template once per slot and
 * gives each cell a drop action bound to its own slot.
 */
using UnityEngine;
using static PlayerInventory;
using System;


public class InventoryUI : MonoBehaviour
{
    [SerializeField] private GameObject _dragDropUI;
    [SerializeField] private Transform pfUI_Item;
    /// <summary>
    /// Local z given to each item icon after it is centred in its cell.
    /// </summary>
    [SerializeField] private float itemUiLocalZ = -4f;

    private int currentItemUi = 0;
    private float lastScrollTime = 0f;
    private float scrollCooldown = 0.1f;
     
    


    private PlayerInventory _playerInventory;
    private Transform itemSlotTemplate;
    private Transform itemSlotContainer;

    private void Awake()
    {
        // Both lookups are by child name, so renaming either child in the hierarchy breaks them.
        itemSlotContainer = transform.Find("UI_ItemContainer");
        itemSlotTemplate = itemSlotContainer.Find("UI_itemSlot");

        _dragDropUI.SetActive(false);
    }

    public void SetPlayerInventory(PlayerInventory playerInventory)
    {
        _playerInventory = playerInventory;
        _playerInventory.OnItemListChanged += _playerInventory_OnItemListChanged;
        if (gameObject.activeSelf)
        {
            RefreshInventoryItems();
        }
    }

    private void _playerInventory_OnItemListChanged(object sender, EventArgs e)
    {
        if (gameObject.activeSelf)
        {
            RefreshInventoryItems();
        }
    }

    public void RefreshInventoryItems()
    {
        foreach (Transform child in itemSlotContainer)
        {
            // The template sits in the same container and is kept, since every new cell is cloned
            // from it.
            if (child == itemSlotTemplate) continue;
            Destroy(child.gameObject);
        }

        int x = 0;
        int y = 0;
        float itemSlotCellSize = 160f;
        foreach (PlayerInventory.InventorySlot inventorySlot in _playerInventory.GetInventorySlotArray())
        {
        
            GameItem item = inventorySlot.GetItem();

      
            RectTransform itemSlotRectTransform = Instantiate(itemSlotTemplate, itemSlotContainer).GetComponent<RectTransform>();
            itemSlotRectTransform.gameObject.SetActive(true);

  
            // Cells are 160 units square and fill left to right, then downward, 7 to a row: slot 9
            // lands at column 2, row 1, which is (320, -160).
            itemSlotRectTransform.anchoredPosition = new Vector2(x * itemSlotCellSize, -y * itemSlotCellSize);

            if (!inventorySlot.IsEmpty())
            {
                var uiItem = Instantiate(pfUI_Item, itemSlotRectTransform);
                RectTransform uiItemRectTransform = uiItem.GetComponent<RectTransform>();
                uiItemRectTransform.anchoredPosition = Vector2.zero;
                Vector3 uiItemPos = uiItemRectTransform.localPosition;
                uiItemPos.z = itemUiLocalZ;
                uiItemRectTransform.localPosition = uiItemPos;

                uiItem.GetComponent<UI_Item>().SetItem(item);
            }

            
            // The drop action captures this slot and runs its checks only when something is
            // dropped on the cell.
            var tmpInventorySlot = inventorySlot;
            var slotUi = itemSlotRectTransform.GetComponent<UI_ItemSlot>();
                        // Dropping onto the same item does nothing, and dropping onto a matching
                        // stackable merges the dragged amount into it. Dropping onto any other
                        // occupied slot is refused. Only an empty slot takes the item, which is
                        // first detached from its old holder.
                        slotUi.SetOnDropAction(() => {
                GameItem draggedItem = UI_ItemDrag.Instance.GetItem();
                if (draggedItem == null)
                    return;

                GameItem existingItem = tmpInventorySlot.GetItem();
                if (existingItem == draggedItem)
                    return;

                if (existingItem != null && existingItem.IsStackable() && existingItem.itemType == draggedItem.itemType)
                {
                    _playerInventory.StackItems(existingItem, draggedItem);
                    return;
                }

                if (existingItem != null)
                    return; // Слот занят — предмет остаётся в инвентаре

                draggedItem.RemoveFromItemHolder();
                _playerInventory.AddItem(draggedItem, tmpInventorySlot);
            });

           
            x++;
            int gridWidth = 7; // Настройте под размер вашего контейнера
            if (x >= gridWidth)
            {
                x = 0;
                y++;
            }

         
          

        }


    }

 



}
