/*
 * Runs the training-mode options menu, where the player steps five settings in
 * GameManager.Instance.trainingOptions backward or forward. Input comes from the selected row plus
 * left/right input, or from touch arrows beside each row. StartMenu opens the menu, and Update
 * then keeps an EventSystem selection alive and calls CheckUpdateInput every frame. Each change
 * wraps the value around, writes it back to the shared options and calls UpdateText to refresh
 * every label. It also lights the pressed arrow and locks input briefly, and the sprites reset
 * when the lock expires.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Footsies
{
	/// <summary>
	/// A SubMenu whose rows each pair a selectable Button with a left arrow image, a right arrow
	/// image and a value label.
	/// </summary>
	public class TrainingModeOptionController : SubMenu
	{
		[SerializeField] private Button P2ControlButton;
		[SerializeField] private Image P2ControlLeft;
		[SerializeField] private Image P2ControlRight;
		[SerializeField] private Text P2ControlText;

		[SerializeField] private Button ShieldsButton;
		[SerializeField] private Image ShieldsLeft;
		[SerializeField] private Image ShieldsRight;
		[SerializeField] private Text ShieldsText;

		[SerializeField] private Button Shields2Button;
		[SerializeField] private Image Shields2Left;
		[SerializeField] private Image Shields2Right;
		[SerializeField] private Text Shields2Text;

		[SerializeField] private Button AutoBlockButton;
		[SerializeField] private Image AutoBlockLeft;
		[SerializeField] private Image AutoBlockRight;
		[SerializeField] private Text AutoBlockText;

		[SerializeField] private Button RecoveryActionButton;
		[SerializeField] private Image RecoveryActionLeft;
		[SerializeField] private Image RecoveryActionRight;
		[SerializeField] private Text RecoveryActionText;

		[SerializeField] private Button CloseButton;

		/// <summary>
		/// Each arrow shows its Confirm sprite while the input lock after a change is running, and
		/// its plain sprite otherwise.
		/// </summary>
		[SerializeField] private Sprite LeftSprite;
		[SerializeField] private Sprite LeftConfirmSprite;
		[SerializeField] private Sprite RightSprite;
		[SerializeField] private Sprite RightConfirmSprite;

		/// <summary>
		/// These are read from the arrow images in Awake and polled through isClicking each frame.
		/// If a touch still reports clicking when the 0.1 s lock ends, it steps the value again.
		/// </summary>
		private TouchDetector p2ControlTouchLeft;
		private TouchDetector p2ControlTouchRight;
		private TouchDetector shieldsTouchLeft;
		private TouchDetector shieldsTouchRight;
		private TouchDetector shields2TouchLeft;
		private TouchDetector shields2TouchRight;
		private TouchDetector autoBlockTouchLeft;
		private TouchDetector autoBlockTouchRight;
		private TouchDetector recoveryActionTouchLeft;
		private TouchDetector recoveryActionTouchRight;

		/// <summary>
		/// Holds the row that left/right input applies to, and the object to reselect if the
		/// EventSystem ends up with nothing selected.
		/// </summary>
		private GameObject lastSelectedGameObject;
		/// <summary>
		/// Seconds left during which menu input is ignored. While it is above zero, both
		/// CheckUpdateInput and the close button do nothing.
		/// </summary>
		private float delayInputTimer = 0.0f;

		private void Awake()
		{
			// Each arrow image must carry a TouchDetector, because CheckUpdateInput reads these
			// references without null checks.
			p2ControlTouchLeft = P2ControlLeft.GetComponent<TouchDetector>();
			p2ControlTouchRight = P2ControlRight.GetComponent<TouchDetector>();
			shieldsTouchLeft = ShieldsLeft.GetComponent<TouchDetector>();
			shieldsTouchRight = ShieldsRight.GetComponent<TouchDetector>();
			shields2TouchLeft = Shields2Left.GetComponent<TouchDetector>();
			shields2TouchRight = Shields2Right.GetComponent<TouchDetector>();
			autoBlockTouchLeft = AutoBlockLeft.GetComponent<TouchDetector>();
			autoBlockTouchRight = AutoBlockRight.GetComponent<TouchDetector>();
			recoveryActionTouchLeft = RecoveryActionLeft.GetComponent<TouchDetector>();
			recoveryActionTouchRight = RecoveryActionRight.GetComponent<TouchDetector>();

			CloseButton.onClick.AddListener(() => OnClickCloseButton());
			// Fills the labels from the current options so they are correct before the menu is
			// first opened.
			UpdateText();
		}

		// Update is called once per frame
		void Update()
		{
			// Reselecting the last row keeps keyboard and controller navigation working when the
			// selection is cleared.
			if (EventSystem.current.currentSelectedGameObject == null)
			{
				EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
			}
			else
			{
				lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
			}

			CheckUpdateInput();
		}

		public override void StartMenu()
		{
			this.gameObject.SetActive(true);
			// Blocks input for the first 0.25 s after opening.
			delayInputTimer = 0.25f;
			lastSelectedGameObject = P2ControlButton.gameObject;
			// Clearing the selection first makes the EventSystem treat the P2 control button as
			// newly selected, even if it was already selected.
			EventSystem.current.SetSelectedGameObject(null);
			EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
		}

		private void CheckUpdateInput()
		{
			// While locked, the timer counts down by frame time. On the frame it reaches zero, all
			// arrows get their plain sprites back and input is processed in that same frame. For
			// example, a 0.1 s lock at 60 fps lasts about six frames.
			if (delayInputTimer > 0.0f)
			{
				delayInputTimer -= Time.deltaTime;
				if (delayInputTimer <= 0.0f)
				{
					P2ControlLeft.sprite = LeftSprite;
					P2ControlRight.sprite = RightSprite;

					ShieldsLeft.sprite = LeftSprite;
					ShieldsRight.sprite = RightSprite;

					Shields2Left.sprite = LeftSprite;
					Shields2Right.sprite = RightSprite;

					AutoBlockLeft.sprite = LeftSprite;
					AutoBlockRight.sprite = RightSprite;

					RecoveryActionLeft.sprite = LeftSprite;
					RecoveryActionRight.sprite = RightSprite;
				}
				else
				{
					return;
				}
			}

			// Cancel closes the menu whatever row is selected, and it takes priority over all
			// other input this frame.
			if (InputManager.Instance.IsCancelPressed())
			{
				CloseMenu();
				return;
			}

			bool isSubmit = InputManager.Instance.IsSubmitPressed();
			bool isLeft = InputManager.Instance.IsUILeftPressed();
			bool isRight = InputManager.Instance.IsUIRightPressed();
			// The else-if chain applies at most one change per frame, earliest branch first. Touch
			// arrows act regardless of which row is selected.
			if (lastSelectedGameObject == CloseButton.gameObject && isSubmit)
			{
				CloseMenu();
			}
			else if ((lastSelectedGameObject == P2ControlButton.gameObject && isLeft) || p2ControlTouchLeft.isClicking)
			{
				ChangeP2Control(false);
				P2ControlLeft.sprite = LeftConfirmSprite;
				// The 0.1 s lock keeps the confirm sprite visible and spaces out repeated steps
				// from a held input.
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == P2ControlButton.gameObject && isRight) || p2ControlTouchRight.isClicking)
			{
				ChangeP2Control(true);
				P2ControlRight.sprite = RightConfirmSprite;
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == ShieldsButton.gameObject && isLeft) || shieldsTouchLeft.isClicking)
			{
				ChangeShields(false);
				ShieldsLeft.sprite = LeftConfirmSprite;
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == ShieldsButton.gameObject && isRight) || shieldsTouchRight.isClicking)
			{
				ChangeShields(true);
				ShieldsRight.sprite = RightConfirmSprite;
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == Shields2Button.gameObject && isLeft) || shields2TouchLeft.isClicking)
			{
				// The second argument targets shield2Num instead of shieldNum.
				ChangeShields(false, true);
				Shields2Left.sprite = LeftConfirmSprite;
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == Shields2Button.gameObject && isRight) || shields2TouchRight.isClicking)
			{
				ChangeShields(true, true);
				Shields2Right.sprite = RightConfirmSprite;
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == AutoBlockButton.gameObject && isLeft) || autoBlockTouchLeft.isClicking)
			{
				ChangeAutoBlock(false);
				AutoBlockLeft.sprite = LeftConfirmSprite;
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == AutoBlockButton.gameObject && isRight) || autoBlockTouchRight.isClicking)
			{
				ChangeAutoBlock(true);
				AutoBlockRight.sprite = RightConfirmSprite;
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == RecoveryActionButton.gameObject && isLeft) || recoveryActionTouchLeft.isClicking)
			{
				ChangeRecoveryAction(false);
				RecoveryActionLeft.sprite = LeftConfirmSprite;
				delayInputTimer = 0.1f;
			}
			else if ((lastSelectedGameObject == RecoveryActionButton.gameObject && isRight) || recoveryActionTouchRight.isClicking)
			{
				ChangeRecoveryAction(true);
				RecoveryActionRight.sprite = RightConfirmSprite;
				delayInputTimer = 0.1f;
			}
		}

		/// <summary>
		/// The _MAX enum member is used as the value count, so the index wraps within 0 to _MAX-1.
		/// With three values before _MAX, stepping forward from 2 gives 0, and stepping back from 0
		/// gives 2.
		/// </summary>
		private void ChangeP2Control(bool isPlus)
		{
			int length = (int)TrainingOptions.P2ControlType._MAX;
			int newIndex = (int)GameManager.Instance.trainingOptions.p2Control;
			if (isPlus)
			{
				newIndex++;
				if (newIndex >= length)
				{
					newIndex = 0;
				}
			}
			else
			{
				newIndex--;
				if (newIndex < 0)
				{
					newIndex = length - 1;
				}
			}

			GameManager.Instance.trainingOptions.p2Control = (TrainingOptions.P2ControlType)newIndex;

			UpdateText();
		}

		private void ChangeShields(bool isPlus, bool isP2 = false)
		{
			// Unlike the enum options, the upper bound here is inclusive, so values run from 0 to
			// INFINITE_GUARD_HEALTH. Stepping forward from the maximum gives 0, and stepping back
			// from 0 gives the maximum.
			int maxShields = Fighter.INFINITE_GUARD_HEALTH;
			int newIndex = isP2 ? GameManager.Instance.trainingOptions.shield2Num : GameManager.Instance.trainingOptions.shieldNum;
			if (isPlus)
			{
				newIndex++;
				if (newIndex > maxShields)
				{
					newIndex = 0;
				}
			}
			else
			{
				newIndex--;
				if (newIndex < 0)
				{
					newIndex = maxShields;
				}
			}

			if (isP2)
			{
				GameManager.Instance.trainingOptions.shield2Num = newIndex;
			}
			else
			{
				GameManager.Instance.trainingOptions.shieldNum = newIndex;
			}

			UpdateText();
		}

		/// <summary>
		/// Uses the same wrap-around as ChangeP2Control, bounded by AutoBlockType._MAX.
		/// </summary>
		private void ChangeAutoBlock(bool isPlus)
		{
			int length = (int)TrainingOptions.AutoBlockType._MAX;
			int newIndex = (int)GameManager.Instance.trainingOptions.autoBlock;
			if (isPlus)
			{
				newIndex++;
				if (newIndex >= length)
				{
					newIndex = 0;
				}
			}
			else
			{
				newIndex--;
				if (newIndex < 0)
				{
					newIndex = length - 1;
				}
			}

			GameManager.Instance.trainingOptions.autoBlock = (TrainingOptions.AutoBlockType)newIndex;

			UpdateText();
		}

		/// <summary>
		/// Uses the same wrap-around as ChangeP2Control, bounded by RecoveryActionType._MAX.
		/// </summary>
		private void ChangeRecoveryAction(bool isPlus)
		{
			int length = (int)TrainingOptions.RecoveryActionType._MAX;
			int newIndex = (int)GameManager.Instance.trainingOptions.recoveryAction;
			if (isPlus)
			{
				newIndex++;
				if (newIndex >= length)
				{
					newIndex = 0;
				}
			}
			else
			{
				newIndex--;
				if (newIndex < 0)
				{
					newIndex = length - 1;
				}
			}

			GameManager.Instance.trainingOptions.recoveryAction = (TrainingOptions.RecoveryActionType)newIndex;

			UpdateText();
		}

		// Input Actions

		private void OnClickCloseButton()
		{
			// Clicks during the input lock are dropped, so a close cannot land in the same moment
			// as the menu opening or a value change.
			if (delayInputTimer > 0.0f)
			{
				return;
			}

			CloseMenu();
		}

		/// <summary>
		/// Rewrites all five labels from the shared options every time, whichever value changed.
		/// Enum values display their member names through ToString.
		/// </summary>
		private void UpdateText()
		{
			P2ControlText.text = GameManager.Instance.trainingOptions.p2Control.ToString();
			// Any shield count above 3 is shown as INFINITE rather than as a number.
			if (GameManager.Instance.trainingOptions.shieldNum > 3)
			{
				ShieldsText.text = "INFINITE";
			}
			else
			{
				ShieldsText.text = GameManager.Instance.trainingOptions.shieldNum.ToString();
			}
			if (GameManager.Instance.trainingOptions.shield2Num > 3)
			{
				Shields2Text.text = "INFINITE";
			}
			else
			{
				Shields2Text.text = GameManager.Instance.trainingOptions.shield2Num.ToString();
			}
			AutoBlockText.text = GameManager.Instance.trainingOptions.autoBlock.ToString();
			// FDASH and BDASH get spelled-out labels, and every other recovery action shows its
			// enum name.
			if (GameManager.Instance.trainingOptions.recoveryAction == TrainingOptions.RecoveryActionType.FDASH)
			{
				RecoveryActionText.text = "FORWARD DASH";
			}
			else if (GameManager.Instance.trainingOptions.recoveryAction == TrainingOptions.RecoveryActionType.BDASH)
			{
				RecoveryActionText.text = "BACK DASH";
			}
			else
			{
				RecoveryActionText.text = GameManager.Instance.trainingOptions.recoveryAction.ToString();
			}
		}
	}
}
