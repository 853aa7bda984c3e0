/*
 * Shows one inventory item in a slot, with its sprite, count and name, and reacts to the pointer.
 * Dragging dims the slot and shows the shared UI_ItemDrag icon. A left click uses the item through
 * its PlayerInventory unless a drag happened during that press. A right press asks
 * InventoryManager to split the stack. The static _dragging field tracks the slot being dragged,
 * so CancelActiveDrag can stop it from anywhere.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UI_Item : MonoBehaviour, IPointerDownHandler, IPointerClickHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
{

    private Canvas canvas;
    private RectTransform rectTransform;
    private CanvasGroup canvasGroup;
    private Image image;
    private GameItem item;

    [SerializeField]
    private TextMeshProUGUI amountText;

    [SerializeField]
    private TextMeshProUGUI itemText;

    private bool _wasDragged;
    /// <summary>
    /// Slot whose drag is in progress, shared by all slots; cleared when that slot ends or cancels
    /// the drag.
    /// </summary>
    private static UI_Item _dragging;

    public static void CancelActiveDrag()
    {
        // With no slot dragging, this still drops whatever the drag icon holds.
        if (_dragging != null)
            _dragging.CancelDrag();
        else if (UI_ItemDrag.Instance != null)
            UI_ItemDrag.Instance.CancelHold();
    }

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
        canvas = GetComponentInParent<Canvas>();

        // References not set in the inspector are looked up by exact child name, including
        // inactive children; each stays null if no child matches.
        if (image == null) image = FindNamed<Image>("ItemImage");
        if (amountText == null) amountText = FindNamed<TextMeshProUGUI>("CountItem");
        if (itemText == null) itemText = FindNamed<TextMeshProUGUI>("TextItem");
    }

    private T FindNamed<T>(string childName) where T : Component
    {
        // Ищем среди вложенных объектов по имени
        T[] components = GetComponentsInChildren<T>(true);
        foreach (var c in components)
        {
            if (c != null && c.gameObject.name == childName)
                return c;
        }
        return null;
    }

    //Поднятие предмета в руки
    public void OnBeginDrag(PointerEventData eventData)
    {
        _dragging = this;
        _wasDragged = true;
        canvasGroup.alpha = 0.5f;
        // The slot stops blocking raycasts, so the pointer reaches drop targets under it.
        canvasGroup.blocksRaycasts = false;
        UI_ItemDrag.Instance.Show(item);
    }

    public void OnDrag(PointerEventData eventData)
    {
        // UI_ItemDrag сам следует за курсором.
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // _wasDragged stays set after the drag, so a click reported for the same press does not
        // use the item.
        ReleaseDragVisual(false);
        // Иконка за курсором скрывается в любом случае.
        if (UI_ItemDrag.Instance != null) UI_ItemDrag.Instance.Hide();
    }

    public void CancelDrag()
    {
        ReleaseDragVisual(true);
        if (UI_ItemDrag.Instance != null) UI_ItemDrag.Instance.CancelHold();
    }

    private void ReleaseDragVisual(bool clearDragFlag)
    {
        if (_dragging == this) _dragging = null;
        if (clearDragFlag) _wasDragged = false;
        if (canvasGroup == null) return;
        canvasGroup.alpha = 1f;
        canvasGroup.blocksRaycasts = true;
    }

    //Использование предмета по клику
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        if (item == null || _wasDragged) return;

        var inventory = item.GetItemHolder() as PlayerInventory;
        if (inventory != null) inventory.UseItem(item);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Сбрасываем флаг на каждом новом нажатии, а не только на первом instance.
        if (eventData.button == PointerEventData.InputButton.Left)
            _wasDragged = false;

        // Правая кнопка мыши для разделения стака предметов
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            if (item == null) return;
            
            // Uses the first InventoryManager found in the scene; nothing happens if there is
            // none.
            InventoryManager inventoryManager = FindObjectOfType<InventoryManager>();
            if (inventoryManager != null)
            {
                inventoryManager.SplitStackableItem(item);
            }
        }
    }

    public void SetSprite(Sprite sprite)
    {
        image.sprite = sprite;
    }

    public void SetAmountText(int amount, string name)
    {
        if (amountText != null)
        {
            // Counts of 1 or less show blank text, while 5 shows "5".
            if (amount <= 1)
            {
                amountText.text = ""; // Пусто для одного предмета
            }
            else
            {
                amountText.text = amount.ToString(); // Число для стака
            }
        }

        if (itemText != null)
        {   
            // Устанавливаем имя независимо
            itemText.text = name;
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void SetItem(GameItem item)
    {
        this.item = item;
        SetSprite(item.GetSprite());
        SetAmountText(item.amount, item.itemName);
    }
}
