using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The crafting panel. Items dropped on its slots go into the CraftingSystem, which takes them from
/// their holder; the grid and the recipe's output are drawn as item icons. Dragging the output
/// icon into the inventory takes it out of the CraftingSystem, which consumes the inputs.
/// </summary>
public class UI_CraftingSystem : MonoBehaviour
{
    [SerializeField] private Transform pfUI_Item;
    [SerializeField] private UI_CraftingItemSlot[] _slots;
    [SerializeField] private Transform _outputSlot;

    private CraftingSystem _craftingSystem;
    private readonly List<GameObject> _icons = new List<GameObject>();

    private void Awake()
    {
        for (int x = 0; x < _slots.Length; x++)
        {
            _slots[x].SetX(x);
            _slots[x].OnItemDropped += OnItemDropped;
        }
    }

    public void SetCraftingSystem(CraftingSystem craftingSystem)
    {
        _craftingSystem = craftingSystem;
        _craftingSystem.OnGridChanged += (sender, e) => UpdateVisual();
        UpdateVisual();
    }

    private void OnItemDropped(object sender, UI_CraftingItemSlot.OnItemDroppedEventArgs e)
    {
        GameItem item = e.item;
        if (_craftingSystem == null || item == null || item == _craftingSystem.GetItem(e.x))
        {
            return;
        }

        bool stacking = !_craftingSystem.IsEmpty(e.x);
        if (!_craftingSystem.TryAddItem(item, e.x) || !stacking)
        {
            return;
        }

        // A same-type drop adds one to the slot, so one is taken from the dragged stack.
        if (item.GetItemHolder() is PlayerInventory inventory)
        {
            inventory.RemoveItemAmount(item.itemType, 1);
        }
        else if (--item.amount <= 0)
        {
            item.RemoveFromItemHolder();
        }
    }

    private void UpdateVisual()
    {
        foreach (GameObject icon in _icons)
        {
            Destroy(icon);
        }

        _icons.Clear();

        for (int x = 0; x < _slots.Length; x++)
        {
            if (!_craftingSystem.IsEmpty(x))
            {
                CreateIcon(_craftingSystem.GetItem(x), _slots[x].transform);
            }
        }

        GameItem output = _craftingSystem.GetOutputGameItem();
        if (output != null)
        {
            CreateIcon(output, _outputSlot);
        }
    }

    private void CreateIcon(GameItem item, Transform slot)
    {
        Transform icon = Instantiate(pfUI_Item, slot);
        icon.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        icon.gameObject.SetActive(true);
        icon.GetComponent<UI_Item>().SetItem(item);
        _icons.Add(icon.gameObject);
    }
}
