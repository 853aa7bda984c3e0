using System;
using System.Collections.Generic;
using UnityEngine;
using static PlayerInventory;

/// <summary>
/// Items are tracked twice, in itemList and in the fixed slot array. Adds and removes update both
/// and then raise OnItemListChanged so the UI can redraw.
/// </summary>
public class PlayerInventory : IItemHolder
{
    public static PlayerInventory Instance { get; private set; }

    public event EventHandler OnItemListChanged;
    private List<GameItem> itemList;
    private Action<GameItem> useItemAction;
    public InventorySlot[] inventorySlotArray;
    public PlayerInventory(Action<GameItem> useItemAction, int inventorySlotCount)
    {
        // The most recently constructed inventory becomes Instance.
        Instance = this;
        this.useItemAction = useItemAction;
        itemList = new List<GameItem>();


        inventorySlotArray = new InventorySlot[inventorySlotCount];
        for (int i = 0; i < inventorySlotCount; i++)
        {
            inventorySlotArray[i] = new InventorySlot(i);

        }

    }

    public InventorySlot GetEmptyInventorySlot()
    {
        foreach (InventorySlot inventorySlot in inventorySlotArray)
        {
            if (inventorySlot.IsEmpty())
            {
                return inventorySlot;
            }
        }
        // This returns null when every slot is taken. Callers must make sure a free slot exists
        // first.
        Debug.LogError("Cannot find an empty InventorySlot!");
        return null;
    }
    /// <summary>
    /// Items are matched by reference, not by type.
    /// </summary>
    public InventorySlot GetInventorySlotWithItem(GameItem item)
    {
        foreach (InventorySlot inventorySlot in inventorySlotArray)
        {
            if (inventorySlot.GetItem() == item)
            {
                return inventorySlot;
            }
        }
        Debug.LogError("Cannot find Item " + item + " in a InventorySlot!");
        return null;
    }

    public void AddItem(GameItem item)
    {
        item.EnsureName();
        itemList.Add(item);
        item.SetItemHolder(this);
        GetEmptyInventorySlot().SetItem(item);
        OnItemListChanged?.Invoke(this, EventArgs.Empty); // Notify UI to update
    }

    /// <summary>
    /// Стек существующего типа продолжает добавляться до конца инвентаря.
    /// Новый предмет нельзя добавить, если свободных слотов нет.
    /// </summary>
    public bool CanAcceptItem(GameItem item)
    {
        if (item == null)
            return false;

        // A stackable item that already has a stack of its type merges into it, so it needs no
        // free slot.
        if (item.IsStackable() && HasItem(item.itemType, 1))
            return true;

        return CanAddItem();
    }

