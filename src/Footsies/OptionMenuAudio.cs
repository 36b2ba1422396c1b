/*
 * Runs the audio options sub-menu: music volume, sound-effect volume, and a sound test that cycles
 * through a fixed set of sound kinds and plays the clip assigned to each. A row changes on
 * left/right input while its button is selected, or when one of its arrow images is touched at any
 * time. Each change lights that arrow with its confirm sprite and starts a short delay. When the
 * delay runs out, every arrow goes back to its normal sprite and input is read again. Volumes live
 * in SoundManager, and UpdateText redraws all labels from it every frame.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies {
    public class OptionMenuAudio : SubMenu {

        [SerializeField]
        Button MusicButton;
        [SerializeField]
        Text MusicText;
        [SerializeField]
        Image MusicLeft;
        [SerializeField]
        Image MusicRight;

        [SerializeField]
        Button SEButton;
        [SerializeField]
        Text SEText;
        [SerializeField]
        Image SELeft;
        [SerializeField]
        Image SERight;

        [SerializeField]
        Button SoundTestButton;
        [SerializeField]
        Text SoundTestText;
        [SerializeField]
        Image SoundTestLeft;
        [SerializeField]
        Image SoundTestRight;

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
        /// PlaySoundTest looks up this array by Type. The first matching entry wins, and a type
        /// with no entry plays nothing.
        /// </summary>
        [SerializeField]
        SoundTestData[] SoundTestList;

        /// <summary>
        /// Updated from the EventSystem each frame and restored from it when focus is lost.
        /// CheckUpdateInput uses it to tell which row left/right applies to.
        /// </summary>
        GameObject lastSelectedGameObject;

        float delayInputTimer = 0;
        /// <summary>
        /// If an input still reads as pressed when the delay ends, the value steps again, so a held
        /// input steps about five times per second.
        /// </summary>
        readonly float INPUT_REPEAT_DELAY = 0.2f;

        /// <summary>
        /// Fetched in Awake from the arrow images, so each arrow image needs a TouchDetector
        /// component.
        /// </summary>
        TouchDetector musicTouchLeft;
        TouchDetector musicTouchRight;
        TouchDetector seTouchLeft;
        TouchDetector seTouchRight;
        TouchDetector soundTestTouchLeft;
        TouchDetector soundTestTouchRight;

        /// <summary>
        /// StartMenu does not reset this field, so the sound test keeps its last choice between
        /// openings.
        /// </summary>
        SoundTestType soundTest = SoundTestType.KICK;

        void Awake() {
            musicTouchLeft = MusicLeft.GetComponent<TouchDetector>();
            musicTouchRight = MusicRight.GetComponent<TouchDetector>();
            seTouchLeft = SELeft.GetComponent<TouchDetector>();
            seTouchRight = SERight.GetComponent<TouchDetector>();
            soundTestTouchLeft = SoundTestLeft.GetComponent<TouchDetector>();
            soundTestTouchRight = SoundTestRight.GetComponent<TouchDetector>();

            ExitButton.onClick.AddListener(OnClickExitButton);
            // A click replays the current sound-test clip without changing the selection.
            SoundTestButton.onClick.AddListener(PlaySoundTest);
        }
        void OnDestroy() {
            ExitButton.onClick.RemoveListener(OnClickExitButton);
            SoundTestButton.onClick.RemoveListener(PlaySoundTest);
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

            // Opening uses 0.25 s rather than the 0.2 s repeat delay, so all input is ignored for
            // the first quarter second.
            delayInputTimer = 0.25f;

            UpdateText();

            lastSelectedGameObject = MusicButton.gameObject;
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }

        void CheckUpdateInput() {
            if (delayInputTimer > 0) {
                delayInputTimer -= Time.deltaTime;
                // This is the only place arrows return to their normal sprites. Control then falls
                // through, so input can be taken on this same frame.
                if (delayInputTimer <= 0) {
                    MusicLeft.sprite = LeftSprite;
                    MusicRight.sprite = RightSprite;
                    SELeft.sprite = LeftSprite;
                    SERight.sprite = RightSprite;
                    SoundTestLeft.sprite = LeftSprite;
                    SoundTestRight.sprite = RightSprite;
                } else {
                    return;
                }
            }

            // Cancel closes this sub-menu before any row is looked at.
            if (InputManager.Instance.IsCancelPressed()) {
                CloseMenu();
                return;
            }
            
            bool isLeft = InputManager.Instance.IsUILeftPressed();
            bool isRight = InputManager.Instance.IsUIRightPressed();
            bool isSubmit = InputManager.Instance.IsSubmitPressed();

            if ((lastSelectedGameObject == ExitButton.gameObject) && isSubmit) {
                CloseMenu();
                return;
            }

            // A row takes keyboard or gamepad input only while its button is selected, but it
            // takes touch input whatever is selected. Because of the else-if chain, only the first
            // matching row changes in a frame.
            if (((lastSelectedGameObject == MusicButton.gameObject) && (isLeft | isRight)) || (musicTouchLeft.isClicking || musicTouchRight.isClicking)) {
                // If both directions read as pressed, left wins.
                if (isLeft || musicTouchLeft.isClicking) {
                    SoundManager.Instance.changeBGMValue(false);
                    MusicLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                } else if (isRight || musicTouchRight.isClicking) {
                    SoundManager.Instance.changeBGMValue(true);
                    MusicRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
            }
            else if (((lastSelectedGameObject == SEButton.gameObject) && (isLeft | isRight)) || (seTouchLeft.isClicking || seTouchRight.isClicking)) {
                if (isLeft || seTouchLeft.isClicking) {
                    SoundManager.Instance.changeSEValue(false);
                    SELeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                    // A menu sound plays after each change, so the new effect volume is heard at
                    // once.
                    SoundManager.Instance.playSE(SEType.MenuSelect1);
                }
                else if (isRight || seTouchRight.isClicking) {
                    SoundManager.Instance.changeSEValue(true);
                    SERight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                    SoundManager.Instance.playSE(SEType.MenuSelect1);
                }
            }
            else if (((lastSelectedGameObject == SoundTestButton.gameObject) && (isLeft | isRight)) || (soundTestTouchLeft.isClicking || soundTestTouchRight.isClicking)) {
                if (isLeft || soundTestTouchLeft.isClicking) {
                    ChangeSoundTest(false);
                    SoundTestLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
                else if (isRight || soundTestTouchRight.isClicking) {
                    ChangeSoundTest(true);
                    SoundTestRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
            }
        }

        void UpdateText() {
            // The stored volume is a fraction shown as a rounded percentage, so 0.75 becomes 75%.
            MusicText.text = (SoundManager.Instance.bgmVolume * 100).ToString("N0") + "%";
            SEText.text = (SoundManager.Instance.seVolume * 100).ToString("N0") + "%";
            // The two dash types get spelled-out labels. Every other type shows its enum name, for
            // example UPPERCUT.
            if (soundTest == SoundTestType.FDASH) {
                SoundTestText.text = "FORWARD DASH";
            } else if (soundTest == SoundTestType.BDASH) {
                SoundTestText.text = "BACK DASH";
            } else {
                SoundTestText.text = soundTest.ToString();
            }
        }

        void OnClickExitButton() {
            if (delayInputTimer > 0) {
                return;
            }

            CloseMenu();
        }

        /// <summary>
        /// Steps through the enum with wrap-around, then plays the new choice and redraws the
        /// label. For example, BREAK (9) plus one gives 10, which equals _MAX, so it becomes KICK
        /// (0). KICK minus one gives -1, so it becomes _MAX - 1, which is BREAK.
        /// </summary>
        void ChangeSoundTest(bool isPlus) {
            int index = (int)soundTest;
            if (isPlus) {
                index++;
                if (index >= (int)(SoundTestType._MAX)) {
                    index = (int)SoundTestType.KICK;
                }
            } else {
                index--;
                if (index < (int)SoundTestType.KICK) {
                    index = (int)SoundTestType._MAX - 1;
                }
            }

            soundTest = (SoundTestType)index;
            PlaySoundTest();
            UpdateText();
        }

        /// <summary>
        /// Plays nothing when SoundTestList has no entry for the current type.
        /// </summary>
        void PlaySoundTest() {
            SoundTestData targetData = null;
            foreach (SoundTestData item in SoundTestList) {
                if (item.Type == soundTest) {
                    targetData = item;
                    break;
                }
            }
            if (targetData == null) {
                return;
            }

            SoundManager.Instance.playMultipleSE(targetData.Clip);
        }

        /// <summary>
        /// _MAX is a count sentinel and never a selectable value. A type added before it joins the
        /// cycle in ChangeSoundTest without other changes.
        /// </summary>
        public enum SoundTestType {
            KICK,
            KNEE,
            SPECIAL,
            UPPERCUT,
            FDASH,
            BDASH,
            DAMAGE,
            GUARD,
            KO,
            BREAK,
            _MAX
        }

        /// <summary>
        /// Serializable, so SoundTestList entries can be filled in the Inspector with one clip per
        /// type.
        /// </summary>
        [System.Serializable]
        public class SoundTestData {
            public SoundTestType Type;
            public AudioClip Clip;
        }
    }

}
