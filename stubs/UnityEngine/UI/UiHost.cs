// Stand-in for the Unity engine (see README.md): the host's part of the UI, delivering pointer events as the event system would.
using System;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>
        /// A mouse click on a UI object, as the event system delivers it when the pointer is over
        /// the object: the press (IPointerDownHandler, up the parents to the first object that
        /// handles it; a Selectable there is selected), then on release the click
        /// (IPointerClickHandler) if the object that took the press also handles the click. A
        /// Button invokes onClick on a left click when it is active and interactable. The pointer
        /// position is Input.mousePosition. Nothing happens when the pointer could not hit the
        /// object (inactive, under a disabled Canvas or a CanvasGroup that blocks no raycasts).
        /// Returns whether the press or the click reached a handler.
        /// </summary>
        public static bool Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (!CanBeHit(target))
            {
                return false;
            }
            PointerEventData data = NewPointerData(button, Input.mousePosition);
            GameObject pressed = Press(target, data);
            bool clicked = Release(target, data, true);
            return pressed != null || clicked;
        }

        /// <summary>
        /// A drag of one UI object onto another, as the event system delivers it: the press on the
        /// item, the pointer moving to screenPosition (Input.mousePosition follows it), begin drag
        /// and drag on the object that handles IDragHandler (eventData.pointerDrag), then on release
        /// the click if the release lands on the pressed object, the drop (IDropHandler on the drop
        /// target, up the parents to the first object that handles it) and the end of the drag on
        /// the dragged object. dropTarget may be null (released over nothing); a drop target the
        /// pointer could not hit gets no drop. Returns whether the drop reached a handler.
        /// </summary>
        public static bool Drag(GameObject item, GameObject dropTarget, Vector2 screenPosition)
        {
            if (!CanBeHit(item))
            {
                return false;
            }
            Vector2 start = Input.mousePosition;
            PointerEventData data = NewPointerData(PointerEventData.InputButton.Left, start);
            Press(item, data);
            data.pointerDrag = HandlerObject<IDragHandler>(item);

            Input.mousePosition = new Vector3(screenPosition.x, screenPosition.y, 0f);
            data.position = screenPosition;
            data.delta = screenPosition - start;
            bool dragging = false;
            if (data.pointerDrag != null)
            {
                Execute<IBeginDragHandler>(data.pointerDrag, data, (h, d) => h.OnBeginDrag(d));
                dragging = true;
                if (data.pointerDrag != data.pointerPress)
                {
                    // The press no longer counts as a click on what was pressed.
                    data.pointerPress = null;
                }
                Execute<IDragHandler>(data.pointerDrag, data, (h, d) => h.OnDrag(d));
            }

            GameObject over = CanBeHit(dropTarget) ? dropTarget : null;
            Release(over, data, data.pointerPress != null);
            bool dropped = false;
            if (dragging)
            {
                dropped = ExecuteHierarchy<IDropHandler>(over, data, (h, d) => h.OnDrop(d)) != null;
                Execute<IEndDragHandler>(data.pointerDrag, data, (h, d) => h.OnEndDrag(d));
            }
            data.pointerDrag = null;
            return dropped;
        }

        private static PointerEventData NewPointerData(PointerEventData.InputButton button, Vector2 position)
        {
            return new PointerEventData(EventSystem.current)
            {
                button = button,
                position = position
            };
        }

        /// <summary>The press: the selection changes as the event system does, then the press goes up the parents.</summary>
        private static GameObject Press(GameObject target, PointerEventData data)
        {
            data.clickCount = 1;
            EventSystem system = data.eventSystem;
            if (system != null)
            {
                Selectable selectable = target.GetComponentsInParent<Selectable>().FirstOrDefault(s => s.isActiveAndEnabled);
                GameObject selectObject = selectable == null ? null : selectable.gameObject;
                if (selectObject != system.currentSelectedGameObject)
                {
                    system.SetSelectedGameObject(null);
                }
            }
            GameObject pressed = ExecuteHierarchy<IPointerDownHandler>(target, data, (h, d) => h.OnPointerDown(d));
            data.pointerPress = pressed ?? HandlerObject<IPointerClickHandler>(target);
            return pressed;
        }

        /// <summary>The release over an object: a click when it lands on the object that took the press.</summary>
        private static bool Release(GameObject over, PointerEventData data, bool eligibleForClick)
        {
            GameObject clickHandler = over == null ? null : HandlerObject<IPointerClickHandler>(over);
            bool clicked = false;
            if (eligibleForClick && data.pointerPress != null && data.pointerPress == clickHandler)
            {
                clicked = Execute<IPointerClickHandler>(data.pointerPress, data, (h, d) => h.OnPointerClick(d));
            }
            data.pointerPress = null;
            return clicked;
        }

        /// <summary>Whether a pointer raycast could hit the object: active, with no disabled Canvas and no enabled CanvasGroup that blocks no raycasts on it or above it.</summary>
        private static bool CanBeHit(GameObject target)
        {
            if (target == null || !target.activeInHierarchy)
            {
                return false;
            }
            for (Transform t = target.transformValue; t != null; t = t.parentValue)
            {
                foreach (Component c in t.gameObjectValue.components)
                {
                    if (c.destroyed)
                    {
                        continue;
                    }
                    if (c is Canvas canvas && !canvas.enabled)
                    {
                        return false;
                    }
                    if (c is CanvasGroup group && group.enabled && !group.blocksRaycasts)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>The first object from the target up its parents that has an active handler of T.</summary>
        private static GameObject HandlerObject<T>(GameObject target)
        {
            for (Transform t = target == null ? null : target.transformValue; t != null; t = t.parentValue)
            {
                if (Handlers<T>(t.gameObjectValue).Length > 0)
                {
                    return t.gameObjectValue;
                }
            }
            return null;
        }

        private static T[] Handlers<T>(GameObject go)
        {
            if (go == null || !go.activeInHierarchy)
            {
                return new T[0];
            }
            return go.components.Where(c => !c.destroyed && c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>().ToArray();
        }

        private static GameObject ExecuteHierarchy<T>(GameObject target, PointerEventData data, Action<T, PointerEventData> call)
        {
            GameObject handler = HandlerObject<T>(target);
            if (handler != null)
            {
                Execute(handler, data, call);
            }
            return handler;
        }

        /// <summary>Calls every active handler of T on the object; an exception is logged and the others still run, as Unity does.</summary>
        private static bool Execute<T>(GameObject go, PointerEventData data, Action<T, PointerEventData> call)
        {
            T[] handlers = Handlers<T>(go);
            foreach (T handler in handlers)
            {
                if (handler is Object o && o.destroyed)
                {
                    continue;
                }
                try
                {
                    call(handler, data);
                }
                catch (Exception e)
                {
                    World.Report(e);
                }
            }
            return handlers.Length > 0;
        }
    }
}
