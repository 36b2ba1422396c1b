/*
 * Runs the top-level options menu, whose buttons open the game, video, audio and key-config
 * sub-menus, and stays inactive while any of those is open. Input arrives two ways: button clicks
 * wired in Awake and InputManager presses polled each frame in CheckUpdateInput. Both paths go
 * through the same guard methods, which require that no sub-menu is open and that the input delay
 * has run out. When a sub-menu closes, its close handler restarts the delay and puts keyboard
 * focus back on the button that opened it. Update keeps lastSelectedGameObject in step with the
 * EventSystem and restores focus from it whenever the EventSystem has nothing selected.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies {

    public class OptionController : SubMenu {
        [SerializeField]
        Button OptionVideoButton;
        [SerializeField]
        OptionMenuVideo OptionVideoController;

        [SerializeField]
        Button OptionAudioButton;
        [SerializeField]
        OptionMenuAudio OptionAudioController;

        [SerializeField]
        Button OptionGameButton;
        [SerializeField]
        OptionMenuGame OptionGameController;

        [SerializeField]
        Button KeyConfigButton;
        [SerializeField]
        KeyConfigController KeyConfigController;
        [SerializeField]
        TouchButtonConfigController TouchButtonConfigController;

        [SerializeField]
        Button DiscordButton;
        [SerializeField]
        Button ExitButton;

        [SerializeField]
        Sprite LeftSprite;
        [SerializeField]
        Sprite LeftConfirmSprite;
        [SerializeField]
        Sprite RightSprite;
        [SerializeField]
        Sprite RightConfirmSprite;

        /// <summary>
        /// Remembers the focused UI object for two uses: Update restores focus from it when the
        /// EventSystem selection becomes null, and CheckUpdateInput uses it to decide which button
        /// a submit press applies to.
        /// </summary>
        GameObject lastSelectedGameObject;

        /// <summary>
        /// Seconds left before input is accepted again. Any value of 0 or less means input is open,
        /// and every Start and OnClick method checks it.
        /// </summary>
        float delayInputTimer = 0;
        /// <summary>
        /// With roughly 60 frames per second, 0.25 s blocks input for about 15 frames.
        /// </summary>
        readonly float INPUT_REPEAT_DELAY = 0.25f;

        /// <summary>
        /// Awake fills this list with the five sub-menus. IsSubMenuOpened scans it, so a sub-menu
        /// missing from the list would not block this menu while it is open.
        /// </summary>
        List<SubMenu> subMenuList = new List<SubMenu>();

        void Awake() {
            subMenuList.Add(KeyConfigController);
            subMenuList.Add(TouchButtonConfigController);
            subMenuList.Add(OptionGameController);
            subMenuList.Add(OptionVideoController);
            subMenuList.Add(OptionAudioController);

            // Clicks route through the same guarded methods as polled input, so a mouse or touch
            // click is also ignored while a sub-menu is open or the delay is running.
            ExitButton.onClick.AddListener(OnClickExitButton);
            KeyConfigButton.onClick.AddListener(StartKeyConfig);
            OptionGameButton.onClick.AddListener(StartOptionGame);
            OptionVideoButton.onClick.AddListener(StartOptionVideo);
            OptionAudioButton.onClick.AddListener(StartOptionAudio);
            DiscordButton.onClick.AddListener(OnClickDiscordButton);

            // Each close handler does three things: it restarts the delay, records the button that
            // opened the sub-menu, and focuses that button.
            KeyConfigController.OnCloseHandler += delegate {
                delayInputTimer = INPUT_REPEAT_DELAY;

                lastSelectedGameObject = KeyConfigButton.gameObject;
                // SetSelectedGameObject ignores a call that passes the object already selected.
                // Clearing the selection first makes the button get a fresh deselect and select
                // cycle even if it was still marked selected.
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            };

            TouchButtonConfigController.OnCloseHandler += delegate {
                delayInputTimer = INPUT_REPEAT_DELAY;

                // This menu has no button of its own for touch button config, so focus returns to
                // KeyConfigButton when that sub-menu closes.
                lastSelectedGameObject = KeyConfigButton.gameObject;
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            };

            OptionGameController.OnCloseHandler += delegate {
                delayInputTimer = INPUT_REPEAT_DELAY;

                lastSelectedGameObject = OptionGameButton.gameObject;
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            };

            OptionVideoController.OnCloseHandler += delegate {
                delayInputTimer = INPUT_REPEAT_DELAY;

                lastSelectedGameObject = OptionVideoButton.gameObject;
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            };

            OptionAudioController.OnCloseHandler += delegate {
                delayInputTimer = INPUT_REPEAT_DELAY;

                lastSelectedGameObject = OptionAudioButton.gameObject;
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            };
        }
        /// <summary>
        /// Removes only the click listeners added in Awake.
        /// </summary>
        void OnDestroy() {
            ExitButton.onClick.RemoveListener(OnClickExitButton);
            KeyConfigButton.onClick.RemoveListener(StartKeyConfig);
            OptionGameButton.onClick.RemoveListener(StartOptionGame);
            OptionVideoButton.onClick.RemoveListener(StartOptionVideo);
            OptionAudioButton.onClick.RemoveListener(StartOptionAudio);
            DiscordButton.onClick.RemoveListener(OnClickDiscordButton);
        }

        void Update() {
            // Focus becomes null, for example after a click on empty space. In that case the last
            // remembered object is selected again, so keyboard and gamepad navigation always has a
            // starting point.
            if (EventSystem.current.currentSelectedGameObject == null) {
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            } else {
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }

            // Input is handled before the labels are refreshed, so a change made this frame shows
            // at once.
            CheckUpdateInput();
            UpdateText();
        }
        /// <summary>
        /// The delay is started on opening so that a press registered on the opening frame is not
        /// also acted on here. Focus starts on the game options button.
        /// </summary>
        public override void StartMenu() {
            gameObject.SetActive(true);

            delayInputTimer = INPUT_REPEAT_DELAY;

            UpdateText();

            lastSelectedGameObject = OptionGameButton.gameObject;
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }

        /// <summary>
        /// The delay is counted down only while no sub-menu is open, and restarts in full when a
        /// sub-menu closes.
        /// </summary>
        void CheckUpdateInput() {
            if (IsSubMenuOpened()) {
                return;
            }

            if (delayInputTimer > 0) {
                delayInputTimer -= Time.deltaTime;
                // The empty branch is deliberate. On the frame the timer reaches zero, control
                // falls through and input is read in that same frame instead of the next.
                if (delayInputTimer <= 0) {
                } else {
                    return;
                }
            }

            // Cancel closes the whole options menu whatever is selected, and it is checked before
            // submit.
            if (InputManager.Instance.IsCancelPressed()) {
                CloseMenu();
                return;
            }

            bool isLeft = InputManager.Instance.IsUILeftPressed();
            bool isRight = InputManager.Instance.IsUIRightPressed();
            bool isSubmit = InputManager.Instance.IsSubmitPressed();

            // The exit and link branches return at once. The four sub-menu branches below are
            // exclusive, so at most one sub-menu opens per frame.
            if ((lastSelectedGameObject == ExitButton.gameObject) && isSubmit) {
                OnClickExitButton();
                return;
            }

            if ((lastSelectedGameObject == DiscordButton.gameObject) && isSubmit) {
                OnClickDiscordButton();
                return;
            }

            // Both guards in the Start methods already hold at this point, so they pass through to
            // opening the sub-menu.
            if ((lastSelectedGameObject == KeyConfigButton.gameObject) && isSubmit) {
                StartKeyConfig();
            }
            else if ((lastSelectedGameObject == OptionGameButton.gameObject) && isSubmit) {
                StartOptionGame();
            }
            else if ((lastSelectedGameObject == OptionVideoButton.gameObject) && isSubmit) {
                StartOptionVideo();
            }
            else if ((lastSelectedGameObject == OptionAudioButton.gameObject) && isSubmit) {
                StartOptionAudio();
            }
        }

        void UpdateText() {

        }

        /// <summary>
        /// The two guards are shared by every click target, so this menu cannot close while a
        /// sub-menu is open or during the delay.
        /// </summary>
        void OnClickExitButton() {
            if (IsSubMenuOpened()) {
                return;
            }

            if (delayInputTimer > 0) {
                return;
            }

            CloseMenu();
        }

        void OnClickDiscordButton() {
            if (IsSubMenuOpened()) {
                return;
            }

            if (delayInputTimer > 0) {
                return;
            }

            // The delay is restarted after opening the link, so another submit or click within
            // 0.25 s does nothing.
            Application.OpenURL("https://discord.com/invite/EXAMPLE");
            delayInputTimer = INPUT_REPEAT_DELAY;
        }

        /// <summary>
        /// When the sub-menu reports isOpen, IsSubMenuOpened makes this menu ignore all input until
        /// that sub-menu's close handler runs.
        /// </summary>
        void StartOptionGame() {
            if (IsSubMenuOpened()) {
                return;
            }

            if (delayInputTimer > 0) {
                return;
            }

            if (OptionGameController != null) {
                OptionGameController.StartMenu();
            }
        }

        void StartOptionVideo() {
            if (IsSubMenuOpened()) {
                return;
            }

            if (delayInputTimer > 0) {
                return;
            }

            if (OptionVideoController != null) {
                OptionVideoController.StartMenu();
            }
        }

        void StartOptionAudio() {
            if (IsSubMenuOpened()) {
                return;
            }

            if (delayInputTimer > 0) {
                return;
            }

            if (OptionAudioController != null) {
                OptionAudioController.StartMenu();
            }
        }

        void StartKeyConfig() {
            if (IsSubMenuOpened()) {
                return;
            }

            if (delayInputTimer > 0) {
                return;
            }

            if (KeyConfigController != null) {
                KeyConfigController.StartMenu();
            }
        }

        /// <summary>
        /// Returns true as soon as any listed sub-menu has isOpen set, and returns false for an
        /// empty list.
        /// </summary>
        bool IsSubMenuOpened() {
            foreach (SubMenu item in subMenuList) {
                if (item.isOpen) {
                    return true;
                }
            }

            return false;
        }
    }

}
