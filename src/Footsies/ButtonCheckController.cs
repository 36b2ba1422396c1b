/*
 * Runs the pre-match button check for two local players. Each player's held directions and attack
 * drive a preview fighter sprite, and holding attack for one second marks that player ready.
 * Update handles cancel, reads input from the two ControlButtonDisplay components and advances
 * both previews in fixed 1/60 s steps. Once both players have been ready for a further second, it
 * asks GameManager to load the local versus scene. StartMenu must run each time the menu opens,
 * because it resets the ready flags, texts and timers.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies
{
    public class ButtonCheckController : SubMenu
    {
        [SerializeField]
        private ControlButtonDisplay controlButtonP1;
        [SerializeField]
        private ControlButtonDisplay controlButtonP2;
        [SerializeField]
        private Image characterSpriteP1;
        [SerializeField]
        private Image characterSpriteP2;
        [SerializeField]
        private Text readyTextP1;
        [SerializeField]
        private Text readyTextP2;
        [SerializeField]
        private Text controllerTextP1;
        [SerializeField]
        private Text controllerTextP2;

        private readonly string CONTROLLER_ON = "CONTROLLER: ON";
        private readonly string CONTROLLER_OFF = "CONTROLLER: OFF";

        public bool isReadyP1 { get; private set; }
        public bool isReadyP2 { get; private set; }

        /// <summary>
        /// Counts down from 0.25 s after StartMenu; while it is positive, cancel can't close the
        /// menu and attack can't start a confirm animation.
        /// </summary>
        float delayCloseInputTimer;
        /// <summary>
        /// Seconds both players have been ready at once; only StartMenu resets it.
        /// </summary>
        float readyTimer;

        /// <summary>
        /// Each player's action ID and frame into the fighter's action table, passed by ref so the
        /// shared UpdateSpriteAction can advance either player.
        /// </summary>
        int p1CurrentActionID;
        int p1CurrentActionFrame;
        int p2CurrentActionID;
        int p2CurrentActionFrame;
        /// <summary>
        /// Time of the next animation step. Each step moves it forward 1/60 s, and at most one step
        /// runs per Update, so below 60 frames per second a step runs every frame and the preview
        /// plays slower.
        /// </summary>
        float nextGameStateTime = 0;

        private void Awake()
        {
            nextGameStateTime = Time.time + 1.0f/60;
        }

        private void Update()
        {
            if (delayCloseInputTimer > 0)
            {
                delayCloseInputTimer -= Time.deltaTime;
            }
            else
            {
                if (InputManager.Instance.IsCancelPressed())
                {
                    CloseMenu();
                    return;
                }
            }

            // ControlButtonDisplay refreshes its input in LateUpdate, so the values read here are
            // from the previous frame.
            UpdateInput();
            if (Time.time >= nextGameStateTime) {
	            UpdateSpriteAction(controlButtonP1, characterSpriteP1, ref p1CurrentActionID, ref p1CurrentActionFrame, isReadyP1, true);
	            UpdateSpriteAction(controlButtonP2, characterSpriteP2, ref p2CurrentActionID, ref p2CurrentActionFrame, isReadyP2, false);
	            nextGameStateTime += 1.0f/60;
            }

            controllerTextP1.text = InputManager.Instance.IsPadConnected(0) ? CONTROLLER_ON : CONTROLLER_OFF;
            controllerTextP2.text = InputManager.Instance.IsPadConnected(1) ? CONTROLLER_ON : CONTROLLER_OFF;

            if (isReadyP1 && isReadyP2)
            {
                readyTimer += Time.deltaTime;
                if (readyTimer >= 1)
                {
                    GameManager.Instance.LoadLocalVsPlayerScene();
                }
            }
        }

        void UpdateInput()
        {
            if (!isReadyP1)
            {
                // holdAttackTimer is clamped to 1, so this fires only after a full second of
                // holding. Each flag is set once and cleared only by StartMenu.
                if (controlButtonP1.holdAttackTimer >= 1f)
                {
                    isReadyP1 = true;
                    readyTextP1.text = "READY!";
                    SoundManager.Instance.playSE(SEType.MenuSelect1);
                }
            }

            if (!isReadyP2)
            {
                if (controlButtonP2.holdAttackTimer >= 1f)
                {
                    isReadyP2 = true;
                    readyTextP2.text = "READY!";
                    SoundManager.Instance.playSE(SEType.MenuSelect1);
                }
            }
        }

        public void UpdateSpriteAction(ControlButtonDisplay control, Image fighterSprite, ref int currentActionID, ref int currentActionFrame, bool isReady, bool isPlayerOne)
        {
            // Both players' previews use the first fighter data entry.
            FighterData fighterData = GameManager.Instance.fighterDataList[0];

            bool actionEnd = currentActionFrame >= fighterData.actions[currentActionID].frameCount;

            // For player two, left and right are swapped, so pressing left counts as forward,
            // matching its mirrored sprite.
            var (right, left) = isPlayerOne ? (control.isRight, control.isLeft) : (control.isLeft, control.isRight);
            // Attack counts only during the first 0.05 s of a press, so the long hold used to get
            // ready doesn't restart the confirm animation on every step.
            bool isAttack = control.isAttack && control.holdAttackTimer <= 0.05f;

            // Pressing both directions counts as neither.
            if (right && left)
            {
                right = false;
                left = false;
            }

            if (!isReady)
            {
                // Confirm action
                if (currentActionID == 100 || currentActionID == 105)
                {
                    if (actionEnd)
                    {
                        currentActionID = 0;
                        currentActionFrame = 0;
                    }
                }
                else if (isAttack && delayCloseInputTimer <= 0)
                {
                    // Attack with a direction plays 105 and attack alone plays 100; both start
                    // from frame 0.
                    if (right || left)
                    {
                        currentActionID = 105; //p1.recoverCross
                    }
                    else
                    {
                        currentActionID = 100; //p1.recoverNeutral
                    }
                    currentActionFrame = 0;
                }
                else if (right)
                {
                    if (currentActionID != 1) //p1.walkForward.loop
                    {
                        currentActionID = 1;
                        currentActionFrame = 0;
                    }
                }
                else if (left)
                {
                    if (currentActionID != 2) //p1.walkBackward.loop
                    {
                        currentActionID = 2;
                        currentActionFrame = 0;
                    }
                }
                else
                {
                    if (currentActionID != 0) //p1.idle
                    {
                        currentActionID = 0;
                        currentActionFrame = 0;
                    }
                }
            }
            else
            {
                // Cancel
                if (isAttack)
                {
                    if (currentActionID != 115) //p1.back
                    {
                        currentActionID = 115;
                        currentActionFrame = 0;
                    }
                }
                // Ready
                else if (right)
                {
                    // Action 520 starts at frame 64 rather than 0.
                    if (currentActionID != 520) //p1.ready.in
                    {
                        currentActionID = 520;
                        currentActionFrame = 64;
                    }
                }
                else if (left)
                {
                    if (currentActionID != 500) //p1.ready.out
                    {
                        currentActionID = 500;
                        currentActionFrame = 0;
                    }
                }
                else
                {
                    // Neutral input moves a ready player from idle or walking into the ready loop;
                    // other ready-state actions keep playing.
                    if (currentActionID == 1 || currentActionID == 2 || currentActionID == 0) //p1.walkForward.loop, p1.walkBackward.loop, p1.idle
                    {
                        currentActionID = 510; //p1.ready.loop
                        currentActionFrame = 0;
                    }
                }
            }

            // Update sprite
            Sprite nextSprite = GetCurrentMotionSprite(fighterData, currentActionID, currentActionFrame);
            // When the current frame has no motion data, the previous sprite stays on screen.
            if (nextSprite != null)
            {
                fighterSprite.sprite = nextSprite;
            }
            // Player two's sprite is rotated 180 degrees about Y, except during action 520, which
            // is drawn unrotated.
            if (!isPlayerOne)
            {
                if (currentActionID == 520) //p1.ready.in
                {
                    fighterSprite.transform.localEulerAngles = new Vector3(0, 0, 0);
                }
                else
                {                    
                    fighterSprite.transform.localEulerAngles = new Vector3(0, 180, 0);
                }
            }

            // Update action
            {
                currentActionFrame += 1;
                actionEnd = currentActionFrame >= fighterData.actions[currentActionID].frameCount;
                if (actionEnd)
                {
                    // Actions 100, 105 and 115 play once, then go to the ready loop or to idle
                    // depending on readiness; every other action loops. For example, a 20-frame
                    // action with loopFromFrame 4 plays frames 0 to 19, then 4 to 19 again and
                    // again.
                    if (currentActionID == 100 || currentActionID == 105 || currentActionID == 115)
                    {
                        if (isReady)
                        {
                            currentActionID = 510; //p1.ready.loop
                            currentActionFrame = 0;
                        }
                        else
                        {
                            currentActionID = 0; //p1.idle
                            currentActionFrame = 0;
                        }
                    }
                    else
                    {
                        currentActionFrame = fighterData.actions[currentActionID].loopFromFrame;
                    }
                }
            }
        }

        public override void StartMenu()
        {
            gameObject.SetActive(true);

            // For the first quarter second after opening, neither cancel nor the attack confirm
            // takes effect.
            delayCloseInputTimer = 0.25f;
            readyTimer = 0;
            readyTextP1.text = "HOLD\nATTACK";
            readyTextP2.text = "HOLD\nATTACK";
            isReadyP1 = false;
            isReadyP2 = false;

        }

        /// <summary>
        /// Looks up the motion for one frame of an action and returns its sprite, or null when
        /// GetMotionData gives no data for that frame.
        /// </summary>
        Sprite GetCurrentMotionSprite(FighterData fighterData, int actionID, int actionFrame)
        {
            MotionFrameData currentMotionFrameData = fighterData.actions[actionID].GetMotionData(actionFrame);
            if (currentMotionFrameData == null)
            {
                return null;
            }
            return fighterData.motionData[currentMotionFrameData.motionID].sprite;
        }
    }
}
