/*
 * Shows the lobby menu for marking ready, changing the online input delay, going to spectators,
 * cancelling or leaving. Setup stores the controller and whether Ready is allowed, refreshes the
 * labels and clears the recommended-delay hint; SetRecommendInputDelay can fill that hint in
 * afterwards. Update keeps a selection alive and then CheckUpdateInput routes cancel, submit and
 * left/right input. Pointer clicks reach the same OnClick handlers directly. A single timer serves
 * as both the input lock after opening and the repeat interval for delay changes, and when it runs
 * out the arrow sprites are reset.
 */
using Epic.OnlineServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies
{
public class OnlineLobbyReadyControl : SubMenu
{
    [SerializeField]
    private Button ReadyButton;
    [SerializeField]
    private Text ReadyText;
    [SerializeField]
    private Button InputDelayButton;
    [SerializeField]
    private Text InputDelayText;
    [SerializeField]
    private Text RecommendInputDelayText;
    [SerializeField]
    private Button MoveButton;
    [SerializeField]
    private Text MoveText;
    [SerializeField]
    private Button LeaveButton;
    [SerializeField]
    private Button CancelButton;
    [SerializeField]
    private Text CancelText;
    [SerializeField]
    private Image InputDelayUILeft;
    [SerializeField]
    private Image InputDelayUIRight;
    [SerializeField]
    private Sprite LeftSprite;
    [SerializeField]
    private Sprite LeftConfirmSprite;
    [SerializeField]
    private Sprite RightSprite;
    [SerializeField]
    private Sprite RightConfirmSprite;

    /// <summary>
    /// Seconds between input delay steps while left or right is held. For example, a held touch
    /// arrow changes the delay five times per second.
    /// </summary>
    private readonly float INPUT_REPEAT_DELAY = 0.2f;

    /// <summary>
    /// Touch regions on the two arrow images. Their isClicking flag is read every frame, so holding
    /// them repeats the change.
    /// </summary>
    private TouchDetector InputDelayTouchLeft;
    private TouchDetector InputDelayTouchRight;

    /// <summary>
    /// Set by the caller of Setup; when false, Ready shows '---' and OnClickReady does nothing.
    /// </summary>
    private bool IsEnableReady = false;

    private GameObject lastSelectedGameObject = null;
    /// <summary>
    /// Input lock in seconds. StartMenu sets it to 0.1, and each input delay change sets it to
    /// INPUT_REPEAT_DELAY.
    /// </summary>
    private float delayInputTimer = 0.0f;

    private OnlineLobbyController lobbyController;

    private void Awake()
    {
        // Looked up once so the per-frame input check needs no component search.
        InputDelayTouchLeft = InputDelayUILeft.GetComponent<TouchDetector>();
        InputDelayTouchRight = InputDelayUIRight.GetComponent<TouchDetector>();

        ReadyButton.onClick.AddListener(() =>
        {
            OnClickReady();
        });
        MoveButton.onClick.AddListener(() =>
        {
            OnClickMove();
        });
        CancelButton.onClick.AddListener(() =>
        {
            OnClickCancel();
        });
        LeaveButton.onClick.AddListener(() =>
        {
            OnClickLeave();
        });
    }

    private void OnDestroy()
    {
        ReadyButton.onClick.RemoveListener(() =>
        {
            OnClickReady();
        });
        MoveButton.onClick.RemoveListener(() =>
        {
            OnClickMove();
        });
        CancelButton.onClick.RemoveListener(() =>
        {
            OnClickCancel();
        });
        LeaveButton.onClick.RemoveListener(() =>
        {
            OnClickLeave();
        });
    }

    private void Update()
    {
        // Keeps something selected at all times so keyboard and gamepad navigation never lose
        // focus.
        if(EventSystem.current.currentSelectedGameObject == null)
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
        base.StartMenu();

        gameObject.SetActive(true);
        delayInputTimer = 0.1f;
        lastSelectedGameObject = ReadyButton.gameObject;
        // Clearing first makes the next call count as a change even if ReadyButton was already
        // selected.
        EventSystem.current.SetSelectedGameObject(null);
        EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
    }

    public void Setup(OnlineLobbyController controller, bool enableReady)
    {
        lobbyController = controller;
        IsEnableReady = enableReady;
        SetupLobby();
        // The hint is cleared on every Setup, so a recommendation shows only after
        // SetRecommendInputDelay is called again.
        ResetRecommendInputDelay();
    }

    public void SetRecommendInputDelay(int delay)
    {
        // The hint text is optional; without it, both hint methods do nothing.
        if(RecommendInputDelayText != null)
        {
            // Example: a delay of 3 shows '(RECOMMEND=3)'.
            RecommendInputDelayText.text = string.Format("(RECOMMEND={0})", delay);
        }
    }

    public void ResetRecommendInputDelay()
    {
        if(RecommendInputDelayText != null)
        {
            RecommendInputDelayText.text = string.Empty;
        }
    }

    private void SetupLobby()
    {
        // Shows the delay already stored in GameManager, so the value carries over between
        // openings.
        UpdateInputDelayText();
        if(!IsEnableReady)
        {
            ReadyText.text = "---";
        }
        else
        {
            ReadyText.text = "READY";
        }
    }

    private void CheckUpdateInput()
    {
        // Input Delay
        if (delayInputTimer > 0.0f)
        {
            delayInputTimer -= Time.deltaTime;
            // When the lock runs out, both arrows return to their normal sprites, ending the
            // pressed look set by a delay change.
            if (delayInputTimer <= 0.0f)
            {
                InputDelayUILeft.sprite = LeftSprite;
                InputDelayUIRight.sprite = RightSprite;
            }
            else
            {
                // While the lock runs, every input, including cancel and submit, is skipped.
                return;
            }
        }

        // General Input
        if (InputManager.Instance.IsCancelPressed())
        {
            CloseMenu();
            return;
        }

        bool submitPressed = InputManager.Instance.IsSubmitPressed();
        // Submit acts on whichever button was last selected; the checks return early, so only one
        // action runs per frame.
        if(lastSelectedGameObject == ReadyButton.gameObject && 
            submitPressed)
        {
            OnClickReady();
            return;
        }

        if(lastSelectedGameObject == MoveButton.gameObject && 
            submitPressed)
        {
            OnClickMove();
            return;
        }

        if(lastSelectedGameObject == CancelButton.gameObject && 
            submitPressed)
        {
            OnClickCancel();
            return;
        }

        if(lastSelectedGameObject == LeaveButton.gameObject && 
            submitPressed)
        {
            OnClickLeave();
            return;
        }

        // 入力ディレイの操作
        if(lastSelectedGameObject == InputDelayButton.gameObject && 
           InputManager.Instance.IsUILeftPressed() ||
           InputDelayTouchLeft.isClicking)
        {
            // By operator precedence, a held left touch region changes the delay whatever is
            // selected, while a left key or button press counts only while InputDelayButton is
            // selected; the right branch works the same way. At delay 0 the subtraction wraps to
            // 4294967295, which SetNewInputDelay turns back into 0.
            SetNewInputDelay(GameManager.Instance.onlineInputDelay - 1u);
            InputDelayUILeft.sprite = LeftConfirmSprite;
            // Locking input for 0.2 s turns a held press into one step per interval instead of one
            // per frame, and it also blocks the other buttons for that time.
            delayInputTimer = INPUT_REPEAT_DELAY;
        }
        else if(lastSelectedGameObject == InputDelayButton.gameObject && 
                InputManager.Instance.IsUIRightPressed() ||
                InputDelayTouchRight.isClicking)
        {
            // At delay 9 the result is 10, which is clamped back to 9.
            SetNewInputDelay(GameManager.Instance.onlineInputDelay + 1u);
            InputDelayUIRight.sprite = RightConfirmSprite;
            delayInputTimer = INPUT_REPEAT_DELAY;
        }
    }

    private void SetNewInputDelay(uint newDelay)
    {
        // Limits the delay to 0 through 9. Casting to int first makes a wrapped value such as
        // 4294967295 become -1 and clamp to 0 instead of 9.
        newDelay = (uint)Mathf.Clamp((int)newDelay, 0, 9);
        // The new delay is written straight into GameManager, so anything reading onlineInputDelay
        // sees it immediately.
        GameManager.Instance.onlineInputDelay = newDelay;
        UpdateInputDelayText();
    }

    private void UpdateInputDelayText()
    {
        InputDelayText.text = GameManager.Instance.onlineInputDelay + "";
    }

    private void OnClickMove()
    {
        if (delayInputTimer > 0.0f)
        {
            return;
        }

        // Move here always asks to go to spectators, by setting a request flag in lobby member
        // data.
        EOSManager.Instance.currentLobby.SetMemberData(LobbyDefine.DATA_TO_SPECTATOR_REQUEST, LobbyDefine.DATA_TRUE);
        CloseMenu();
    }

    private void OnClickReady()
    {
        if (delayInputTimer > 0.0f)
        {
            return;
        }

        // Ready was disabled by Setup, so the press is ignored and the menu stays open.
        if(!IsEnableReady)
        {
            return;
        }

        // Sets the ready request flag in lobby member data, then closes without waiting for it to
        // take effect.
        EOSManager.Instance.currentLobby.SetMemberData(LobbyDefine.DATA_READY_REQUEST, LobbyDefine.DATA_TRUE);
        CloseMenu();
    }

    private void OnClickCancel()
    {
        if (delayInputTimer > 0.0f)
        {
            return;
        }
        
        CloseMenu();
    }

    private void OnClickLeave()
    {
        if (delayInputTimer > 0.0f)
        {
            return;
        }

        // Leave skips CloseMenu and loads the title scene directly.
        GameManager.Instance.LoadTitleScene();
    }
}
}
