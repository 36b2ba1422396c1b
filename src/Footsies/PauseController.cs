/*
 * Controls the pause menu and the two submenus it can open, the command list and training options.
 * isPause reports paused while the menu itself or either submenu is active. Opening a submenu
 * hides the pause panel. Closing it calls NotifyCommandListClosed or, through OnCloseHandler,
 * NotifyTrainingOptionClosed; these show the panel again, restore the cursor and restart a 0.25
 * second input delay. StopPause refuses to act during that delay or while a submenu is open, and
 * the two open methods also wait out the delay.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Footsies
{
    public class PauseController : MonoBehaviour
    {
        [SerializeField] GameObject firstSelectedObject;
        [SerializeField] CommandListController commandListObject = null;
        [SerializeField] TrainingModeOptionController trainingOptionController = null;

        /// <summary>
        /// False when no command list is assigned, so an unassigned submenu never counts as open.
        /// </summary>
        public bool isCommandListOpen
        {
            get
            {
                if (commandListObject == null)
                    return false;

                return commandListObject.gameObject.activeSelf;
            }
        }

        public bool isTrainingOptionOpen
        {
            get
            {
                if (trainingOptionController == null)
                    return false;

                return trainingOptionController.gameObject.activeSelf;
            }
        }

        public bool isPause
        {
            get
            {
                if(isCommandListOpen)
                    return true;

                if(isTrainingOptionOpen)
                    return true;

                return gameObject.activeSelf;
            }
        }

        /// <summary>
        /// Counts down in Update. While it is positive, StopPause, OpenCommandList and
        /// OpenTrainingOptions do nothing.
        /// </summary>
        float delayInputTimer = 0f;

        private EventSystem eventSystem;
        private Image pausePanel;

        GameObject lastSelectedGameObject;

        void Awake()
        {
            eventSystem = gameObject.GetComponentInChildren<EventSystem>();
            // The first Image found on this object or its children. It is hidden while a submenu
            // is open and shown again when one reports closing.
            pausePanel = gameObject.GetComponentInChildren<Image>();

            // subscribe to training option close event
            if (trainingOptionController != null)
            {
                trainingOptionController.OnCloseHandler += NotifyTrainingOptionClosed;
            }
        }

        void OnDestroy()
        {
            if (trainingOptionController != null)
            {
                trainingOptionController.OnCloseHandler -= NotifyTrainingOptionClosed;
            }
        }

        private void Update()
        {
            // cursor reappear at last selected item
            if (!isCommandListOpen && !isTrainingOptionOpen)
            {
                if (EventSystem.current.currentSelectedGameObject == null)
                {
                    // not select = mouse selects
                    // previous selectedGO = mouse click/release on this go
                    EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
                }
                else
                {
                    // mouse selecting
                    lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
                }
            }

            if (delayInputTimer > 0f)
            {
                delayInputTimer -= Time.deltaTime;
            }

            // Both cancel and pause try to close the menu; StopPause decides whether that is
            // allowed right now.
            if (Singleton<InputManager>.Instance.IsCancelPressed() || Singleton<InputManager>.Instance.IsPausePressed())
            {
                StopPause();
            }
        }

        /// <summary>
        /// Blocks closing and opening submenus for 0.25 seconds, so the press that paused the game
        /// does not immediately unpause it.
        /// </summary>
        public void StartPause()
        {
            gameObject.SetActive(true);

            // delay input
            delayInputTimer = 0.25f;

            // cursor reset
            EventSystem.current.SetSelectedGameObject(null);
            // Clearing the selection first makes the event system treat firstSelectedObject as a
            // fresh selection, even if it was already selected.
            EventSystem.current.SetSelectedGameObject(firstSelectedObject);
            lastSelectedGameObject = firstSelectedObject;
        }

        public void StopPause()
        {
            if(delayInputTimer > 0f)
                return;
            
            if(isCommandListOpen)
                return;
            
            if(isTrainingOptionOpen)
                return;
            
            gameObject.SetActive(false);
        }

        public void OpenCommandList()
        {
            if(delayInputTimer > 0f)
                return;

            if(commandListObject != null)
            {
                pausePanel.gameObject.SetActive(false);
                commandListObject.OpenCommandList(this);
            }
        }

        public void OpenTrainingOptions()
        {
            if(delayInputTimer > 0f)
                return;

            if(trainingOptionController != null)
            {
                pausePanel.gameObject.SetActive(false);
                trainingOptionController.StartMenu();
            }
        }

        /// <summary>
        /// Restores the pause panel and the cursor remembered before the submenu opened. The 0.25
        /// second delay keeps the input that closed the submenu from closing the pause menu or
        /// reopening a submenu.
        /// </summary>
        public void NotifyCommandListClosed()
        {
            pausePanel.gameObject.SetActive(true);

            // delay input
            delayInputTimer = 0.25f;

            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }

        public void NotifyTrainingOptionClosed()
        {
            pausePanel.gameObject.SetActive(true);

            // delay input
            delayInputTimer = 0.25f;

            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }
    }
}
