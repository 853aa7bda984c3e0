/*
 * Floating icon, shared through Instance, that shows the dragged item and follows the cursor every
 * frame while it is active. Show fills in the sprite and count, draws it above its siblings and
 * raises OnDraggingChanged(true). Hide raises OnDraggingChanged(false) but keeps the item, so
 * GetItem still returns it. CancelHold also clears the item.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UI_ItemDrag : MonoBehaviour
{
    public static UI_ItemDrag Instance { get; private set; }
    public static event Action<bool> OnDraggingChanged;
    
    private Canvas canvas;
    private RectTransform rectTransform;
    private RectTransform parentRectTransform;
    private CanvasGroup canvasGroup;
    private Image image;
    private GameItem item;
    private TextMeshProUGUI amountText;

    private void Awake()
    {
        // Each Awake overwrites Instance, so the most recently awoken copy is the one used.
        Instance = this;
        
        rectTransform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
        canvas = GetComponentInParent<Canvas>();
        image = transform.Find("ItemImage").GetComponent<Image>();
        amountText = transform.Find("Text").GetComponent<TextMeshProUGUI>();
        parentRectTransform = transform.parent.GetComponent<RectTransform>();

        // The icon never blocks raycasts, so targets under the cursor still get drop events. Hide
        // then starts it hidden and sends OnDraggingChanged(false).
        canvasGroup.blocksRaycasts = false;
        Hide();
    }

    private void Update()
    {
        UpdatePosition();
    }

    private void UpdatePosition()
    {
        // В режиме Screen Space Overlay курсор уже находится в той системе
        // координат, которую ожидает transform этого Canvas.
        if (canvas == null) canvas = GetComponentInParent<Canvas>();

        Camera eventCamera = null;
        // Canvases other than overlay canvases need their camera for the screen-to-local
        // conversion; overlay passes null.
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            eventCamera = canvas.worldCamera;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parentRectTransform,
            Input.mousePosition,
            eventCamera,
            out Vector2 anchoredPosition);
        // The mouse point is converted into the parent's local space and used directly as the
        // local position.
        transform.localPosition = anchoredPosition;
    }

    public GameItem GetItem()
    {
        return item;
    }
    
    public void SetItem(GameItem item)
    {
        this.item = item;
    }

    public void SetSprite(Sprite sprite)
    {
        image.sprite = sprite;
    }

    public void SetAmountText(int amount)
    {
        if (amount <= 1)
        {
            amountText.text = ""; // Пусто для одного предмета
        }
        else
        {
            amountText.text = amount.ToString(); // Число для стака
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
        OnDraggingChanged?.Invoke(false);
    }

    public void CancelHold()
    {
        // Unlike Hide, this also forgets the held item, so GetItem returns null afterwards.
        Hide();
        item = null;
    }

    public void Show(GameItem item)
    {
        gameObject.SetActive(true);
        // Moved to the last sibling so it draws above the other children of its parent.
        transform.SetAsLastSibling();
        
        SetItem(item);
        SetSprite(item.GetSprite());
        SetAmountText(item.amount);
        // Positioned at once, so it does not show for a frame at its old place.
        UpdatePosition();
        OnDraggingChanged?.Invoke(true);
    }

    
}
