/*
 * Drives the versus-CPU submenu. StartMenu activates it, resets the selection and shows the two
 * survival high scores, and then Update keeps a button selected each frame and polls InputManager.
 * One delayInputTimer gates all input: the polled keys and the button click listeners both return
 * early while it is positive. Left and right on the arcade button, or touches on its arrow images,
 * cycle versusArcadeIndex through 1 to 6. The ArcadePlayer name for that index is displayed and
 * the index is later passed to LoadVsArcadeCPUScene.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Footsies
{
    public class VersusCPUMenuController : SubMenu
    {
        [SerializeField]
        Button VersusCPUButton = null;
        [SerializeField]
        Button VersusArcadeButton = null;
        [SerializeField]
        Text VersusArcadeText = null;
        [SerializeField]
        Image VersusArcadeLeft = null;
        [SerializeField]
        Image VersusArcadeRight = null;
        [SerializeField]
        Button SurvivalButton = null;
        [SerializeField]
        Button ArcadeSurvivalButton = null;
        [SerializeField]
        Button ExitButton = null;
        [SerializeField]
        Text SurvivalScoreText = null;
        [SerializeField]
        Text ArcadeSurvivalScoreText = null;
        [SerializeField]
        Sprite LeftSprite = null;
        [SerializeField]
        Sprite LeftConfirmSprite = null;
        [SerializeField]
        Sprite RightSprite = null;
        [SerializeField]
        Sprite RightConfirmSprite = null;

        /// <summary>
        /// Arcade opponent index, kept within 1 to 6 by wraparound in CheckUpdateInput and cast to
        /// ArcadePlayer for display.
        /// </summary>
        int versusArcadeIndex = 1;
        /// <summary>
        /// Remembered selection, used to restore focus when the event system has nothing selected
        /// and to decide which action Submit triggers.
        /// </summary>
        GameObject lastSelectedGameObject;
        /// <summary>
        /// Seconds left before input is accepted again; while it is positive, polled input and
        /// every button handler are ignored.
        /// </summary>
        float delayInputTimer;
        readonly float INPUT_REPEAT_DELAY = 0.2f;
        TouchDetector VersusArcadeTouchLeft;
        TouchDetector VersusArcadeTouchRight;

        void Awake()
        {
            // Add ButtonClick event listener
            VersusCPUButton.onClick.AddListener(StartVersusCPU);
            ExitButton.onClick.AddListener(OnClickExitButton);
            SurvivalButton.onClick.AddListener(StartSurvival);
            ArcadeSurvivalButton.onClick.AddListener(StartArcadeSurvival);

            VersusArcadeTouchLeft = VersusArcadeLeft.GetComponent<TouchDetector>();
            VersusArcadeTouchRight = VersusArcadeRight.GetComponent<TouchDetector>();
        }

        /// <summary>
        /// Removes the same listeners added in Awake, so the buttons keep no references to this
        /// destroyed component.
        /// </summary>
        void OnDestroy()
        {
            // Remove ButtonClick event listener
            VersusCPUButton.onClick.RemoveListener(StartVersusCPU);
            ExitButton.onClick.RemoveListener(OnClickExitButton);
            SurvivalButton.onClick.RemoveListener(StartSurvival);
            ArcadeSurvivalButton.onClick.RemoveListener(StartArcadeSurvival);
        }

        public override void StartMenu()
        {
            gameObject.SetActive(true);

            // Ignores all input for the first quarter second after the menu opens.
            delayInputTimer = 0.25f;

            lastSelectedGameObject = VersusCPUButton.gameObject;

            // Clearing the selection first makes the next call count as a change even when the
            // button was already selected, since the event system ignores a request to select the
            // object it already holds.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);

            SurvivalScoreText.text = GameManager.Instance.highScoreSurvival.ToString();
            ArcadeSurvivalScoreText.text = GameManager.Instance.highScoreArcadeSurvival.ToString();
        }

        void Update()
        {
            // Select Last Selected Button
            if (EventSystem.current.currentSelectedGameObject == null)
            {
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }
            else
            {
                // Recording the selection each frame lets Submit in CheckUpdateInput act on
                // whichever button the player navigated to.
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }

            CheckUpdateInput();
        }

        void CheckUpdateInput()
        {
            // When the delay runs out, the arrow images switch back from their confirm sprites;
            // until then the method returns without reading input.
            if (delayInputTimer > 0.0f)
            {
                delayInputTimer -= Time.deltaTime;
                if (delayInputTimer <= 0.0f)
                {
                    VersusArcadeLeft.sprite = LeftSprite;
                    VersusArcadeRight.sprite = RightSprite;
                }
                else
                {
                    return;
                }
            }

            // Cancel is checked before any option, so it closes the menu whichever button is
            // selected.
            if (InputManager.Instance.IsCancelPressed())
            {
                CloseMenu();
                return;
            }

            bool left = InputManager.Instance.IsUILeftPressed();
            bool right = InputManager.Instance.IsUIRightPressed();
            bool confirm = InputManager.Instance.IsSubmitPressed();

            if (lastSelectedGameObject == ExitButton.gameObject && confirm)
            {
                CloseMenu();
            }
            else if (lastSelectedGameObject == VersusCPUButton.gameObject && confirm)
            {
                StartVersusCPU();
            }
            else if (lastSelectedGameObject == VersusArcadeButton.gameObject && confirm)
            {
                StartVersusArcadeCPU();
            }
            else if (lastSelectedGameObject == VersusArcadeButton.gameObject && (left || right) || (VersusArcadeTouchLeft.isClicking || VersusArcadeTouchRight.isClicking))
            {
                // A touch on either arrow enters this branch whichever button is selected, because
                // the touch test is joined to the rest of the condition by a plain or.
                if (left || VersusArcadeTouchLeft.isClicking)
                {
                    versusArcadeIndex--;
                    // Wraps downward: from 1, decrementing gives 0, which is below 1 and becomes
                    // 6.
                    if (versusArcadeIndex < 1)
                    {
                        versusArcadeIndex = 6;
                    }

                    VersusArcadeText.text = ((ArcadePlayer)versusArcadeIndex).ToString();
                    VersusArcadeLeft.sprite = LeftConfirmSprite;
                    // Shows the confirm sprite for 0.1 seconds and blocks further input during
                    // that time.
                    delayInputTimer = 0.1f;
                }
                else if (right || VersusArcadeTouchRight.isClicking)
                {
                    versusArcadeIndex++;
                    // Wraps upward: from 6, incrementing gives 7, which becomes 1.
                    if (versusArcadeIndex > 6)
                    {
                        versusArcadeIndex = 1;
                    }

                    VersusArcadeText.text = ((ArcadePlayer)versusArcadeIndex).ToString();
                    VersusArcadeRight.sprite = RightConfirmSprite;
                    delayInputTimer = 0.1f;
                }
            }
            else if (lastSelectedGameObject == SurvivalButton.gameObject && confirm)
            {
                StartSurvival();
            }
            else if (lastSelectedGameObject == ArcadeSurvivalButton.gameObject && confirm)
            {
                StartArcadeSurvival();
            }
        }

        void OnClickExitButton()
        {
            // Each handler repeats this guard, so mouse or touch clicks during the delay are
            // ignored just like polled input.
            if (delayInputTimer > 0.0f)
            {
                return;
            }

            CloseMenu();
        }

        void StartVersusCPU()
        {
            if (delayInputTimer > 0.0f)
            {
                return;
            }

            GameManager.Instance.LoadVsCPUScene();
            SoundManager.Instance.playSE(SEType.MenuSelect1);
        }

        void StartVersusArcadeCPU()
        {
            if (delayInputTimer > 0.0f)
            {
                return;
            }

            GameManager.Instance.LoadVsArcadeCPUScene(versusArcadeIndex);
            SoundManager.Instance.playSE(SEType.MenuSelect1);
        }

        void StartSurvival()
        {
            if (delayInputTimer > 0.0f)
            {
                return;
            }

            GameManager.Instance.LoadSurvival();
            SoundManager.Instance.playSE(SEType.MenuSelect1);
        }

        void StartArcadeSurvival()
        {
            if (delayInputTimer > 0.0f)
            {
                return;
            }

            GameManager.Instance.LoadArcadeSurvival();
            SoundManager.Instance.playSE(SEType.MenuSelect1);
        }
    }
}
