/*
 * Crafting-slot drop target: when a drag ends over it, it hides the shared drag visual and raises
 * OnItemDropped with the dragged item and this slot's x, set through SetX.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_CraftingItemSlot : MonoBehaviour, IDropHandler {

    public event EventHandler<OnItemDroppedEventArgs> OnItemDropped;

    public class OnItemDroppedEventArgs : EventArgs {
        public GameItem item;
        public int x;
    }

    /// <summary>
    /// Stays 0 until SetX is called.
    /// </summary>
    private int x;

    public void OnDrop(PointerEventData eventData) {
        UI_ItemDrag.Instance.Hide();
        GameItem item = UI_ItemDrag.Instance.GetItem();
        OnItemDropped?.Invoke(this, new OnItemDroppedEventArgs { item = item, x = x });
    }

    public void SetX(int x) {
        this.x = x;
    }

}
