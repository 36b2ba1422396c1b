/*
 * Runs the touch-button layout menu: the player picks the left, right or attack touch button, then
 * changes its X offset, Y offset or size with left/right on the selected row or by tapping the
 * arrow images. Each change goes straight into the InputManager configuration returned by
 * GetCurrentConfig, and UpdateText re-applies it to the preview buttons every frame. One delay
 * timer throttles the steps and puts the arrow sprites back after each highlight. Closing hides
 * the preview canvas and asks InputManager to save.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies{
    /// <summary>
    /// Default base positions and sizes that the configured offsets and size are applied against;
    /// TouchButtonsController fills an instance with the scene's own layout instead, while this
    /// menu's preview uses the defaults.
    /// </summary>
    public class TouchButtonsBaseConfig{
        public Vector2 leftButtonBasePos = new Vector2(150.0f, 225.0f);
        public Vector2 rightButtonBasePos = new Vector2(400.0f, 225.0f);
        public Vector2 attackButtonBasePos = new Vector2(-200.0f, 250.0f);

        public float leftRightButtonBaseSize = 150.0f;
        public float attackButtonBaseSize = 200.0f;
    }
    
    public class TouchButtonConfigController : SubMenu{
        [SerializeField] private Button ConfigLeftButton;
        [SerializeField] private Button ConfigRightButton;
        [SerializeField] private Button ConfigAttackButton;
        [SerializeField] private Button OffsetXButton;
        [SerializeField] private Text OffsetXText;
        [SerializeField] private Image OffsetXLeft;
        [SerializeField] private Image OffsetXRight;
        [SerializeField] private Button OffsetYButton;
        [SerializeField] private Text OffsetYText;
        [SerializeField] private Image OffsetYLeft;
        [SerializeField] private Image OffsetYRight;
        [SerializeField] private Button SizeButton;
        [SerializeField] private Text SizeText;
        [SerializeField] private Image SizeLeft;
        [SerializeField] private Image SizeRight;
        [SerializeField] private Button ResetDefaultButton;
        [SerializeField] private Button ExitButton;
        [SerializeField] private Canvas TouchButtonCanvas;

        [SerializeField] private Sprite LeftSprite;
        [SerializeField] private Sprite LeftConfirmSprite;
        [SerializeField] private Sprite RightSprite;
        [SerializeField] private Sprite RightConfirmSprite;
        [SerializeField] private Sprite AttackSprite;
        [SerializeField] private Sprite AttackConfirmSprite;

        
        /// <summary>
        /// Seconds to wait after each accepted step; StartMenu waits 2.5 times this (0.25 s) before
        /// the first input is read.
        /// </summary>
        private readonly float INPUT_REPEAT_DELAY = 0.1f;
        private GameObject lastSelectedGameObject;
        /// <summary>
        /// Button being edited: 0 left, 1 right, 2 attack; it picks both the highlighted sprite and
        /// the configuration GetCurrentConfig returns.
        /// </summary>
        private int selectedTouchButtonNum;
        /// <summary>
        /// Counts down in CheckUpdateInput; while it is above zero, keyboard input is not read and
        /// the exit click does nothing.
        /// </summary>
        private float delayInputTimer;

        private TouchDetector OffsetXTouchLeft;
        private TouchDetector OffsetXTouchRight;
        private TouchDetector OffsetYTouchLeft;
        private TouchDetector OffsetYTouchRight;
        private TouchDetector SizeTouchLeft;
        private TouchDetector SizeTouchRight;
        
        private void Awake(){
            OffsetXTouchLeft = OffsetXLeft.GetComponent<TouchDetector>();
            OffsetXTouchRight = OffsetXRight.GetComponent<TouchDetector>();
            OffsetYTouchLeft = OffsetYLeft.GetComponent<TouchDetector>();
            OffsetYTouchRight = OffsetYRight.GetComponent<TouchDetector>();
            SizeTouchLeft = SizeLeft.GetComponent<TouchDetector>();
            SizeTouchRight = SizeRight.GetComponent<TouchDetector>();

            // The config buttons only switch which button is edited; the reset listener runs
            // without checking the delay timer, unlike the exit listener.
            ConfigLeftButton.onClick.AddListener(() => OnClickConfigButton(0));        
            ConfigRightButton.onClick.AddListener(() => OnClickConfigButton(1));
            ConfigAttackButton.onClick.AddListener(() => OnClickConfigButton(2));
            
            ResetDefaultButton.onClick.AddListener(() => ResetButtonToDefault());
            
            ExitButton.onClick.AddListener(() => OnClickExitButton());
        }

        private void Destroy(){
            ConfigLeftButton.onClick.RemoveListener(() => OnClickConfigButton(0));        
            ConfigRightButton.onClick.RemoveListener(() => OnClickConfigButton(1));
            ConfigAttackButton.onClick.RemoveListener(() => OnClickConfigButton(2));
            
            ResetDefaultButton.onClick.RemoveListener(() => ResetButtonToDefault());
            
            ExitButton.onClick.RemoveListener(() => OnClickExitButton());
        }

        /// <summary>
        /// When a click on empty space clears the selection, the last control is reselected so
        /// keyboard and gamepad navigation keep a target; otherwise the current selection is
        /// remembered for CheckUpdateInput.
        /// </summary>
        private void Update(){
            if(EventSystem.current.currentSelectedGameObject == null){
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }else{
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }
            CheckUpdateInput();
            UpdateText();
        }

        public override void StartMenu(){
            this.gameObject.SetActive(true);
            TouchButtonCanvas.gameObject.SetActive(true);
            delayInputTimer = INPUT_REPEAT_DELAY * 2.5f;
            UpdateText();
            lastSelectedGameObject = OffsetXButton.gameObject;
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }

        public override void CloseMenu(){
            base.CloseMenu();
            TouchButtonCanvas.gameObject.SetActive(false);
            // Saving happens only here, so edits made before closing exist only in InputManager's
            // in-memory configuration.
            Singleton<InputManager>.Instance.SaveTouchButtonConfig();
        }

        private void CheckUpdateInput(){
            //Update Image Delay
            if(delayInputTimer > 0){
                delayInputTimer -= Time.deltaTime;
                if(delayInputTimer <= 0){
                    OffsetXLeft.sprite = LeftSprite;
                    OffsetXRight.sprite = RightSprite;
                    OffsetYLeft.sprite = LeftSprite;
                    OffsetYRight.sprite = RightSprite;
                    SizeLeft.sprite = LeftSprite;
                    SizeRight.sprite = RightSprite;
                }else{
                    return;
                }
            }

            // Cancel is checked first, so it closes the menu from any row.
            if(Singleton<InputManager>.Instance.IsCancelPressed()){
                CloseMenu();
                return;
            }

            bool isLeftPressed = Singleton<InputManager>.Instance.IsUILeftPressed();
            bool isRightPressed = Singleton<InputManager>.Instance.IsUIRightPressed();
            bool isSubmitPressed = Singleton<InputManager>.Instance.IsSubmitPressed();
            
            // Submit acts only on the exit and reset rows; on the value rows only left and right
            // matter.
            if(lastSelectedGameObject == ExitButton.gameObject && isSubmitPressed){
                CloseMenu();
                return;
            }

            if(lastSelectedGameObject == ResetDefaultButton.gameObject && isSubmitPressed){
                ResetButtonToDefault();
                return;
            }

            // Because && binds tighter than ||, a tap on either X arrow image is accepted whatever
            // row is selected, while keyboard left/right needs the X row selected; the else-if
            // chain lets at most one value change per frame.
            if(lastSelectedGameObject == OffsetXButton.gameObject && (isLeftPressed | isRightPressed) || OffsetXTouchLeft.isClicking || OffsetXTouchRight.isClicking){
                
                // Left wins when both arrive together; each step sets the 0.1 s delay, so a tap
                // gives one step per click, and a held key repeats about ten times a second if
                // IsUILeftPressed keeps reporting it. No bound is applied in this method.
                if(isLeftPressed || OffsetXTouchLeft.isClicking){
                    GetCurrentConfig().offsetX--;
                    OffsetXLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }else if(isRightPressed || OffsetXTouchRight.isClicking){
                    GetCurrentConfig().offsetX++;
                    OffsetXRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }

            }else if(lastSelectedGameObject == OffsetYButton.gameObject && (isLeftPressed | isRightPressed) || OffsetYTouchLeft.isClicking || OffsetYTouchRight.isClicking){
                
                if(isLeftPressed || OffsetYTouchLeft.isClicking){
                    GetCurrentConfig().offsetY--;
                    OffsetYLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }else if(isRightPressed || OffsetYTouchRight.isClicking){
                    GetCurrentConfig().offsetY++;
                    OffsetYRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }

            }else if(lastSelectedGameObject == SizeButton.gameObject && (isLeftPressed | isRightPressed) || SizeTouchLeft.isClicking || SizeTouchRight.isClicking){
                
                if(isLeftPressed || SizeTouchLeft.isClicking){
                    GetCurrentConfig().size--;
                    SizeLeft.sprite = LeftConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }else if(isRightPressed || SizeTouchRight.isClicking){
                    GetCurrentConfig().size++;
                    SizeRight.sprite = RightConfirmSprite;
                    delayInputTimer = INPUT_REPEAT_DELAY;
                }
            }
        }

        /// <summary>
        /// Runs every frame from Update: resets the three config buttons to their plain sprites,
        /// gives the selected one its confirm sprite, writes the current values and re-applies the
        /// layout to the preview buttons.
        /// </summary>
        private void UpdateText(){
            ConfigLeftButton.image.sprite = LeftSprite;
            ConfigRightButton.image.sprite = RightSprite;
            ConfigAttackButton.image.sprite = AttackSprite;
            if(selectedTouchButtonNum == 0){
                ConfigLeftButton.image.sprite = LeftConfirmSprite;
            }else if(selectedTouchButtonNum == 1){
                ConfigRightButton.image.sprite = RightConfirmSprite;
            }else if(selectedTouchButtonNum == 2){
                ConfigAttackButton.image.sprite = AttackConfirmSprite;
            }

            InputManager.TouchButtonConfiguration config = GetCurrentConfig();

            OffsetXText.text = config.offsetX.ToString();
            OffsetYText.text = config.offsetY.ToString();
            SizeText.text = config.size.ToString();
            
            // A new TouchButtonsBaseConfig is passed, so the preview is laid out from the class
            // defaults, not from where these buttons sit in the scene.
            Singleton<InputManager>.Instance.ApplyTouchButtonsConfig(ConfigLeftButton.gameObject, ConfigRightButton.gameObject, ConfigAttackButton.gameObject, new TouchButtonsBaseConfig());
        }

        private void OnClickExitButton(){
            // Clicks during the opening or step delay are ignored, as on the keyboard path.
            if(delayInputTimer > 0){
                return;
            }
            CloseMenu();
        }

        private void OnClickConfigButton(int num){
            selectedTouchButtonNum = num;
            UpdateText();
        }

        private void ResetButtonToDefault(){
            // The reset values are shown and applied at once by UpdateText but saved only when the
            // menu closes.
            Singleton<InputManager>.Instance.SetDefaultTouchButtonConfig();
            UpdateText();
        }

        /// <summary>
        /// Returns the object InputManager holds for the selected button, so the ++ and -- in
        /// CheckUpdateInput change it in place; any number other than 1 or 2 falls back to the left
        /// button.
        /// </summary>
        private InputManager.TouchButtonConfiguration GetCurrentConfig(){
            InputManager.TouchButtonConfiguration config = Singleton<InputManager>.Instance.touchButtonConfigLeft;
            if(selectedTouchButtonNum == 1){
                config = Singleton<InputManager>.Instance.touchButtonConfigRight;
            }else if(selectedTouchButtonNum == 2){
                config = Singleton<InputManager>.Instance.touchButtonConfigAttack;
            }

            return config;
        }
    }
}
