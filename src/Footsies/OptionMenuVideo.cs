/*
 * Runs a video options submenu where the player changes resolution, fullscreen, vsync and the
 * color palette with left/right input or by touching arrow images. Each frame, Update keeps an
 * event-system selection alive. CheckUpdateInput then applies at most one change, and UpdateText
 * redraws every value from the managers. A shared delayInputTimer throttles changes and shows the
 * pressed arrow's confirm sprite until the delay runs out. StartMenu records the palette to fall
 * back to, and CloseMenu restores it if the player leaves while on a palette above the current
 * maximum.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Footsies
{
    public class OptionMenuVideo : SubMenu
    {
        #region Properties
        #region member variables
        /// <summary>
        /// Each option row pairs a selectable Button with a value Text and left/right arrow Images.
        /// Awake reads a TouchDetector from each arrow Image.
        /// </summary>
        [SerializeField] Button ResolutionButton;
        [SerializeField] Text ResolutionText;
        [SerializeField] Image ResolutionLeft;
        [SerializeField] Image ResolutionRight;

        [SerializeField] Button FullScreenButton;
        [SerializeField] Text FullScreenText;
        [SerializeField] Image FullScreenLeft;
        [SerializeField] Image FullScreenRight;

        [SerializeField] Button VsyncButton;
        [SerializeField] Text VsyncText;
        [SerializeField] Image VsyncLeft;
        [SerializeField] Image VsyncRight;

        [SerializeField] Button DarkThemeButton;
        [SerializeField] Text DarkThemeText;
        [SerializeField] Image DarkThemeLeft;
        [SerializeField] Image DarkThemeRight;

        [SerializeField] Button ExitButton;
        /// <summary>
        /// Normal and pressed arrow sprites. The confirm sprite stays on the arrow while
        /// delayInputTimer runs after a change, and all arrows go back to the normal sprites once
        /// the timer expires.
        /// </summary>
        [SerializeField] Sprite LeftSprite;
        [SerializeField] Sprite LeftConfirmSprite;
        [SerializeField] Sprite RightSprite;
        [SerializeField] Sprite RightConfirmSprite;

        /// <summary>
        /// Last object the event system had selected. It is used to restore the selection when a
        /// mouse click leaves nothing selected, and to decide which row left/right input applies
        /// to.
        /// </summary>
        GameObject lastSelectedGameObject;

        /// <summary>
        /// Seconds of lockout after a change. Resolution and fullscreen use 0.5; vsync and palette
        /// use 0.2, so those step faster when input is held.
        /// </summary>
        readonly float INPUT_REPEAT_DELAY = 0.5f;
        readonly float INPUT_REPEAT_DELAY_COLOR = 0.2f;
        float delayInputTimer;

        TouchDetector resolutionTouchLeft;
        TouchDetector resolutionTouchRight;
        TouchDetector fullScreenTouchLeft;
        TouchDetector fullScreenTouchRight;
        TouchDetector vsyncTouchLeft;
        TouchDetector vsyncTouchRight;
        TouchDetector darkThemeTouchLeft;
        TouchDetector darkThemeTouchRight;
        #endregion

        /// <summary>
        /// Palette number the menu falls back to on close. UpdateText refreshes it only while the
        /// current palette is within currentMaxColorPallette.
        /// </summary>
        int lastColorPallete = 0;
        #endregion

        #region Methods
        /// <summary>
        /// Every arrow Image must be assigned and carry a TouchDetector, because CheckUpdateInput
        /// reads isClicking from all eight detectors without null checks.
        /// </summary>
        private void Awake()
        {
            resolutionTouchLeft = ResolutionLeft.GetComponent<TouchDetector>();
            resolutionTouchRight = ResolutionRight.GetComponent<TouchDetector>();
            fullScreenTouchLeft = FullScreenLeft.GetComponent<TouchDetector>();
            fullScreenTouchRight = FullScreenRight.GetComponent<TouchDetector>();
            vsyncTouchLeft = VsyncLeft.GetComponent<TouchDetector>();
            vsyncTouchRight = VsyncRight.GetComponent<TouchDetector>();
            darkThemeTouchLeft = DarkThemeLeft.GetComponent<TouchDetector>();
            darkThemeTouchRight = DarkThemeRight.GetComponent<TouchDetector>();

            // The listener is removed again in OnDestroy.
            ExitButton.onClick.AddListener(OnClickExitButton);
        }

        private void OnDestroy()
        {
            ExitButton.onClick.RemoveListener(OnClickExitButton);
        }

        private void Update()
        {
            // Clicking empty space clears the selection. Putting the remembered object back keeps
            // keyboard and pad navigation working, and keeps the row checks in CheckUpdateInput
            // pointing at a real row.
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

            // Input is handled before UpdateText, so a change made this frame already shows in the
            // texts.
            CheckUpdateInput();

            // game UI text refresh
            UpdateText();
        }

        /// <summary>
        /// Activates the menu and blocks input for 0.25 seconds, so the press that opened it does
        /// not also change an option. The cursor starts on the resolution row.
        /// </summary>
        public override void StartMenu()
        {
            gameObject.SetActive(true);

            // delay input
            delayInputTimer = 0.25f;

            UpdateText();

            // The palette on entry becomes the fallback that CloseMenu can restore.
            lastColorPallete = Singleton<GameManager>.Instance.colorPaletteNum;
            lastSelectedGameObject = ResolutionButton.gameObject;
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }

        public override void CloseMenu()
        {
            base.CloseMenu();

            // Example: the player enters on palette 3 and steps right to 4 while
            // currentMaxColorPallette is 3. UpdateText shows "X4X" and leaves lastColorPallete at
            // 3, so closing calls ChangeColorPaletteNum(3).
            if(lastColorPallete != Singleton<GameManager>.Instance.colorPaletteNum)
                Singleton<GameManager>.Instance.ChangeColorPaletteNum(lastColorPallete);
        }

        private void CheckUpdateInput()
        {
            // While the timer runs, nothing else is read. On the frame it reaches zero, all arrows
            // return to their normal sprites and input processing continues in that same frame.
            if(delayInputTimer > 0)
            {
                delayInputTimer -= Time.deltaTime;
                if(delayInputTimer <= 0)
                {
                    ResolutionLeft.sprite = LeftSprite;
                    ResolutionRight.sprite = RightSprite;
                    FullScreenLeft.sprite = LeftSprite;
                    FullScreenRight.sprite = RightSprite;
                    VsyncLeft.sprite = LeftSprite;
                    VsyncRight.sprite = RightSprite;
                    DarkThemeLeft.sprite = LeftSprite;
                    DarkThemeRight.sprite = RightSprite;
                }
                else
                    return;
            }

            // check cancel button to close
            if (Singleton<InputManager>.Instance.IsCancelPressed())
            {
                CloseMenu();

                return;
            }


            bool inputLeft = Singleton<InputManager>.Instance.IsUILeftPressed();
            bool inputRight = Singleton<InputManager>.Instance.IsUIRightPressed();
            bool submit = Singleton<InputManager>.Instance.IsSubmitPressed();

            // Submit on the exit row closes the menu the same way cancel does; submit on any other
            // row is ignored.
            if (lastSelectedGameObject == ExitButton.gameObject && submit)
            {
                CloseMenu();

                return;
            }

            // resolution button
            if(ResolutionButton != null && lastSelectedGameObject == ResolutionButton.gameObject && (inputLeft || inputRight) || resolutionTouchLeft.isClicking || resolutionTouchRight.isClicking)
            {
                // Left takes priority when both directions are active. ChangeResolution gets false
                // for left and true for right.
                if (inputLeft || resolutionTouchLeft.isClicking)
                {
                    Singleton<ResolutionManager>.Instance.ChangeResolution(false);

                    ResolutionLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
                else if(inputRight || resolutionTouchRight.isClicking)
                {
                    Singleton<ResolutionManager>.Instance.ChangeResolution(true);

                    ResolutionRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }

                return;
            }

            // fullscreen button
            if(FullScreenButton != null && lastSelectedGameObject == FullScreenButton.gameObject && (inputLeft || inputRight) || fullScreenTouchLeft.isClicking || fullScreenTouchRight.isClicking)
            {
                // Both arrows call the same toggle; only the highlighted arrow sprite differs.
                if (inputLeft || fullScreenTouchLeft.isClicking)
                {
                    Singleton<ResolutionManager>.Instance.ToggleFullscreen();

                    FullScreenLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
                else if(inputRight || fullScreenTouchRight.isClicking)
                {
                    Singleton<ResolutionManager>.Instance.ToggleFullscreen();

                    FullScreenRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }

                return;
            }

            // vsync button
            if(lastSelectedGameObject == VsyncButton.gameObject && (inputLeft || inputRight) || vsyncTouchLeft.isClicking || vsyncTouchRight.isClicking)
            {
                // Both arrows toggle vsync, with the shorter 0.2 second lockout.
                if (inputLeft || vsyncTouchLeft.isClicking)
                {
                    Singleton<GameManager>.Instance.ToggleOptionVsync();

                    VsyncLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY_COLOR;
                }
                else if(inputRight || vsyncTouchRight.isClicking)
                {
                    Singleton<GameManager>.Instance.ToggleOptionVsync();

                    VsyncRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY_COLOR;
                }

                return;
            }

            // color button
            if(lastSelectedGameObject == DarkThemeButton.gameObject && (inputLeft || inputRight) || darkThemeTouchLeft.isClicking || darkThemeTouchRight.isClicking)
            {
                // ChangeColorPaletteNum gets false for left and true for right. The new number may
                // exceed currentMaxColorPallette, which UpdateText marks with X's and CloseMenu
                // undoes.
                if (inputLeft || darkThemeTouchLeft.isClicking)
                {
                    Singleton<GameManager>.Instance.ChangeColorPaletteNum(false);

                    DarkThemeLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY_COLOR;
                }
                else if(inputRight || darkThemeTouchRight.isClicking)
                {
                    Singleton<GameManager>.Instance.ChangeColorPaletteNum(true);

                    DarkThemeRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY_COLOR;
                }
                return;
            }

        }

        /// <summary>
        /// Reads each value from its source on every call instead of caching it. Unassigned value
        /// texts are skipped, except the palette text, which is always written.
        /// </summary>
        private void UpdateText()
        {
            if(ResolutionText != null)
            {
                ResolutionText.text = Singleton<ResolutionManager>.Instance.getResolutionText();
            }

            if(FullScreenText != null)
            {
                FullScreenText.text = Screen.fullScreen ? "ON" : "OFF";
            }

            if(VsyncText != null)
            {
                VsyncText.text = Singleton<GameManager>.Instance.isOptionVsyncOn ? "ON" : "OFF";
            }

            // Example: with palette 5 and a maximum of 4, the text becomes "X5X" and the fallback
            // stays unchanged. With palette 2, the text is "2" and 2 becomes the new fallback.
            if (Singleton<GameManager>.Instance.colorPaletteNum > Singleton<GameManager>.Instance.currentMaxColorPallette)
            {
                DarkThemeText.text = "X" + Singleton<GameManager>.Instance.colorPaletteNum.ToString() + "X";
            }
            else
            {
                DarkThemeText.text = Singleton<GameManager>.Instance.colorPaletteNum.ToString();
                lastColorPallete = Singleton<GameManager>.Instance.colorPaletteNum;
            }
        }

        /// <summary>
        /// Ignores pointer clicks on Exit during the lockout, matching the delay CheckUpdateInput
        /// applies to keys and touches.
        /// </summary>
        private void OnClickExitButton()
        {
            if (delayInputTimer > 0)
                return;

            CloseMenu();
        }

        #endregion
    }
}
