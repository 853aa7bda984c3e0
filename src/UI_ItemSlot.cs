/*
 * Drop target for dragged items: it hides the drag icon, whose held item stays set, then runs the
 * callback given to SetOnDropAction.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static GameItem;

public class UI_ItemSlot : MonoBehaviour, IDropHandler
{
    private Action onDropAction;

    public void SetOnDropAction(Action onDropAction)
    {
        this.onDropAction = onDropAction;
    }

    public void OnDrop(PointerEventData eventData)
    {
        UI_ItemDrag.Instance.Hide();
        onDropAction();
    }
}
