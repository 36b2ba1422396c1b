/*
 * Lets the player rebind the left, right and attack keys for both players. Six KeyConfigHelper
 * entries tie each command to its button and label. Submitting on, or clicking, one of those
 * buttons starts a rebind: the selection is pinned to that button, and the next keyboard key
 * pressed is stored through InputManager.SetCommandKey, while cancel aborts. Labels are read back
 * from InputManager after every change. A shared delayInputTimer briefly blocks input after
 * opening the menu, after starting a rebind and after ending one.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using Footsies.FGNetworking;

namespace Footsies
{
    public class KeyConfigController : SubMenu
    {
        /// <summary>
        /// Links one command to the button that rebinds it and the label that shows its current
        /// key.
        /// </summary>
        public class KeyConfigHelper
        {
            public InputManager.Command command;
            public Button button;
            public Text text;

            public KeyConfigHelper(InputManager.Command c, Button b, Text t)
            {
                command = c;
                button  = b;
                text    = t;
            }
        }

        /// <summary>
        /// Filled in Awake in a fixed order. It is searched by button GameObject to find which
        /// command a selected button rebinds.
        /// </summary>
        private List<KeyConfigHelper> ConfigButtonList = new List<KeyConfigHelper>();

        [SerializeField]
        private Button P1LeftButton;
        [SerializeField]
        private Text   P1LeftText;

        [SerializeField]
        private Button P1RightButton;
        [SerializeField]
        private Text   P1RightText;

        [SerializeField]
        private Button P1AttackButton;
        [SerializeField]
        private Text   P1AttackText;

        [SerializeField]
        private Button P2LeftButton;
        [SerializeField]
        private Text   P2LeftText;

        [SerializeField]
        private Button P2RightButton;
        [SerializeField]
        private Text   P2RightText;

        [SerializeField]
        private Button P2AttackButton;
        [SerializeField]
        private Text   P2AttackText;

        [SerializeField]
        private Button ResetDefaultButton;
        [SerializeField]
        private Button ExitButton;



        private GameObject lastSelectedGameObject;
        private float delayInputTimer;

        /// <summary>
        /// Non-null only while waiting for a key, and holds the GameObject of the button being
        /// rebound.
        /// </summary>
        private GameObject configuringButton = null;

        private void Awake()
        {
            ConfigButtonList.Add(new KeyConfigHelper(InputManager.Command.p1Left,   P1LeftButton,   P1LeftText));
            ConfigButtonList.Add(new KeyConfigHelper(InputManager.Command.p1Right,  P1RightButton,  P1RightText));
            ConfigButtonList.Add(new KeyConfigHelper(InputManager.Command.p1Attack, P1AttackButton, P1AttackText));

            ConfigButtonList.Add(new KeyConfigHelper(InputManager.Command.p2Left,   P2LeftButton,   P2LeftText));
            ConfigButtonList.Add(new KeyConfigHelper(InputManager.Command.p2Right,  P2RightButton,  P2RightText));
            ConfigButtonList.Add(new KeyConfigHelper(InputManager.Command.p2Attack, P2AttackButton, P2AttackText));

            ExitButton.onClick.AddListener(() => { OnClickExitButton(); });
            ResetDefaultButton.onClick.AddListener(() => { ResetButtonToDefault(); });
            // All six buttons share one handler. StartConfiguring works out the target from the
            // EventSystem's current selection, not from which button raised the click.
            ConfigButtonList.ForEach(c => { c.button.onClick.AddListener(() => { StartConfiguring(); }); });
        }

        private void Destroy()
        {
            ExitButton.onClick.RemoveListener(() => { OnClickExitButton(); });
            ResetDefaultButton.onClick.RemoveListener(() => { ResetButtonToDefault(); });
            ConfigButtonList.ForEach(c => { c.button.onClick.RemoveListener(() => { StartConfiguring(); }); });
        }

        public override void StartMenu()
        {
            this.gameObject.SetActive(true);
            delayInputTimer = 0.25f;
            UpdateText();

            lastSelectedGameObject = P1LeftButton.gameObject;
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            // Drops any rebind left unfinished when the menu was last closed.
            configuringButton     = null;
        }

        void Update()
        {
            // During a rebind the selection is forced back to the button every frame, so
            // navigation cannot move focus away.
            if (configuringButton != null)
            {
                EventSystem.current.SetSelectedGameObject(configuringButton);
            }

            else if (EventSystem.current.currentSelectedGameObject == null)
            {
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }
            else
            {
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }

            CheckUpdateInput();
        }

        private void CheckUpdateInput()
        {
            // Runs before key capture, so the 0.1 second delay from StartConfiguring stops the
            // press that opened the rebind from being read as the new key.
            if (delayInputTimer > 0)
            {
                delayInputTimer -= Time.deltaTime;
                if (delayInputTimer > 0)
                {
                    return;
                }
            }

            if (configuringButton != null)
            {
                // A press reported as cancel ends the rebind without changing the binding.
                if (Singleton<InputManager>.Instance.IsCancelPressed())
                {
                    EndConfiguring();
                    return;
                }

                // Scans every keyboard key, and the first one in allKeys order pressed this frame
                // becomes the binding.
                ReadOnlyArray<KeyControl> allKeys = Keyboard.current.allKeys;
                for (int i = 0; i < allKeys.Count; i++)
                {
                    if (allKeys[i].wasPressedThisFrame)
                    {
                        // If no entry matches, configuring still ends and no binding changes.
                        KeyConfigHelper targetConfig = ConfigButtonList.Find(c => c.button.gameObject == configuringButton);
                        if (targetConfig != null)
                        {
                            Singleton<InputManager>.Instance.SetCommandKey(targetConfig.command, allKeys[i].keyCode);
                        }

                        EndConfiguring();
                        return;
                    }
                }

                return;
            }

            if (Singleton<InputManager>.Instance.IsCancelPressed())
            {
                CloseMenu();
                return;
            }

            bool submitPressed = Singleton<InputManager>.Instance.IsSubmitPressed();

            if (lastSelectedGameObject == ExitButton.gameObject && submitPressed)
            {
                CloseMenu();
                return;
            }

            if (lastSelectedGameObject == ResetDefaultButton.gameObject && submitPressed)
            {
                ResetButtonToDefault();
                return;
            }

            // Submit on any other selection starts a rebind, and StartConfiguring backs out if the
            // selection is not one of the six buttons.
            if (submitPressed)
            {
                StartConfiguring();
            }
        }

        private void UpdateText()
        {
            // Each label shows the ToString of the value GetCommandKey returns for its command.
            P1LeftText.  text = Singleton<InputManager>.Instance.GetCommandKey(InputManager.Command.p1Left).ToString();
            P1RightText. text = Singleton<InputManager>.Instance.GetCommandKey(InputManager.Command.p1Right).ToString();
            P1AttackText.text = Singleton<InputManager>.Instance.GetCommandKey(InputManager.Command.p1Attack).ToString();

            P2LeftText.  text = Singleton<InputManager>.Instance.GetCommandKey(InputManager.Command.p2Left).ToString();
            P2RightText. text = Singleton<InputManager>.Instance.GetCommandKey(InputManager.Command.p2Right).ToString();
            P2AttackText.text = Singleton<InputManager>.Instance.GetCommandKey(InputManager.Command.p2Attack).ToString();
        }

        private void StartConfiguring()
        {
            if (delayInputTimer > 0)
            {
                return;
            }

            if (configuringButton != null)
            {
                return;
            }

            // The current selection, not the clicked button, decides which command is rebound.
            configuringButton = EventSystem.current.currentSelectedGameObject;

            KeyConfigHelper targetConfig = ConfigButtonList.Find(c => c.button.gameObject == configuringButton);
            if (targetConfig == null)
            {
                configuringButton = null;
                return;
            }

            // Blanks the label as a placeholder while waiting for a key.
            targetConfig.text.text = "[          ]";
            delayInputTimer = 0.1f;
        }

        private void EndConfiguring()
        {
            configuringButton = null;
            UpdateText();
            // Blocks input for 0.2 seconds so the key just bound, or cancel, is not handled again
            // as menu input.
            delayInputTimer = 0.2f;
        }

        private void OnClickExitButton()
        {
            CloseMenu();
        }

        private void ResetButtonToDefault()
        {
            // InputManager restores the defaults, then the labels are refreshed to show them.
            Singleton<InputManager>.Instance.SetDefaultCommandKey();
            UpdateText();
        }
    }
}
