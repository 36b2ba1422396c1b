/*
 * Runs the game options sub-menu: three on/off settings (hit-confirm UI, background text, button
 * check) and a hit-effect selector, all stored in GameManager. It follows the same pattern as the
 * audio sub-menu. Left/right input applies to the selected row, touch applies to any row's arrows,
 * and a change lights that arrow and starts a 0.2 s delay. When the delay ends, all eight arrows
 * get their normal sprites back. For the on/off rows, left and right both flip the value and
 * differ only in which arrow lights up. UpdateText rewrites every label from GameManager each
 * frame, so values changed elsewhere also appear.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies {
    public class OptionMenuGame : SubMenu {

        [SerializeField]
        Button HitConfirmUIButton;
        [SerializeField]
        Text HitConfirmUIText;
        [SerializeField]
        Image HitConfirmUILeft;
        [SerializeField]
        Image HitConfirmUIRight;

        [SerializeField]
        Button BackgroundTextButton;
        [SerializeField]
        Text BackgroundTextText;
        [SerializeField]
        Image BackgroundTextLeft;
        [SerializeField]
        Image BackgroundTextRight;

        [SerializeField]
        Button ButtonCheckButton;
        [SerializeField]
        Text ButtonCheckText;
        [SerializeField]
        Image ButtonCheckLeft;
        [SerializeField]
        Image ButtonCheckRight;

        [SerializeField]
        Button HitEffectButton;
        [SerializeField]
        Text HitEffectText;
        [SerializeField]
        Image HitEffectLeft;
        [SerializeField]
        Image HitEffectRight;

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
        /// Kept in step with the EventSystem in Update and restored from it when focus is lost.
        /// CheckUpdateInput uses it to pick which row left/right and submit apply to.
        /// </summary>
        GameObject lastSelectedGameObject;

        float delayInputTimer = 0;
        /// <summary>
        /// After a change, input stays blocked for 0.2 s. If an input still reads as pressed when
        /// the delay ends, the row changes again.
        /// </summary>
        readonly float INPUT_REPEAT_DELAY = 0.2f;

        /// <summary>
        /// Fetched in Awake from the arrow images, so every arrow image needs a TouchDetector
        /// component.
        /// </summary>
        TouchDetector HitConfirmUITouchLeft;
        TouchDetector HitConfirmUITouchRight;
        TouchDetector BackgroundTextTouchLeft;
        TouchDetector BackgroundTextTouchRight;
        TouchDetector ButtonCheckTouchLeft;
        TouchDetector ButtonCheckTouchRight;
        TouchDetector hitEffectTouchLeft;
        TouchDetector hitEffectTouchRight;

        void Awake() {
            HitConfirmUITouchLeft = HitConfirmUILeft.GetComponent<TouchDetector>();
            HitConfirmUITouchRight = HitConfirmUIRight.GetComponent<TouchDetector>();
            BackgroundTextTouchLeft = BackgroundTextLeft.GetComponent<TouchDetector>();
            BackgroundTextTouchRight = BackgroundTextRight.GetComponent<TouchDetector>();
            ButtonCheckTouchLeft = ButtonCheckLeft.GetComponent<TouchDetector>();
            ButtonCheckTouchRight = ButtonCheckRight.GetComponent<TouchDetector>();
            hitEffectTouchLeft = HitEffectLeft.GetComponent<TouchDetector>();
            hitEffectTouchRight = HitEffectRight.GetComponent<TouchDetector>();

            ExitButton.onClick.AddListener(OnClickExitButton);
        }
        void OnDestroy() {
            ExitButton.onClick.RemoveListener(OnClickExitButton);
        }

        void Update() {
            if (EventSystem.current.currentSelectedGameObject == null) {
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            } else {
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }

            CheckUpdateInput();
            UpdateText();
        }
        public override void StartMenu() {
            gameObject.SetActive(true);

            // Opening blocks input for 0.25 s, which is longer than the 0.2 s repeat delay.
            delayInputTimer = 0.25f;

            UpdateText();

            lastSelectedGameObject = HitConfirmUIButton.gameObject;
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }

        void CheckUpdateInput() {
            if (delayInputTimer > 0) {
                delayInputTimer -= Time.deltaTime;
                // This is the only place the arrows return to their normal sprites. On this frame
                // control falls through and input is read at once.
                if (delayInputTimer <= 0) {
                    HitConfirmUILeft.sprite = LeftSprite;
                    HitConfirmUIRight.sprite = RightSprite;
                    BackgroundTextLeft.sprite = LeftSprite;
                    BackgroundTextRight.sprite = RightSprite;
                    ButtonCheckLeft.sprite = LeftSprite;
                    ButtonCheckRight.sprite = RightSprite;
                    HitEffectLeft.sprite = LeftSprite;
                    HitEffectRight.sprite = RightSprite;
                } else {
                    return;
                }
            }

            // Cancel closes this sub-menu whichever row is selected, and it is checked before the
            // exit button and the rows.
            if (InputManager.Instance.IsCancelPressed()) {
                CloseMenu();
                return;
            }

            bool isLeft = InputManager.Instance.IsUILeftPressed();
            bool isRight = InputManager.Instance.IsUIRightPressed();
            bool isSubmit = InputManager.Instance.IsSubmitPressed();

            // Submit on the exit button closes the sub-menu directly. Submit on any other row has
            // no effect.
            if ((lastSelectedGameObject == ExitButton.gameObject) && isSubmit) {
                CloseMenu();
                return;
            }

            // Touch on an arrow counts whatever row is selected. Because of the else-if chain,
            // only the first matching row in this order changes in a frame.
            if (((lastSelectedGameObject == HitConfirmUIButton.gameObject) && (isLeft | isRight)) || (HitConfirmUITouchLeft.isClicking || HitConfirmUITouchRight.isClicking)) {
                if (isLeft || HitConfirmUITouchLeft.isClicking) {
                    // The current value is read and its negation is passed, so left and right both
                    // flip the setting. For example, ON becomes OFF from either arrow.
                    GameManager.Instance.SetHitConfirmUI(!GameManager.Instance.enableHitConfirmUI);
                    HitConfirmUILeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                } else if (isRight || HitConfirmUITouchRight.isClicking) {
                    GameManager.Instance.SetHitConfirmUI(!GameManager.Instance.enableHitConfirmUI);
                    HitConfirmUIRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
            }
            else if (((lastSelectedGameObject == BackgroundTextButton.gameObject) && (isLeft | isRight)) || (BackgroundTextTouchLeft.isClicking || BackgroundTextTouchRight.isClicking)) {
                if (isLeft || BackgroundTextTouchLeft.isClicking) {
                    GameManager.Instance.SetBackgroundText(!GameManager.Instance.enableBackgroundText);
                    BackgroundTextLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
                else if (isRight || BackgroundTextTouchRight.isClicking) {
                    GameManager.Instance.SetBackgroundText(!GameManager.Instance.enableBackgroundText);
                    BackgroundTextRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
            }
            else if (((lastSelectedGameObject == ButtonCheckButton.gameObject) && (isLeft | isRight)) || (ButtonCheckTouchLeft.isClicking || ButtonCheckTouchRight.isClicking)) {
                if (isLeft || ButtonCheckTouchLeft.isClicking) {
                    GameManager.Instance.SetButtonCheck(!GameManager.Instance.isButtonCheck);
                    ButtonCheckLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
                else if (isRight || ButtonCheckTouchRight.isClicking) {
                    GameManager.Instance.SetButtonCheck(!GameManager.Instance.isButtonCheck);
                    ButtonCheckRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
            }
            else if (((lastSelectedGameObject == HitEffectButton.gameObject) && (isLeft | isRight)) || (hitEffectTouchLeft.isClicking || hitEffectTouchRight.isClicking)) {
                if (isLeft || hitEffectTouchLeft.isClicking) {
                    // Left steps the hit-effect number down and right steps it up. GameManager
                    // decides the limits or any wrap-around.
                    GameManager.Instance.ChangeHitEffectNum(false);
                    HitEffectLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
                else if (isRight || hitEffectTouchRight.isClicking) {
                    GameManager.Instance.ChangeHitEffectNum(true);
                    HitEffectRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
            }
        }

        void UpdateText() {
            HitConfirmUIText.text = GameManager.Instance.enableHitConfirmUI ? "ON" : "OFF";
            BackgroundTextText.text = GameManager.Instance.enableBackgroundText ? "ON" : "OFF";
            ButtonCheckText.text = GameManager.Instance.isButtonCheck ? "ON" : "OFF";
            // -1 shows RANDOM and 0 to 3 show named effects. Any other value leaves the label as
            // it was on the previous frame.
            if(GameManager.Instance.hitEffectNum == -1) {
                HitEffectText.text = "RANDOM";
            } else if(GameManager.Instance.hitEffectNum == 0) {
                HitEffectText.text = "DEFAULT";
            } else if (GameManager.Instance.hitEffectNum == 1) {
                HitEffectText.text = "HEART";
            } else if (GameManager.Instance.hitEffectNum == 2) {
                HitEffectText.text = "NOTE";
            } else if (GameManager.Instance.hitEffectNum == 3) {
                HitEffectText.text = "LIKE";
            }
        }
        /// <summary>
        /// A click is ignored while the delay runs, including the first 0.25 s after opening. This
        /// matches the guard that submit on the exit button gets from CheckUpdateInput.
        /// </summary>
        void OnClickExitButton() {
            if (delayInputTimer > 0) {
                return;
            }

            CloseMenu();
        }
    }

}
