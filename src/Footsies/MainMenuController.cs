/*
 * Drives a carousel-style main menu. Awake builds the ordered entry list and registers the
 * sub-menus. Each Update handles a pending startup lobby invite, refreshes the pad-connection
 * icons, reads input and then advances the slide animation. Left and right move the selection
 * index kept on GameManager and start a half-second slide between the old and new entry sprites.
 * Submit acts on the selected entry's type, sometimes routing through pad assignment first. Input
 * is ignored while any sub-menu reports isOpen, while the repeat delay counts down and while a
 * slide is playing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// The declaration order here is not the display order; the carousel order comes from the
        /// list built in Awake.
        /// </summary>
        public enum MainMenuType
        {
            VsPL,
            VsCPU,
            VsOnline,
            Training,
            Options,
            Exit,
            Arcade,
            Customize,
        }
        /// <summary>
        /// Pairs a menu entry's type with the sprite shown while that entry is selected.
        /// </summary>
        public class MenuData
        {
            public Sprite sprite;
            public MainMenuType type;

            public MenuData(MainMenuType menuType, Sprite menuSprite)
            {
                this.type = menuType;
                this.sprite = menuSprite;
            }
        }

        /// <summary>
        /// Most of these sub-menu references are null-checked before StartMenu is called, so a
        /// scene may leave some unassigned.
        /// </summary>
        [SerializeField] OptionController optionController;
        [SerializeField] OptionController optionControllerMobile;
        [SerializeField] ButtonCheckController buttonCheckController;
        [SerializeField] TrainingMenuController trainingMenuController;
        [SerializeField] OnlineMenuController onlineMenuController;
        [SerializeField] VersusCPUMenuController versusCPUController;
        [SerializeField] PadAssignController padAssignController;
        /// <summary>
        /// One icon per pad slot, shown only while the pad with the same index is connected;
        /// entries may be null.
        /// </summary>
        [SerializeField] List<Image> controllerImageList = new();

        [SerializeField] private Sprite menuSpriteLeft;
        [SerializeField] private Sprite menuSpriteLeftPressed;
        [SerializeField] private Sprite menuSpriteRight;
        [SerializeField] private Sprite menuSpriteRightPressed;
        [SerializeField] private Sprite menuSpriteVsPL;
        [SerializeField] private Sprite menuSpriteVsCPU;
        [SerializeField] private Sprite menuSpriteVsOnline;
        [SerializeField] private Sprite menuSpriteTraining;
        [SerializeField] private Sprite menuSpriteVsOptions;
        [SerializeField] private Sprite menuSpriteVsExit;
        [SerializeField] private Sprite menuSpriteArcade;
        [SerializeField] private Sprite menuSpriteCustomize;
        [SerializeField] private Image menuSpriteImage;
        [SerializeField] private Image menuSpriteImageAnimation;
        [SerializeField] private Image menuLeftImage;
        [SerializeField] private Image menuRightImage;
        [SerializeField] private Button freeVersionButton;

        /// <summary>
        /// Display order of the carousel, filled once in Awake; its Count bounds the selection
        /// index when it wraps.
        /// </summary>
        private List<MenuData> MenuList = new();
        /// <summary>
        /// Touch detectors on the two arrow images and the center image, polled in UpdateInput
        /// alongside pad input.
        /// </summary>
        private TouchDetector touchMenuLeft;
        private TouchDetector touchMenuRight;
        private TouchDetector touchMenuConfirm;

        private void Awake()
        {
            // The three images must carry a TouchDetector, because UpdateInput reads isClicking on
            // these references directly.
            touchMenuLeft = menuLeftImage.GetComponent<TouchDetector>();
            touchMenuRight = menuRightImage.GetComponent<TouchDetector>();
            touchMenuConfirm = menuSpriteImage.GetComponent<TouchDetector>();

            // Arcade is index 0 and Exit is index 7 of these 8 entries; this order, not the
            // enum's, is what left and right step through.
            MenuList.Add(new MenuData(MainMenuType.Arcade, menuSpriteArcade));
            MenuList.Add(new MenuData(MainMenuType.VsPL, menuSpriteVsPL));
            MenuList.Add(new MenuData(MainMenuType.VsCPU, menuSpriteVsCPU));
            MenuList.Add(new MenuData(MainMenuType.VsOnline, menuSpriteVsOnline));
            MenuList.Add(new MenuData(MainMenuType.Training, menuSpriteTraining));
            MenuList.Add(new MenuData(MainMenuType.Customize, menuSpriteCustomize));
            MenuList.Add(new MenuData(MainMenuType.Options, menuSpriteVsOptions));
            MenuList.Add(new MenuData(MainMenuType.Exit, menuSpriteVsExit));

            // Start with the unpressed arrow sprites; increment and decrement set the pressed
            // ones, and UpdateInput restores these when the repeat delay runs out.
            menuLeftImage.sprite = menuSpriteLeft;
            menuRightImage.sprite = menuSpriteRight;

            // Shows the sprite for whatever index GameManager already holds, without a slide.
            UpdateMenuSprite();

            // Any of these may be null; IsDisableMainMenu skips null entries, so unassigned slots
            // are tolerated.
            subMenuList.Add(optionController);
            subMenuList.Add(optionControllerMobile);
            subMenuList.Add(trainingMenuController);
            subMenuList.Add(buttonCheckController);
            subMenuList.Add(onlineMenuController);
            subMenuList.Add(versusCPUController);
            subMenuList.Add(padAssignController);

            Singleton<SoundManager>.Instance.playBGM(BGMType.Main);
            Singleton<InputManager>.Instance.isPadAssigned = false;

            // Hide every pad icon at first; from the first Update on, UpdateController enables
            // each one whose pad is connected.
            controllerImageList.ForEach(image => { if (image != null) { image.enabled = false; } });
        }

        void Update()
        {
            // A lobby invite flagged at startup opens the online sub-menu. When that controller is
            // absent, the flag is cleared instead.
            if (Singleton<SteamManager>.Instance.hasStartupLobbyInvite)
            {
                if (onlineMenuController != null)
                {
                    onlineMenuController.StartMenu();
                }
                else
                {
                    //invite was cancelled
                    Singleton<SteamManager>.Instance.hasStartupLobbyInvite = false;
                }
            }

            // The order matters here. Input may start a slide, and the animation then takes its
            // first step in the same frame.
            UpdateController();
            UpdateInput();
            UpdateMenuSpriteAnimation();
        }

        #region menu select

        /// <summary>
        /// Steps right through MenuList and wraps past the end: with 8 entries, index 7 becomes 0.
        /// It records the old and new indices for the slide and starts a leftward slide at rate 0.
        /// It also shows the pressed right arrow and sets the repeat delay, which blocks input and
        /// later restores the arrow sprite.
        /// </summary>
        public void incrementMenuIndex()
        {
            oldMenuIndex = Singleton<GameManager>.Instance.mainMenuSelectIndex;
            Singleton<GameManager>.Instance.mainMenuSelectIndex++;
            if (Singleton<GameManager>.Instance.mainMenuSelectIndex >= MenuList.Count)
            {
                Singleton<GameManager>.Instance.mainMenuSelectIndex = 0;
            }

            nextMenuIndex = Singleton<GameManager>.Instance.mainMenuSelectIndex;
            isPlayingMenuAnimation = true;
            isMenuAnimationLeft = true;
            menuAnimationRate = 0.0f;
            menuRightImage.sprite = menuSpriteRightPressed;
            delayInputTimer = INPUT_REPEAT_DELAY;
        }

        /// <summary>
        /// Mirror of incrementMenuIndex: index 0 wraps to MenuList.Count - 1 (7 with 8 entries),
        /// the slide runs rightward and the left arrow shows pressed.
        /// </summary>
        public void decrementMenuIndex()
        {
            oldMenuIndex = Singleton<GameManager>.Instance.mainMenuSelectIndex;
            Singleton<GameManager>.Instance.mainMenuSelectIndex--;
            if (Singleton<GameManager>.Instance.mainMenuSelectIndex < 0)
            {
                Singleton<GameManager>.Instance.mainMenuSelectIndex = MenuList.Count - 1;
            }

            nextMenuIndex = Singleton<GameManager>.Instance.mainMenuSelectIndex;
            isPlayingMenuAnimation = true;
            isMenuAnimationLeft = false;
            menuAnimationRate = 0.0f;
            menuLeftImage.sprite = menuSpriteLeftPressed;
            delayInputTimer = INPUT_REPEAT_DELAY;
        }

        /// <summary>
        /// Acts on the entry at the selection index. For Arcade, VsPL, VsCPU, VsOnline and
        /// Training, if InputManager asks for pad assignment, the action runs only in the
        /// assignment callback and only on success; otherwise it runs at once. Customize and
        /// Options skip pad assignment, and Exit quits the application.
        /// </summary>
        public void confirmMenuSelect()
        {
            switch (MenuList[Singleton<GameManager>.Instance.mainMenuSelectIndex].type)
            {
                case MainMenuType.Arcade:
                    if (Singleton<InputManager>.Instance.shouldAssignPad)
                    {
                        // The select sound plays as assignment opens, and the callback plays a
                        // second one only when it succeeds.
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        // The first argument is true for Arcade, VsCPU and VsOnline and false for
                        // VsPL and Training.
                        padAssignController.StartPadAssign(true, (isSuccess) => 
                        {
                            if (isSuccess)
                            {
                                Singleton<GameManager>.Instance.LoadArcadeMode();
                                Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                            }
                        });
                    }
                    else
                    {
                        Singleton<GameManager>.Instance.LoadArcadeMode();
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                    }
                    break;

                case MainMenuType.VsPL:
                    if (Singleton<InputManager>.Instance.shouldAssignPad)
                    {
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        padAssignController.StartPadAssign(false, (isSuccess) =>
                        {
                            if (isSuccess)
                            {
                                // The button-check menu is opened instead of the local versus
                                // scene when that controller exists and GameManager's
                                // isButtonCheck is set.
                                if (buttonCheckController != null && Singleton<GameManager>.Instance.isButtonCheck)
                                {
                                    buttonCheckController.StartMenu();
                                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                                }
                                else
                                {
                                    Singleton<GameManager>.Instance.LoadLocalVsPlayerScene();
                                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                                }
                            }
                        });
                    }
                    else
                    {
                        if (buttonCheckController != null && Singleton<GameManager>.Instance.isButtonCheck)
                        {
                            buttonCheckController.StartMenu();
                            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        }
                        else
                        {
                            Singleton<GameManager>.Instance.LoadLocalVsPlayerScene();
                            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        }
                    }
                    break;

                case MainMenuType.VsCPU:

                    if (Singleton<InputManager>.Instance.shouldAssignPad)
                    {
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        padAssignController.StartPadAssign(true, (isSuccess) =>
                        {
                            if (isSuccess)
                            {
                                if (versusCPUController != null)
                                {
                                    versusCPUController.StartMenu();
                                }
                                // The sound plays even when no CPU menu controller is assigned.
                                Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                            }
                        });
                    }
                    else
                    {
                        if (versusCPUController != null)
                        {
                            versusCPUController.StartMenu();
                        }
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                    }
                    break;

                case MainMenuType.VsOnline:
                    if (Singleton<InputManager>.Instance.shouldAssignPad)
                    {
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        padAssignController.StartPadAssign(true, (isSuccess) =>
                        {
                            if (isSuccess)
                            {
                                if (onlineMenuController != null)
                                {
                                    onlineMenuController.StartMenu();
                                }
                                Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                            }
                        });
                    }
                    else
                    {
                        if (onlineMenuController != null)
                        {
                            onlineMenuController.StartMenu();
                        }
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                    }
                    break;

                case MainMenuType.Training:
                    if (Singleton<InputManager>.Instance.shouldAssignPad)
                    {
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        padAssignController.StartPadAssign(false, (isSuccess) =>
                        {
                            if (isSuccess)
                            {
                                if (trainingMenuController != null)
                                {
                                    trainingMenuController.StartMenu();
                                }
                                Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                            }
                        });
                    }
                    else
                    {
                        if (trainingMenuController != null)
                        {
                            trainingMenuController.StartMenu();
                        }
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                    }
                    break;

                case MainMenuType.Customize:
                    // Customize loads its scene directly, with no pad assignment step.
                    Singleton<GameManager>.Instance.LoadCustomizeScene();
                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                    break;

                case MainMenuType.Options:
                    if (optionController != null)
                    {
                        optionController.StartMenu();
                    }

                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                    break;

                case MainMenuType.Exit:
                    // Application.Quit has no effect while running in the Unity editor.
                    Application.Quit();
                    break;
            }
        }
        #endregion

        #region anim
        /// <summary>
        /// Slide state: isPlayingMenuAnimation gates input, menuAnimationRate runs from 0 to 1, and
        /// isMenuAnimationLeft picks the direction.
        /// </summary>
        private bool isPlayingMenuAnimation = false;
        private float menuAnimationRate = 0;
        private bool isMenuAnimationLeft = false;

        /// <summary>
        /// Indices into MenuList for the outgoing and incoming sprites, set by increment or
        /// decrement before each slide starts.
        /// </summary>
        private int oldMenuIndex = 0;
        private int nextMenuIndex = 0;

        /// <summary>
        /// During a slide, the outgoing sprite moves off on menuSpriteImage while the incoming one
        /// moves in on menuSpriteImageAnimation, always 400 units apart. When the rate reaches 1,
        /// the incoming sprite is copied onto the main image, which returns to center, and the
        /// second image is parked at x = 400.
        /// </summary>
        private void UpdateMenuSpriteAnimation()
        {
            if (!isPlayingMenuAnimation)
            {
                return;
            }

            // The rate grows by twice the frame time, so a slide lasts about 0.5 s; at 60 fps each
            // frame adds about 0.033.
            menuAnimationRate += Time.deltaTime * 2.0f;

            if (menuAnimationRate >= 1.0f)
            {
                //animation end
                menuSpriteImage.sprite = MenuList[nextMenuIndex].sprite;
                menuSpriteImage.gameObject.transform.localPosition = new Vector3(0, 0, 0);
                menuSpriteImageAnimation.gameObject.transform.localPosition = new Vector3(400, 0, 0);
                isPlayingMenuAnimation = false;
            }
            else
            {
                float xOffsetOld = 0;
                float xOffsetNew = 0;

                if (isMenuAnimationLeft)
                {
                    // Leftward: at rate 0.25 the old sprite is at x = -100 and the new one at x =
                    // 300; both reach their targets at rate 1.
                    xOffsetOld = Mathf.Lerp(0, -400, menuAnimationRate);
                    xOffsetNew = Mathf.Lerp(400, 0, menuAnimationRate);
                }
                else
                {
                    // Rightward mirrors it, with the new sprite entering from x = -400 and the old
                    // one leaving toward x = 400.
                    xOffsetOld = Mathf.Lerp(0, 400, menuAnimationRate);
                    xOffsetNew = Mathf.Lerp(-400, 0, menuAnimationRate);
                }

                // Both sprites are reassigned each frame, because the main image shows the old
                // entry during the slide and takes the new one only at the end.
                menuSpriteImage.sprite = MenuList[oldMenuIndex].sprite;
                menuSpriteImageAnimation.sprite = MenuList[nextMenuIndex].sprite;

                menuSpriteImage.gameObject.transform.localPosition = new Vector3(xOffsetOld, 0, 0);
                menuSpriteImageAnimation.gameObject.transform.localPosition = new Vector3(xOffsetNew, 0, 0);
            }

        }
        #endregion

        #region input
        /// <summary>
        /// Seconds left before input is read again. It starts at 0.1, so input is ignored briefly
        /// after the menu loads.
        /// </summary>
        private float delayInputTimer = 0.1f;
        /// <summary>
        /// Set after each left or right step; five times this value (0.25 s) is held while a
        /// sub-menu is open.
        /// </summary>
        private readonly float INPUT_REPEAT_DELAY = 0.05f;
        private List<SubMenu> subMenuList = new();

        /// <summary>
        /// Reads at most one menu action per call. While a sub-menu is open, the delay is held at
        /// 0.25 s, so input stays blocked for a quarter second after it closes. When the delay runs
        /// out, both arrows return to their unpressed sprites and input is read in that same frame.
        /// Right takes priority over left, and left over submit.
        /// </summary>
        private void UpdateInput()
        {
            if (IsDisableMainMenu())
            {
                delayInputTimer = INPUT_REPEAT_DELAY * 5.0f;
                return;
            }

            //sprite update
            if (delayInputTimer > 0)
            {
                delayInputTimer -= Time.deltaTime;
                if (delayInputTimer <= 0)
                {
                    menuLeftImage.sprite = menuSpriteLeft;
                    menuRightImage.sprite = menuSpriteRight;
                }
                else
                {
                    return;
                }
            }

            // No new step starts while a slide is playing, so the old and new indices stay fixed
            // until it ends.
            if (isPlayingMenuAnimation)
            {
                return;
            }

            if (Singleton<InputManager>.Instance.IsUIRightPressed() || touchMenuRight.isClicking)
            {
                incrementMenuIndex();
            }
            else if (Singleton<InputManager>.Instance.IsUILeftPressed() || touchMenuLeft.isClicking)
            {
                decrementMenuIndex();
            }
            else if (Singleton<InputManager>.Instance.IsSubmitPressed() || touchMenuConfirm.isClicking)
            {
                confirmMenuSelect();
            }
        }
        #endregion

        #region submenu
        /// <summary>
        /// True when any non-null sub-menu reports isOpen; UpdateInput then holds the main menu
        /// still.
        /// </summary>
        private bool IsDisableMainMenu()
        {
            foreach (SubMenu subMenu in subMenuList)
            {
                if (subMenu != null && subMenu.isOpen)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region sprite
        /// <summary>
        /// Sets the center image without animation from GameManager's index; within this class it
        /// is called only from Awake.
        /// </summary>
        private void UpdateMenuSprite()
        {
            if (menuSpriteImage != null)
            {
                menuSpriteImage.sprite = MenuList[Singleton<GameManager>.Instance.mainMenuSelectIndex].sprite;
            }
        }
        #endregion

        #region pad
        /// <summary>
        /// List index i is matched to pad slot i; a null entry is skipped, as in Awake.
        /// </summary>
        private void UpdateController()
        {
            // Skips the icon refresh while the InputManager singleton is not available.
            if (Singleton<InputManager>.Instance == null)
            {
                return;
            }

            for (int i = 0; i < controllerImageList.Count; i++)
            {
                if (controllerImageList[i] != null)
                {
                    controllerImageList[i].enabled = Singleton<InputManager>.Instance.IsPadConnected(i);
                }
            }
        }
        #endregion
    }
}
