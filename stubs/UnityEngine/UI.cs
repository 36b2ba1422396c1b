// Stand-in for Unity UI (UnityEngine.UI: Graphic, Text, Image, Selectable, Button, InputField, Mask, Navigation): components that hold their values; Button and InputField raise their events.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultMaterial;

        Material graphicMaterial;

        // Unity's shared material for graphics that have none of their own.
        public static Material defaultGraphicMaterial => defaultMaterial ??= new Material("Default UI Material");

        public virtual Color color { get; set; } = Color.white;

        public virtual Material material
        {
            get => graphicMaterial != null ? graphicMaterial : defaultGraphicMaterial;
            set => graphicMaterial = value;
        }

        public virtual Material materialForRendering => material;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        string content = "";

        public virtual string text
        {
            get => content;
            set => content = value ?? "";
        }
    }

    public class Image : MaskableGraphic
    {
        float fill = 1f;

        public Sprite sprite { get; set; }

        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }
    }

    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        // Enabled selectables, for automatic navigation.
        static readonly List<Selectable> selectables = new List<Selectable>();

        bool isInteractable = true;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public Graphic targetGraphic { get; set; }

        // As in Unity, the target graphic as an Image; an unset target is the object's own
        // Graphic, as the editor wires it.
        public Image image
        {
            get => (targetGraphic != null ? targetGraphic : GetComponent<Graphic>()) as Image;
            set => targetGraphic = value;
        }

        public bool interactable
        {
            get => isInteractable;
            set
            {
                isInteractable = value;
                // Unity drops the selection from an object that stops being interactable.
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        public virtual bool IsInteractable() => isInteractable;

        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        public Selectable FindSelectableOnLeft() => Find(navigation.selectOnLeft, new Vector3(-1f, 0f, 0f), navigation.mode != Navigation.Mode.Vertical);
        public Selectable FindSelectableOnRight() => Find(navigation.selectOnRight, new Vector3(1f, 0f, 0f), navigation.mode != Navigation.Mode.Vertical);
        public Selectable FindSelectableOnUp() => Find(navigation.selectOnUp, new Vector3(0f, 1f, 0f), navigation.mode != Navigation.Mode.Horizontal);
        public Selectable FindSelectableOnDown() => Find(navigation.selectOnDown, new Vector3(0f, -1f, 0f), navigation.mode != Navigation.Mode.Horizontal);

        // Explicit navigation names the target; the other modes (on their axes) take the nearest
        // selectable in that direction, scored as Unity does (projection over squared distance).
        Selectable Find(Selectable explicitTarget, Vector3 dir, bool onAxis)
        {
            if (navigation.mode == Navigation.Mode.Explicit)
            {
                return explicitTarget;
            }
            if (navigation.mode == Navigation.Mode.None || !onAxis)
            {
                return null;
            }
            selectables.RemoveAll(sel => sel == null);
            Vector3 pos = transform.position;
            Selectable best = null;
            float bestScore = float.NegativeInfinity;
            foreach (var sel in selectables)
            {
                if (sel == this || !sel.IsActive() || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None)
                {
                    continue;
                }
                Vector3 v = sel.transform.position - pos;
                float dot = dir.x * v.x + dir.y * v.y + dir.z * v.z;
                if (dot <= 0f)
                {
                    continue;
                }
                float score = dot / v.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = sel;
                }
            }
            return best;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!selectables.Contains(this))
            {
                selectables.Add(this);
            }
        }

        protected override void OnDisable()
        {
            selectables.Remove(this);
            base.OnDisable();
        }

        // Sent by EventSystem.SetSelectedGameObject.
        internal virtual void OnSelect()
        {
        }

        internal virtual void OnDeselect()
        {
        }

        // A press selects the object, as in Unity.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A click invokes onClick only on an active, interactable button, as in Unity.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        string content = "";
        string originalText = "";
        // Unity's onFocusSelectAll: the text is all selected when the field takes the focus, so
        // the first key typed replaces it and Backspace deletes it.
        bool allSelected;
        // Enter seen by OnUpdateSelected; the edit ends in LateUpdate.
        bool endEditPending;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public Graphic placeholder { get; set; }

        // 0 means no limit.
        public int characterLimit { get; set; }

        public bool isFocused { get; private set; }

        public string text
        {
            get => content;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit)
                {
                    v = v.Substring(0, characterLimit);
                }
                content = v;
            }
        }

        /// <summary>Takes the keyboard focus (and the selection), as a click or a selection does.</summary>
        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable())
            {
                return;
            }
            isFocused = true;
            originalText = content;
            allSelected = true;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>Drops the focus and raises onEndEdit with the text, as Unity does.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(content);
        }

        /// <summary>
        /// Host side: text typed on the keyboard into the focused field, replacing a selected
        /// text. Control characters are dropped and the character limit is kept.
        /// </summary>
        public void Append(string input)
        {
            if (!isFocused || input == null)
            {
                return;
            }
            if (allSelected && input.Length > 0)
            {
                content = "";
                allSelected = false;
            }
            foreach (char c in input)
            {
                if (characterLimit > 0 && content.Length >= characterLimit)
                {
                    break;
                }
                if (!char.IsControl(c))
                {
                    content += c;
                }
            }
        }

        internal override void OnSelect()
        {
            ActivateInputField();
        }

        internal override void OnDeselect()
        {
            DeactivateInputField();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        // Editing keys while focused, sent by the event system to its selected object (Unity's
        // OnUpdateSelected) before the scene's Updates read the keys: Escape cancels the edit (the
        // text from before the edit comes back), Backspace deletes the selected text or the last
        // character, Enter ends the edit once the scene's Updates have seen the field focused.
        internal void OnUpdateSelected()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (!isFocused)
            {
                return;
            }
            if (keyboard.backspaceKey.wasPressedThisFrame && content.Length > 0)
            {
                content = allSelected ? "" : content.Substring(0, content.Length - 1);
                allSelected = false;
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                content = originalText;
                DeactivateInputField();
            }
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                endEditPending = true;
            }
        }

        void LateUpdate()
        {
            if (endEditPending)
            {
                endEditPending = false;
                DeactivateInputField();
            }
        }
    }

    public class Mask : UIBehaviour
    {
    }
}