    /// <summary>
    /// Положить предмет в инвентарь. Если такой предмет есть — добавить amount к
    /// существующему стеку; иначе занять свободный слот. Если свободных слотов нет и
    /// для предмета нет существующего стека — метод ничего не делает.
    /// </summary>
    public void AddItemMergeAmount(GameItem item)
    {
        if (!CanAcceptItem(item))
            return;

        item.EnsureName();
        if (item.IsStackable())
        {
            bool appended = false;
            foreach (GameItem inventoryItem in itemList)
            {
                // The amount goes into the first item of the same type. The incoming object is not
                // stored and gets no holder. A stack of 3 plus a pickup of 2 gives 5.
                if (inventoryItem.itemType == item.itemType)
                {
                    inventoryItem.EnsureName();
                    inventoryItem.amount += item.amount;
                    appended = true;
                    break;
                }
            }
            if (!appended)
            {
                itemList.Add(item);
                item.SetItemHolder(this);
                GetEmptyInventorySlot().SetItem(item);
            }
        }
        else
        {
            itemList.Add(item);
            item.SetItemHolder(this);
            GetEmptyInventorySlot().SetItem(item);
        }

        OnItemListChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Есть ли в инвентаре хотя бы <paramref name="requiredAmount"/> предметов типа <paramref name="itemType"/>.</summary>
    public bool HasItem(GameItem.GameItemType itemType, int requiredAmount)
    {
        // Amounts are summed across all items of the type. Items of 2 and 3 count as 5.
        int total = 0;
        foreach (GameItem inventoryItem in itemList)
        {
            if (inventoryItem.itemType == itemType)
                total += inventoryItem.amount;
        }
        return total >= requiredAmount;
    }
    public void RemoveItem(GameItem item)
    {
        // Find the slot containing this item
        InventorySlot slot = GetInventorySlotWithItem(item);
        if (slot != null)
        {
            slot.RemoveItem(); // Clear the item from the slot
        }

        itemList.Remove(item);


        OnItemListChanged?.Invoke(this, EventArgs.Empty); // Notify UI to update
    }

    public void RemoveItemAmount(GameItem.GameItemType itemType, int amount)
    {
        RemoveItemRemoveAmount(new GameItem { itemType = itemType, amount = amount });
    }
    public void RemoveItemRemoveAmount(GameItem item)//Runs throw the list checks for item.TYPE and then find obj and remove amount
    {
        if (item.IsStackable())
        {
            int remaining = item.amount;
            foreach (GameItem inventoryItem in itemList.ToArray())
            {
                if (inventoryItem.itemType == item.itemType && remaining > 0)
                {
                    // Each item of this type gives what is still to be taken, up to its own
                    // amount, and is cleared from its slot and the list once it reaches zero or
                    // less. Stacks of 2 and 3 minus 3 clear the first and leave 2 in the second; a
                    // stack of 1 minus 1 leaves 0, and the slot is cleared.
                    int taken = Mathf.Min(inventoryItem.amount, remaining);
                    inventoryItem.amount -= taken;
                    remaining -= taken;
                    if (inventoryItem.amount <= 0)
                    {
                        GetInventorySlotWithItem(inventoryItem).RemoveItem();
                        itemList.Remove(inventoryItem);
                    }
                }
            }
        }
        else
        {
            // An amount of zero or less counts as one item. The loop below walks backwards so
            // RemoveAt does not shift items it has yet to visit.
            int remaining = item.amount > 0 ? item.amount : 1;
            // Расходники (патроны, аптечки): удаляем по одному предмету до нужного количества.
            for (int i = itemList.Count - 1; i >= 0 && remaining > 0; i--)//revers in case of deleting list in imstance.
            {
                GameItem inventoryItem = itemList[i];
                if (inventoryItem == null || inventoryItem.itemType != item.itemType)
                    continue;

                int inventoryAmount = inventoryItem.amount > 0 ? inventoryItem.amount : 1;
                // Here the item keeps the rest. With remaining 2, an item of 5 keeps 3. Otherwise
                // the whole item goes, and an item with amount 0 counts as 1.
                if (inventoryItem.amount > remaining)
                {
                    inventoryItem.amount -= remaining;
                    remaining = 0;
                }
                else
                {
                    remaining -= inventoryAmount;
                    InventorySlot slot = GetInventorySlotWithItem(inventoryItem);
                    if (slot != null)
                        slot.RemoveItem();
                    itemList.RemoveAt(i);
                }
            }
        }
        OnItemListChanged?.Invoke(this, EventArgs.Empty);
    }
    public void AddItem(GameItem item, InventorySlot inventorySlot)
    {
        item.EnsureName();
        itemList.Add(item);
        item.SetItemHolder(this);
        inventorySlot.SetItem(item);
        OnItemListChanged?.Invoke(this, EventArgs.Empty); // Notify UI to update
    }

    /// <summary>Объединяет стеки одного типа: source добавляется к target.</summary>
    public void StackItems(GameItem target, GameItem source)
    {
        if (target == null || source == null || target == source)
            return;
        if (!target.IsStackable() || target.itemType != source.itemType)
            return;

        // The source must sit in one of these slots. If it does not, nothing merges and its amount
        // is left untouched.
        InventorySlot sourceSlot = GetInventorySlotWithItem(source);
        if (sourceSlot == null)
            return;

        // A target of 4 plus a source of 3 gives a target of 7, and the source is removed from its
        // slot and the list.
        target.amount += source.amount;
        sourceSlot.RemoveItem();
        itemList.Remove(source);
        OnItemListChanged?.Invoke(this, EventArgs.Empty);
    }

    public void UseItem(GameItem item)
    {
        useItemAction(item);
    }

    public List<GameItem> GetItemList()
    {
        return itemList;
    }

    public InventorySlot[] GetInventorySlotArray()
    {
        return inventorySlotArray;
    }

    public bool CanAddItem()
    {
        // Проходим по всем слотам инвентаря
        foreach (InventorySlot inventorySlot in inventorySlotArray)
        {
            // Если найден хотя бы один пустой слот, возвращаем true
            if (inventorySlot.IsEmpty())
            {
                return true;
            }
        }
        // Если не найдено ни одного пустого слота, возвращаем false
        return false;
    }

    public class InventorySlot
    {

        private int index;
        private GameItem item;

        public InventorySlot(int index)
        {
            this.index = index;
        }
        public GameItem GetItem()
        {
            return item;
        }
        public void SetItem(GameItem item)
        {
            this.item = item;
        }
        public void RemoveItem()
        {
            item = null;
        }

        public bool IsEmpty()
        {
            return item == null;
        }
    }

}
