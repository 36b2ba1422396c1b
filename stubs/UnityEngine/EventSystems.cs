// Stand-in for Unity's event system (UnityEngine.EventSystems: UIBehaviour, EventSystem, event data and pointer handler interfaces): selection state; pointer handlers are called by the host.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled event systems; the first one is current, as in Unity.
        static readonly List<EventSystem> systems = new List<EventSystem>();

        GameObject selected;

        public static EventSystem current
        {
            get
            {
                // Unity's == null is true for destroyed objects.
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                systems.Remove(value);
                systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => selected == null ? null : selected;

        /// <summary>
        /// Selects an object (null clears the selection). As in Unity, selecting the object that is
        /// already selected does nothing; otherwise the old one is deselected (an InputField ends
        /// its edit) and the new one selected (an InputField takes the focus).
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, null);
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selected == this.selected)
            {
                return;
            }
            GameObject old = this.selected;
            this.selected = selected;
            if (old != null)
            {
                Selectable s = old.GetComponent<Selectable>();
                if (s != null)
                {
                    s.OnDeselect();
                }
            }
            if (selected != null && selected == this.selected)
            {
                Selectable s = selected.GetComponent<Selectable>();
                if (s != null)
                {
                    s.OnSelect();
                }
            }
        }

        // The UI input module: a selected InputField handles its editing keys first; an arrow key
        // (up/down also a pad's d-pad or left stick) moves the selection along the selected
        // object's Navigation (Left/Right stay in a focused InputField); Enter submits the selected
        // Button, which invokes its onClick. Cancel is left to the game.
        void Update()
        {
            if (current != this || currentSelectedGameObject == null)
            {
                return;
            }
            Selectable sel = currentSelectedGameObject.GetComponent<Selectable>();
            if (sel == null || !sel.IsActive())
            {
                return;
            }
            var keyboard = Keyboard.current;
            InputField field = sel as InputField;
            if (field != null)
            {
                field.OnUpdateSelected();
            }
            bool typing = field != null && field.isFocused;
            bool up = keyboard.upArrowKey.wasPressedThisFrame;
            bool down = keyboard.downArrowKey.wasPressedThisFrame;
            foreach (Gamepad pad in Gamepad.all)
            {
                up |= pad.dpad.up.wasPressedThisFrame || pad.leftStick.up.wasPressedThisFrame;
                down |= pad.dpad.down.wasPressedThisFrame || pad.leftStick.down.wasPressedThisFrame;
            }
            Selectable next = null;
            if (up)
            {
                next = sel.FindSelectableOnUp();
            }
            else if (down)
            {
                next = sel.FindSelectableOnDown();
            }
            else if (keyboard.leftArrowKey.wasPressedThisFrame && !typing)
            {
                next = sel.FindSelectableOnLeft();
            }
            else if (keyboard.rightArrowKey.wasPressedThisFrame && !typing)
            {
                next = sel.FindSelectableOnRight();
            }
            if (next != null && next.IsActive() && next.IsInteractable())
            {
                SetSelectedGameObject(next.gameObject);
            }
            else if ((keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) && sel is Button button && button.IsInteractable())
            {
                button.onClick.Invoke();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!systems.Contains(this))
            {
                systems.Add(this);
            }
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            systems.Remove(this);
            base.OnDestroy();
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public EventSystem eventSystem { get; }

        public GameObject selectedObject
        {
            get => eventSystem == null ? null : eventSystem.currentSelectedGameObject;
            set => eventSystem?.SetSelectedGameObject(value, this);
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public int clickCount { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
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
}
