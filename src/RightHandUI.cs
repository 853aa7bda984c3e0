/*
 * Swaps a hand Image between an idle sprite and a drag sprite when UI_ItemDrag.OnDraggingChanged
 * fires. Awake falls back to this object's Image and takes its current sprite as the idle one.
 * OnEnable subscribes and syncs with whether the drag instance is active. OnDisable unsubscribes
 * and restores idle.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Меняет спрайт руки, пока идёт перетаскивание предмета (UI_ItemDrag.OnDraggingChanged).
/// </summary>
public class RightHandUI : MonoBehaviour
{
    [Header("Спрайты")]
    [SerializeField] private Image _handImage;
    [SerializeField] private Sprite _idleSprite;
    [SerializeField] private Sprite _dragSprite;

    private void Awake()
    {
        if (_handImage == null)
            _handImage = GetComponent<Image>();
        if (_idleSprite == null && _handImage != null)
            _idleSprite = _handImage.sprite;
    }

    private void OnEnable()
    {
        UI_ItemDrag.OnDraggingChanged += SetDragging;
        SetDragging(IsDragging());
    }

    private void OnDisable()
    {
        UI_ItemDrag.OnDraggingChanged -= SetDragging;
        SetDragging(false);
    }

    private static bool IsDragging()
    {
        // Dragging counts as active while the UI_ItemDrag instance's GameObject is active in the
        // hierarchy.
        return UI_ItemDrag.Instance != null && UI_ItemDrag.Instance.gameObject.activeInHierarchy;
    }

    private void SetDragging(bool dragging)
    {
        if (_handImage == null)
            return;

        var sprite = dragging ? _dragSprite : _idleSprite;
        // A missing sprite leaves the current one in place rather than clearing the Image.
        if (sprite != null)
            _handImage.sprite = sprite;
    }
}
