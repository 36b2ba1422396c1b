/*
 * Drives the end screen shown after an arcade or survival run, stepping a small state machine from
 * Update and animating the first fighter's sprite every frame. Awake hides every result label,
 * then either fills in survival scores or, once the arcade index reaches 7, shows only the
 * thank-you text; both of these cases jump straight to the final step. Otherwise Update reveals
 * the results after a delay, shows the secret-command message, may show a color palette unlock,
 * and then loads the next scene. The palette in use when Awake ran is restored in OnDestroy.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Footsies {
    public class ArcadeEndController : MonoBehaviour {
        [SerializeField]
        private Image fighterSprite = null;
        [SerializeField]
        private PlayerCustomizeDisplay customizeDisplayP1 = null;
        [SerializeField]
        private Text titleText = null;
        [SerializeField]
        private Text thankText = null;
        [SerializeField]
        private Text currentTimeText = null;
        [SerializeField]
        private Text bestTimeText = null;
        [SerializeField]
        private Text survivalScoreLabel = null;
        [SerializeField]
        private Text survivalScoreText = null;
        [SerializeField]
        private Text survivalHighScoreLabel = null;
        [SerializeField]
        private Text survivalHighScoreText = null;
        [SerializeField]
        private Text continuesLabelText = null;
        [SerializeField]
        private Text continuesText = null;
        [SerializeField]
        private GeneralMessageSubMenu message = null;
        
        /// <summary>
        /// Seconds left before the current timed step moves on; Awake resets it to 2 before any
        /// Update reads it.
        /// </summary>
        private float timer = 1f;
        private int currentActionID;
        private int currentActionFrame;
        /// <summary>
        /// Sequence state read by Update: 0 waits, 1 reveals results, 2 and 3 wait for a message to
        /// close, and 10 waits for submit or cancel to return to the title.
        /// </summary>
        private int step;
        /// <summary>
        /// Palette number in use when the scene started, kept so OnDestroy can undo the palette
        /// switch made in step 2.
        /// </summary>
        private int oldColorNum;

        private void Awake() {
            step = 0;
            timer = 2f;
            thankText.gameObject.SetActive(false);
            currentTimeText.gameObject.SetActive(false);
            bestTimeText.gameObject.SetActive(false);
            survivalScoreLabel.gameObject.SetActive(false);
            survivalScoreText.gameObject.SetActive(false);
            survivalHighScoreLabel.gameObject.SetActive(false);
            survivalHighScoreText.gameObject.SetActive(false);
            continuesLabelText.gameObject.SetActive(false);
            continuesText.gameObject.SetActive(false);
            // Set now, although the label stays hidden until step 1 reveals it.
            continuesText.text = Singleton<GameManager>.Instance.arcadeLostCount.ToString();
            message.gameObject.SetActive(false);
            
            currentActionID = 0;
            currentActionFrame = 0;
            oldColorNum = Singleton<GameManager>.Instance.colorPaletteNum;
            
            // Survival modes skip the timed reveal. Step 10 keeps the 2-second timer set above, so
            // input is ignored for two seconds before submit or cancel is accepted.
            if (Singleton<GameManager>.Instance.isSurvival || Singleton<GameManager>.Instance.isArcadeSurvival) {
                currentTimeText.gameObject.SetActive(true);
                survivalScoreLabel.gameObject.SetActive(true);
                survivalScoreText.gameObject.SetActive(true);
                survivalHighScoreLabel.gameObject.SetActive(true);
                survivalHighScoreText.gameObject.SetActive(true);
                if (Singleton<GameManager>.Instance.isSurvival) {
                    titleText.text = "SURVIVAL";
                    survivalHighScoreText.text = Singleton<GameManager>.Instance.highScoreSurvival.ToString();
                    // A score below the stored best shows the dead pose, and matching or beating
                    // it shows the win pose. For example, 5 rounds won against a best of 5 picks
                    // ACTION_WIN.
                    if (Singleton<GameManager>.Instance.statPlayer1.roundWon < Singleton<GameManager>.Instance.highScoreSurvival) {
                        currentActionID = Fighter.ACTION_DEAD;
                    } else {
                        currentActionID = Fighter.ACTION_WIN;
                    }
                } else if (Singleton<GameManager>.Instance.isArcadeSurvival) {
                    titleText.text = "ARCADE SURVIVAL";
                    survivalHighScoreText.text = Singleton<GameManager>.Instance.highScoreArcadeSurvival.ToString();
                    if (Singleton<GameManager>.Instance.statPlayer1.roundWon < Singleton<GameManager>.Instance.highScoreArcadeSurvival) {
                        currentActionID = Fighter.ACTION_DEAD;
                    } else {
                        currentActionID = Fighter.ACTION_WIN;
                    }
                }
                survivalScoreText.text = Singleton<GameManager>.Instance.statPlayer1.roundWon.ToString();
                step = 10;
            } else {
                // From arcade index 7 up, the fighter and title are hidden and only the thank-you
                // text remains. Hiding the fighter also makes UpdateSpriteAction return early.
                if (Singleton<GameManager>.Instance.arcadeModeIndex >= 7) {
                    fighterSprite.gameObject.SetActive(false);
                    titleText.gameObject.SetActive(false);
                    thankText.gameObject.SetActive(true);
                    step = 10;
                }
            }
        }

        private void OnDestroy() {
            // Restores the palette captured in Awake, so a palette switched to in step 2 lasts
            // only while this scene is open.
            Singleton<GameManager>.Instance.ChangeColorPaletteNum(oldColorNum);
        }

        private void Update() {
            if (step == 0) {
                timer -=Time.deltaTime;
                // After the 2 seconds from Awake, the result labels appear and the animation
                // restarts on the win action from frame 0.
                if (timer <= 0f) {
                    step = 1;
                    timer = 3f;
                    currentTimeText.gameObject.SetActive(true);
                    bestTimeText.gameObject.SetActive(true);
                    continuesLabelText.gameObject.SetActive(true);
                    continuesText.gameObject.SetActive(true);
                    currentActionID = Fighter.ACTION_WIN;
                    currentActionFrame = 0;
                }
            } else if (step == 1) {
                timer -= Time.deltaTime;
                if (timer <= 0f) {
                    step = 2;
                    string s = "[Secret Attack Command]\n";
                    s += "Attack, Attack, Forward, Attack, Attack";
                    message.SetText(s, 20, 1f, true);
                    message.StartMenu();
                }
            } else if (step == 2) {
                // Waits, frame by frame, until the player closes the secret-command message.
                if (!message.isOpen) {
                    // The unlock is shown only while the current maximum palette number is within
                    // colorPaletteMax. Past that, the palette message is skipped and the next
                    // scene loads directly.
                    if (Singleton<GameManager>.Instance.currentMaxColorPallette <= GameManager.colorPaletteMax) {
                        step = 3;
                        Singleton<GameManager>.Instance.ChangeColorPaletteNum(Singleton<GameManager>.Instance.currentMaxColorPallette);
                        string s = string.Format("You unlocked color palette #{0}!\n", Singleton<GameManager>.Instance.currentMaxColorPallette);
                        s += "You can change color palette in Options menu.";
                        message.SetText(s, 20, 1f, true);
                        message.StartMenu();
                    } else {
                        LoadNextScene();
                    }
                }
            } else if (step == 3) {
                if (!message.isOpen) {
                    LoadNextScene();
                }
            } else if (step == 10) {
                // Submit and cancel count only once the timer reaches zero, for example two
                // seconds after Awake in the survival and thank-you cases.
                if (timer > 0f) {
                    timer -= Time.deltaTime;
                } else if (Singleton<InputManager>.Instance.IsSubmitPressed() || Singleton<InputManager>.Instance.IsCancelPressed()) {
                    Singleton<GameManager>.Instance.LoadTitleScene();
                }
            }
            // Runs on every step, so the animation advances one action frame per rendered frame
            // rather than by elapsed time.
            UpdateSpriteAction();
        }

        private void LoadNextScene() {
            // A run with no losses continues to the battle intro, and any loss returns to the
            // title screen.
            if (Singleton<GameManager>.Instance.arcadeLostCount == 0) {
                Singleton<GameManager>.Instance.LoadBattleIntroScene();
            } else {
                Singleton<GameManager>.Instance.LoadTitleScene();
            }
        }

        /// <summary>
        /// Draws the current frame of fighterDataList[0]'s current action, moves the customize
        /// overlay to match, then advances the frame and wraps to loopFromFrame at the end. With
        /// frameCount 30 and loopFromFrame 10, frames run 0 to 29 and then 10 to 29 repeatedly.
        /// </summary>
        public void UpdateSpriteAction() {
            if (!fighterSprite.gameObject.activeSelf) {
                return;
            }
            FighterData fighterData = Singleton<GameManager>.Instance.fighterDataList[0];
            Sprite newSprite = GetCurrentMotionSprite(fighterData, currentActionID, currentActionFrame);
            // A frame with no motion data keeps the sprite shown before it.
            if (newSprite != null) {
                fighterSprite.sprite = newSprite;
            }
            UpdateCustomizeDisplayPosition(customizeDisplayP1, currentActionID, currentActionFrame, true);
            currentActionFrame++;
            if (currentActionFrame >= fighterData.actions[currentActionID].frameCount) {
                currentActionFrame = fighterData.actions[currentActionID].loopFromFrame;
            }
        }

        /// <summary>
        /// Maps an action frame to its motion entry and returns that motion's sprite, or null when
        /// the frame has no motion data.
        /// </summary>
        private Sprite GetCurrentMotionSprite(FighterData fighterData, int actionID, int actionFrame) {
            MotionFrameData currentMotionData = fighterData.actions[actionID].GetMotionData(actionFrame);
            if (currentMotionData == null) {
                return null;
            }
            return fighterData.motionData[currentMotionData.motionID].sprite;
        }

        /// <summary>
        /// Positions and rotates the overlay from the first item entry of the frame's motion. A
        /// negative frame is read as frame 0, and a frame without motion data leaves the overlay
        /// unchanged.
        /// </summary>
        public void UpdateCustomizeDisplayPosition(PlayerCustomizeDisplay customizeDisplay, int actionID, int actionFrame, bool isPlayerOne) {
            if (actionFrame < 0) {
                actionFrame = 0;
            }
            FighterData fighterData = Singleton<GameManager>.Instance.fighterDataList[0];
            MotionFrameData currentMotionData = fighterData.actions[actionID].GetMotionData(actionFrame);
            if (currentMotionData == null) {
                return;
            }
            if (customizeDisplay != null) {
                MotionData.ItemData itemData = fighterData.motionData[currentMotionData.motionID].itemDataList[0];
                if (itemData != null) {
                    customizeDisplay.rectTransform.anchoredPosition = itemData.offset;
                    customizeDisplay.rectTransform.localEulerAngles = itemData.rotation;
                    // Player two's overlay is mirrored with an extra 180 degrees around Y; this
                    // screen always passes true.
                    if (!isPlayerOne) {
                        customizeDisplay.rectTransform.localEulerAngles += new Vector3(0, 180, 0);
                    }
                }
            }
        }
    }
}
