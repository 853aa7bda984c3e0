// Stand-in for the Unity engine (see README.md): the event system, pointer event data and the pointer handler interfaces.
using System.Linq;

namespace UnityEngine.EventSystems
{
    /// <summary>The base of the UI components: a MonoBehaviour with no messages of its own.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }

        internal override void AfterClone(Component source)
        {
            // A clone starts its own life: Awake, OnEnable and Start are not carried over from the original.
            awoken = false;
            enableDelivered = false;
            started = false;
            coroutines.Clear();
            invocations.Clear();
        }
    }

    /// <summary>Holds the selected object; current is the enabled event system of the scene.</summary>
    public class EventSystem : UIBehaviour
    {
        private GameObject _selected;

        public static EventSystem current
        {
            get
            {
                return World.components.OfType<EventSystem>()
                    .FirstOrDefault(e => !e.destroyed && !e.gameObjectValue.isAsset && e.isActiveAndEnabled);
            }
        }

        public GameObject currentSelectedGameObject
        {
            get { return _selected == null ? null : _selected; }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            _selected = selected;
        }
    }

    public class BaseEventData
    {
        private readonly EventSystem _eventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            _eventSystem = eventSystem;
        }

        internal EventSystem eventSystem
        {
            get { return _eventSystem; }
        }
    }

    /// <summary>What a pointer event carries: the button, the screen position and the objects of the press and the drag.</summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }

        public Vector2 position { get; set; }

        public Vector2 delta { get; set; }

        public GameObject pointerPress { get; set; }

        public GameObject pointerDrag { get; set; }

        public int clickCount { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IDropHandler : IEventSystemHandler
    {
        void OnDrop(PointerEventData eventData);
    }
}
