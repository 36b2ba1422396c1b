/*
 * Gives each pause menu entry its behaviour, chosen by the action field. InvokeAction forwards
 * resume and submenu actions to the PauseController found above this object, flips display flags
 * on GameManager for the toggle entries, and leaves the match for Exit. Toggle entries also react
 * to left or right while selected. Exit needs two invocations, and its confirmation is dropped
 * once the selection moves elsewhere. Pointer enter and down move the event-system selection onto
 * the entry, so mouse and pad share one cursor.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Footsies
{
    public class PauseUIEventAction : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        public enum Action
        {
            Resume,
            CommandList,
            Hitbox,
            FrameAdv,
            Input,
            Exit,
            TrainingOptions,
            None,
        }

        public Action action;
        /// <summary>
        /// Each label is padded to 14 characters so the ON/OFF suffixes line up in one column
        /// across entries.
        /// </summary>
        private readonly string TEXT_HITBOX = "HITBOX        ";
        private readonly string TEXT_FRAME_ADV = "FRAME ADV     ";
        private readonly string TEXT_INPUT_DISP = "INPUT         ";
        private readonly string TEXT_ON = "<ON>";
        private readonly string TEXT_OFF = "<OFF>";

        private readonly string TEXT_EXIT = "EXIT";
        private readonly string TEXT_EXIT_CONFIRM = "EXIT     <ARE YOU SURE?>";

        /// <summary>
        /// Set by the first Exit invocation. The second invocation loads a scene, and moving the
        /// selection off the entry clears the flag.
        /// </summary>
        private bool isExitConfirming = false;
        private PauseController pauseController;

        private void Awake()
        {
            // The search starts at the parent and goes upward. If no controller is found it stays
            // null, which the resume and submenu cases check.
            pauseController = gameObject.transform.parent.GetComponentInParent<PauseController>();
            // Sets the initial label so it matches the current GameManager flags.
            updateText();
        }

        private void Update()
        {
            // exit confirm cancel
            if(action == Action.Exit)
            {
                // Once the selection leaves the Exit entry, the pending confirmation is cancelled
                // and the plain label comes back.
                if(isExitConfirming)
                {
                    if(EventSystem.current.currentSelectedGameObject != gameObject)
                    {
                        isExitConfirming = false;
                        updateText();
                    }
                }
            }

            // hitbox
            // frameadv
            // input
            if(action == Action.FrameAdv ||
            action == Action.Hitbox ||
            action == Action.Input)
            {
                // Left and right both just flip the flag; the direction does not matter.
                if(EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    if(Singleton<InputManager>.Instance.IsUILeftPressed() ||
                    Singleton<InputManager>.Instance.IsUIRightPressed())
                    {
                        InvokeAction();
                    }
                }
            }
        }

        public void InvokeAction()
        {
            switch (action)
            {
                case Action.Resume:
                    if(pauseController != null)
                        pauseController.StopPause();

                    return;

                case Action.CommandList:
                    if(pauseController != null)
                        pauseController.OpenCommandList();

                    return;

                case Action.TrainingOptions:
                    if(pauseController != null)
                        pauseController.OpenTrainingOptions();

                    return;

                case Action.Hitbox:
                    toggleHitbox();

                    return;

                case Action.FrameAdv:
                    toggleFrameAdv();

                    return;
                    
                 case Action.Input:
                    toggleInputDisp();

                    return;

                case Action.Exit:
                    // Example: the first invocation changes the label to "EXIT     <ARE YOU
                    // SURE?>". The second loads the online lobby during an online match or the
                    // title scene otherwise, then plays the select sound.
                    if(!isExitConfirming)
                    {
                        isExitConfirming = true;
                        updateText();
                        return;
                    }
                    else
                    {
                        if (Singleton<GameManager>.Instance.isOnlineVs)
                        {
                            Singleton<GameManager>.Instance.LoadOnlineLobbyScene();
                        }
                        else
                        {
                            Singleton<GameManager>.Instance.LoadTitleScene();
                        }
                            
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                    }
                    
                    return;

                default:
                    return;
            }
        }

        private void toggleHitbox()
        {
            // Only the GameManager flag and this entry's label change here.
            Singleton<GameManager>.Instance.isEnableHitbox = !Singleton<GameManager>.Instance.isEnableHitbox;

            updateText();
        }

        private void toggleFrameAdv()
        {
            Singleton<GameManager>.Instance.isEnableFrameAdv = !Singleton<GameManager>.Instance.isEnableFrameAdv;

            updateText();
        }

        private void toggleInputDisp()
        {
            Singleton<GameManager>.Instance.isEnableInputDisplay = !Singleton<GameManager>.Instance.isEnableInputDisplay;

            updateText();
        }

        /// <summary>
        /// Only the Hitbox, FrameAdv, Input and Exit entries have their labels rewritten; other
        /// entries keep their scene text. The Text is looked up on this object or its children each
        /// time.
        /// </summary>
        private void updateText()
        {
            if(action == Action.Hitbox)
            {
                Text txt = gameObject.GetComponentInChildren<Text>();
                if(txt != null)
                {
                    txt.text = TEXT_HITBOX + (Singleton<GameManager>.Instance.isEnableHitbox ? TEXT_ON : TEXT_OFF);
                }
            }
            else if(action == Action.FrameAdv)
            {
                Text txt = gameObject.GetComponentInChildren<Text>();
                if(txt != null)
                {
                    txt.text = TEXT_FRAME_ADV + (Singleton<GameManager>.Instance.isEnableFrameAdv ? TEXT_ON : TEXT_OFF);
                }
            }
            else if(action == Action.Input)
            {
                Text txt = gameObject.GetComponentInChildren<Text>();
                if(txt != null)
                {
                    txt.text = TEXT_INPUT_DISP + (Singleton<GameManager>.Instance.isEnableInputDisplay ? TEXT_ON : TEXT_OFF);
                }
            }
            else if(action == Action.Exit)
            {
                Text txt = gameObject.GetComponentInChildren<Text>();
                if(txt != null)
                {
                    txt.text = (isExitConfirming ? TEXT_EXIT_CONFIRM : TEXT_EXIT);
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover selects the entry. If an Exit entry was awaiting confirmation, its next Update
            // sees it lost the selection and resets it.
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            
        }
    }
}
