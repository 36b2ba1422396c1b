/*
 * Shows a per-member action menu in the online lobby: move the selected member between standby and
 * spectating, kick them, cancel, or leave. Setup takes the lobby controller and the selected
 * member's id, and Move cannot act until it has run. It reads the lobby's two standby slots and
 * the member's name to decide which actions are offered and how the Move and Kick labels read.
 * Pointer clicks and submit input on the tracked selection both reach the same OnClick methods,
 * which ignore input while the short delay set by StartMenu is running. Moves go through the
 * controller or a member-data request flag, and kicks go through EOSManager; both then close the
 * menu.
 */
using Epic.OnlineServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies
{
public class OnlineLobbyPlayerControl : SubMenu
{
    [SerializeField]
    private Button MoveButton;
    [SerializeField]
    private Text MoveText;
    [SerializeField]
    private Button KickButton;
    [SerializeField]
    private Text KickText;
    [SerializeField]
    private Button CancelButton;
    [SerializeField]
    private Text CancelText;
    [SerializeField]
    private Button LeaveButton;

    /// <summary>
    /// True only when the local user is the lobby host and the selected member is someone else. In
    /// that case OnClickMove calls the controller instead of writing a member-data flag.
    /// </summary>
    private bool IsHost = false;
    /// <summary>
    /// Whether the selected member holds one of the two standby slots; this decides whether Move
    /// sends to standby or to spectators.
    /// </summary>
    private bool IsOnStandby = false;
    /// <summary>
    /// Cleared only when the selected member is not on standby and both slots are already taken, so
    /// there is no slot to move into.
    /// </summary>
    private bool IsMoveEnable = false;
    /// <summary>
    /// Set together with IsHost, so kicking is offered only to the host and never against the
    /// host's own entry.
    /// </summary>
    private bool IsKickEnable = false;

    /// <summary>
    /// Last object the EventSystem had selected. Update puts it back when a click on empty space
    /// clears the selection, and CheckUpdateInput compares it with the buttons to route submit
    /// input.
    /// </summary>
    private GameObject lastSelectedGameObject = null;
    /// <summary>
    /// Seconds during which input is ignored. StartMenu sets it to 0.1 so input arriving on the
    /// frames right after opening is not acted on.
    /// </summary>
    private float delayInputTimer = 0.0f;

    private OnlineLobbyController lobbyController;
    private ProductUserId selectedUserId;

    private void Awake()
    {
        MoveButton.onClick.AddListener(() =>
        {
            OnClickMove();
        });
        KickButton.onClick.AddListener(() =>
        {
            OnClickKick();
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
        MoveButton.onClick.RemoveListener(() =>
        {
            OnClickMove();
        });
        KickButton.onClick.RemoveListener(() =>
        {
            OnClickKick();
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
        lastSelectedGameObject = MoveButton.gameObject;
        // Clearing first makes the next call count as a change even if MoveButton was already
        // selected, so its selected state is applied again.
        EventSystem.current.SetSelectedGameObject(null);
        EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
    }

    public void Setup(OnlineLobbyController controller, ProductUserId userId)
    {
        lobbyController = controller;
        selectedUserId = userId;
        // Labels and flags come from the lobby state at the moment Setup runs; later lobby changes
        // do not update them until Setup is called again.
        EOSManager.LobbyData lobby = EOSManager.Instance.currentLobby;
        string playerName = lobby.GetMemberData(selectedUserId, LobbyDefine.DATA_NAME);
        // All flags are reset first so a reused menu keeps nothing from the previously selected
        // member.
        IsHost = false;
        IsOnStandby = false;
        IsMoveEnable = true;
        IsKickEnable = false;
        MoveText.text = "STANDBY";
        KickText.text = "KICK";

        // Example: the host selecting a member named Bob gets 'MOVE (Bob)' and 'KICK (Bob)'.
        // Anyone else, or the host selecting themselves, keeps 'STANDBY' and a disabled kick.
        if(selectedUserId != EOSManager.Instance.myUserId && EOSManager.Instance.IsHost())
        {
            MoveText.text = "MOVE (" + playerName + ")";
            KickText.text = "KICK (" + playerName + ")";
            IsHost = true;
            IsKickEnable = true;
        }

        OnlineLobbyController.StandbyData standbyData1 = new OnlineLobbyController.StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY1));
        OnlineLobbyController.StandbyData standbyData2 = new OnlineLobbyController.StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY2));
        // Standby slots hold the id as a string, so the selected id is converted before comparing.
        string userIdString = EOSManager.GetProductUserIdString(selectedUserId);
        if(standbyData1.hasPlayer && standbyData1.id == userIdString ||
            standbyData2.hasPlayer && standbyData2.id == userIdString)
        {
            IsOnStandby = true;
            // When the local user is already on standby, Move is labelled as the way back to
            // spectating.
            if(selectedUserId == EOSManager.Instance.myUserId)
            {
                MoveText.text = "SPECTATE";
            }
        }
        else if(standbyData1.hasPlayer && standbyData2.hasPlayer)
        {
            // Nobody can be moved into standby when both slots are filled, and SetupLobby then
            // blanks the label.
            IsMoveEnable = false;
        }

        SetupLobby();
    }

    private void SetupLobby()
    {
        // Runs last so '---' replaces any label set earlier for an action that is unavailable.
        if(!IsMoveEnable)
        {
            MoveText.text = "---";
        }
        if(!IsKickEnable)
        {
            KickText.text = "---";
        }
    }

    private void CheckUpdateInput()
    {
        // Input Delay
        if (delayInputTimer > 0.0f)
        {
            // On the frame the countdown reaches zero, the code falls through and reads input at
            // once.
            delayInputTimer -= Time.deltaTime;
            if (delayInputTimer > 0.0f)
            {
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
        // Submit acts on whichever button was last selected, and each handler re-checks its own
        // enabled flag.
        if (lastSelectedGameObject == MoveButton.gameObject &&
            submitPressed)
        {
            OnClickMove();
            return;
        }

        if (lastSelectedGameObject == KickButton.gameObject &&
            submitPressed)
        {
            OnClickKick();
            return;
        }

        if (lastSelectedGameObject == CancelButton.gameObject &&
            submitPressed)
        {
            OnClickCancel();
            return;
        }

        if (lastSelectedGameObject == LeaveButton.gameObject &&
            submitPressed)
        {
            OnClickLeave();
            return;
        }
    }

    private void OnClickMove()
    {
        // Pointer clicks arrive here directly, so the delay is checked again instead of relying on
        // CheckUpdateInput.
        if (delayInputTimer > 0.0f)
        {
            return;
        }

        if(!IsMoveEnable)
        {
            return;
        }

        // The host moving someone else goes through the lobby controller; every other case writes
        // a request flag into lobby member data.
        if(IsHost && selectedUserId != EOSManager.Instance.myUserId)
        {
            // The direction follows IsOnStandby as read at Setup time: standby members go to
            // spectators, everyone else goes to standby.
            if(IsOnStandby)
            {
                lobbyController.AddToSpectatorRequest(selectedUserId);
            }
            else
            {
                lobbyController.AddToStandbyRequest(selectedUserId);
            }
        }
        else
        {
            if(IsOnStandby)
            {
                EOSManager.Instance.currentLobby.SetMemberData(LobbyDefine.DATA_TO_SPECTATOR_REQUEST, LobbyDefine.DATA_TRUE);
            }
            else
            {
                EOSManager.Instance.currentLobby.SetMemberData(LobbyDefine.DATA_TO_STANDBY_REQUEST, LobbyDefine.DATA_TRUE);
            }
        }

        CloseMenu();
    }

    private void OnClickKick()
    {
        if (delayInputTimer > 0.0f)
        {
            return;
        }

        if(!IsKickEnable)
        {
            return;
        }

        // The menu closes right after the kick call, without waiting for any result.
        EOSManager.Instance.KickMember(selectedUserId);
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
