/*
 * Runs the top online menu. It logs in to EOS when opened, then offers quick match, creating or
 * finding a lobby, joining one by id, and editing the player name. StartMenu loads Steam match
 * stats if Steam is initialized, opens a message box and starts an asynchronous login. Update then
 * polls EOSManager through a three-state machine and reads menu input only once logged in. While
 * any of the four sub-menus is open, both keyboard input and button clicks are ignored, and
 * closing one sets a 0.25 s input lock. Lobby actions are async void handlers that await
 * EOSManager or SteamManager and report failure through the message sub-menu.
 */
using System.Collections.Generic;
using Epic.OnlineServices;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Footsies
{
public class OnlineMenuController : SubMenu
{
    [SerializeField]
    private Button CreateLobby;
    [SerializeField]
    private Button JoinLobby;
    [SerializeField]
    private InputField JoinLobbyInputField;
    [SerializeField]
    private Button FindLobbyButton;
    [SerializeField]
    private Button QuickMatchButton;
    [SerializeField]
    private Button PlayerNameButton;
    [SerializeField]
    private InputField PlayerNameInputField;
    [SerializeField]
    private Button ExitButton;
    [SerializeField]
    private Text TotalWinsText;

    // Sub Menu
    [SerializeField]
    private CreateLobbyMenuController CreateLobbyMenu;
    [SerializeField]
    private FindLobbyMenuController FindLobbyMenu;
    [SerializeField]
    private InvitationMenuController InvitationMenu;
    [SerializeField]
    private GeneralMessageSubMenu MessageMenu;
    
    [SerializeField]
    private Sprite LeftSprite;
    [SerializeField]
    private Sprite LeftConfirmSprite;
    [SerializeField]
    private Sprite RightSprite;
    [SerializeField]
    private Sprite RightConfirmSprite;

    /// <summary>
    /// Every sub-menu that blocks this menu's input while open; filled in Awake.
    /// </summary>
    private List<SubMenu> subMenuList = new List<SubMenu>();

    private enum MenuState
    {
        LoggingIn,
        FailedToLogIn,
        LoggedIn,
    }
    /// <summary>
    /// Drives Update: LoggingIn waits for the login to finish, FailedToLogIn waits for the error
    /// message to close, and LoggedIn handles invites and input.
    /// </summary>
    private MenuState menuState = MenuState.LoggedIn;

    private GameObject lastSelectedGameObject = null;
    private float delayInputTimer = 0.0f;

    private void Awake()
    {
        // Set default player name
        NetworkService.Instance.SetDefaultOnlinePlayerName();
        PlayerNameInputField.text = NetworkService.Instance.onlinePlayerName;
        PlayerNameInputField.onEndEdit.AddListener((a) =>
        {
            // When editing ends, banned words are replaced first, and an empty result falls back
            // to the default name.
            PlayerNameInputField.text = NetworkService.replaceBannedWords(PlayerNameInputField.text);
            if(PlayerNameInputField.text == string.Empty)
            {
                NetworkService.Instance.SetDefaultOnlinePlayerName();
            }
            else
            {
                NetworkService.Instance.SetOnlinePlayerName(PlayerNameInputField.text);
            }
            // The field is then rewritten from the stored name, so it always shows what
            // NetworkService kept.
            PlayerNameInputField.text = NetworkService.Instance.onlinePlayerName;
        });

        ExitButton.onClick.AddListener(() => 
        {
            OnClickExitButton();
        });
        CreateLobby.onClick.AddListener(() =>
        {
            OnClickCreateLobby();
        });
        JoinLobby.onClick.AddListener(() => 
        {
            OnClickJoinLobby();
        });
        FindLobbyButton.onClick.AddListener(() =>
        {
            OnClickFindLobby();
        });
        QuickMatchButton.onClick.AddListener(() =>
        {
            OnClickQuickMatchButton();
        });
        PlayerNameButton.onClick.AddListener(() =>
        {
            OnClickPlayerName();
        });

        // Order does not matter here, because IsSubMenuOpened only checks whether any one of them
        // is open.
        subMenuList.Add(CreateLobbyMenu);
        subMenuList.Add(InvitationMenu);
        subMenuList.Add(FindLobbyMenu);
        subMenuList.Add(MessageMenu);

        CreateLobbyMenu.OnCloseHandler += () => 
        {
            // Returning from a sub-menu locks input for 0.25 s so a press carried over from it is
            // not acted on here, and puts focus back on the button that opened it.
            delayInputTimer = 0.25f;
            lastSelectedGameObject = CreateLobby.gameObject;
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        };
        FindLobbyMenu.OnCloseHandler += () => 
        {
            delayInputTimer = 0.25f;
            lastSelectedGameObject = FindLobbyButton.gameObject;
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        };
        MessageMenu.OnCloseHandler += () => 
        {
            // The message menu only sets the lock; focus stays wherever it was.
            delayInputTimer = 0.25f;
        };
    }

    public override void StartMenu()
    {
        gameObject.SetActive(true);
        delayInputTimer = 0.25f;
        lastSelectedGameObject = QuickMatchButton.gameObject;
        EventSystem.current.SetSelectedGameObject(null);
        EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);

        menuState = MenuState.LoggedIn;

        if(SteamManager.Instance.isInitialized)
        {
            // Stats are read only when Steam is initialized; otherwise the values already in
            // GameManager are kept and shown below.
            GameManager.Instance.onlineMatchNum = SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_NUM);
            GameManager.Instance.onlineMatchWins = SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_WIN);
        }

        // Login to EOS
        menuState = MenuState.LoggingIn;
        MessageMenu.StartMenu();
        MessageMenu.SetText("Logging in...", -1.0f, 1.0f, false);
        // This only starts the login; Update picks up the result by polling EOSManager.isLoggingIn
        // each frame.
        EOSManager.Instance.Connect_Login_Async();
        
        if(TotalWinsText != null)
        {
            TotalWinsText.text = GameManager.Instance.onlineMatchWins.ToString();
        }
    }

    private void Update()
    {
        if(EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }
        else
        {
            lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
        }

        switch(menuState)
        {
            case MenuState.LoggingIn:
            {
                if(EOSManager.Instance.isLoggingIn == false)
                {
                    // After login stops running, success closes the message and reloads the name
                    // field from NetworkService; anything else counts as a failure.
                    if(NetworkService.Instance.isLoggedIn)
                    {
                        menuState = MenuState.LoggedIn;
                        MessageMenu.CloseMenu();
                        PlayerNameInputField.text = NetworkService.Instance.onlinePlayerName;
                    }
                    else
                    {
                        OnFailedLogIn();
                    }
                }
            } break;
            case MenuState.FailedToLogIn:
            {
                // Close once the failed log in message is closed
                if(MessageMenu.isOpen == false)
                {
                    CloseMenu();
                }
            } break;
            case MenuState.LoggedIn:
            {
                // Detect startup lobby invite
                if(SteamManager.Instance.hasStartupLobbyInvite)
                {
                    OnStartupJoinLobby();
                    // Cleared right after the join starts, so the invite is handled once.
                    // OnStartupJoinLobby returns at its first await, before this line runs.
                    SteamManager.Instance.hasStartupLobbyInvite = false;
                }

                // Menu input is read only in the LoggedIn state, so nothing can be chosen during
                // login or after it fails.
                CheckUpdateInput();

            } break;
        }
    }

    private void CheckUpdateInput()
    {
        // If submenu is open, do no accept input
        if(IsSubMenuOpened())
        {
            return;
        }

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

        // Submit is routed by the last selected object. Buttons are fired through onClick.Invoke,
        // so the same guarded handlers run as for a mouse click.
        bool submitPressed = InputManager.Instance.IsSubmitPressed();
        InputManager.Instance.IsUILeftPressed();
        InputManager.Instance.IsUIRightPressed();

        if(lastSelectedGameObject == ExitButton.gameObject && 
           submitPressed)
        {
            CloseMenu();
            return;
        }

        if(lastSelectedGameObject == CreateLobby.gameObject && 
           submitPressed)
        {
            CreateLobby.onClick.Invoke();
            return;
        }

        if(lastSelectedGameObject == JoinLobby.gameObject && 
          submitPressed)
        {
            // Submitting on Join with an empty id does nothing here, whereas a click on Join moves
            // focus to the id field.
            if(JoinLobbyInputField.text != string.Empty)
            {
                JoinLobby.onClick.Invoke();
            }
            return;
        }

        if(lastSelectedGameObject == QuickMatchButton.gameObject && 
           submitPressed)
        {
            QuickMatchButton.onClick.Invoke();
            return;
        }

        // enter key
        if(Keyboard.current.enterKey.wasPressedThisFrame ||
           Keyboard.current.numpadEnterKey.wasPressedThisFrame)
        {
            // Enter joins from anywhere in the menu once an id has been typed, for example right
            // after typing in the field.
            if(JoinLobbyInputField.text != string.Empty)
            {
                JoinLobby.onClick.Invoke();
                return;
            }
        }
    }

    private bool IsSubMenuOpened()
    {
        // Returns true as soon as any listed sub-menu reports isOpen; an empty list would give
        // false.
        foreach(SubMenu subMenu in subMenuList)
        {
            if(subMenu.isOpen)
            {
                return true;
            }
        }

        return false;
    }

    private void OnClickExitButton()
    {
        // If submenu is open, do no accept input
        if(IsSubMenuOpened())
        {
            return;
        }
        
        if (delayInputTimer > 0.0f)
        {
            return;
        }

        CloseMenu();
    }

    private void OnClickViewInvitationButton()
    {
        // If submenu is open, do no accept input
        if(IsSubMenuOpened())
        {
            return;
        }
        
        if (delayInputTimer > 0.0f)
        {
            return;
        }

        InvitationMenu.StartMenu();
    }

    private void OnClickCreateLobby()
    {
        // If submenu is open, do no accept input
        if(IsSubMenuOpened())
        {
            return;
        }

        if (delayInputTimer > 0.0f)
        {
            return;
        }

        CreateLobbyMenu.StartMenu();
    }

    private async void OnClickJoinLobby()
    {
        // If submenu is open, do no accept input
        if(IsSubMenuOpened())
        {
            return;
        }

        if (delayInputTimer > 0.0f)
        {
            return;
        }

        string id = JoinLobbyInputField.text;
        // An empty id moves focus to the input field instead of starting a search.
        if(id == string.Empty)
        {
            lastSelectedGameObject = JoinLobbyInputField.gameObject;
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }
        else
        {
            MessageMenu.StartMenu();
            MessageMenu.SetText("Finding lobby...", 5.0f, 5.0f, false);
            // Success is judged only by isLobbyValid after the await; on failure the message is
            // replaced by an error.
            await EOSManager.Instance.JoinLobby(id);
            if(EOSManager.Instance.isLobbyValid == false)
            {
                MessageMenu.SetText("Cannot find lobby", 3.0f, 1.0f, false);
            }
        }
    }

    private async void OnClickFindLobby()
    {
        // If submenu is open, do no accept input
        if(IsSubMenuOpened())
        {
            return;
        }

        if (delayInputTimer > 0.0f)
        {
            return;
        }

        MessageMenu.StartMenu();
        MessageMenu.SetText("Finding lobby...", 5.0f, 5.0f, false);
        // Starts empty, so if FindLobby throws, the exception is only logged and the find menu
        // still opens with no entries.
        List<EOSManager.LobbyData> lobbyList = new List<EOSManager.LobbyData>();
        try
        {
            lobbyList = await EOSManager.Instance.FindLobby();
        }
        catch(System.Exception e)
        {
            Debug.Log(e.StackTrace);
        }

        MessageMenu.CloseMenu();
        FindLobbyMenu.StartMenu();
        // The list is handed over after StartMenu has opened the find menu.
        FindLobbyMenu.SetupData(lobbyList);
    }
    
    private async void OnClickQuickMatchButton()
    {
        // If submenu is open, do no accept input
        if(IsSubMenuOpened())
        {
            return;
        }

        if (delayInputTimer > 0.0f)
        {
            return;
        }

        MessageMenu.StartMenu();
        MessageMenu.SetText("Finding available lobby...", 5.0f, 5.0f, false);
        // Quick match first tries to join an existing lobby and creates one only when that leaves
        // no valid lobby.
        await EOSManager.Instance.JoinQuickMatchLobby();
        if(EOSManager.Instance.isLobbyValid)
        {
            // Joined available quick match lobby
            MessageMenu.CloseMenu();
        }
        else
        {
            // Create lobby
            MessageMenu.SetText("Creating lobby...", 15.0f, 15.0f, false);
            // The creation result is also judged by isLobbyValid; only a failure changes the
            // message here.
            await EOSManager.Instance.CreateQuickMatchLobby();
            if(EOSManager.Instance.isLobbyValid == false)
            {
                MessageMenu.SetText("Cannot create lobby", 3.0f, 1.0f, false);
            }
        }
    }

    private void OnClickPlayerName()
    {
        // If submenu is open, do no accept input
        if(IsSubMenuOpened())
        {
            return;
        }

        if (delayInputTimer > 0.0f)
        {
            return;
        }
        
        // This only moves focus into the name field; the name itself is saved by the onEndEdit
        // listener set in Awake.
        lastSelectedGameObject = PlayerNameInputField.gameObject;
        EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
    }

    private async void OnStartupJoinLobby()
    {
        // This runs without the sub-menu and delay checks, because Update calls it directly
        // instead of a user press.
        MessageMenu.StartMenu();
        MessageMenu.SetText("Joining lobby...", 3.0f, 3.0f, false);
        // Joins through Steam using the invite id Steam recorded at startup; failure is judged by
        // SteamManager.isLobbyValid.
        await SteamManager.Instance.JoinLobby(SteamManager.Instance.startupLobbyInviteId);
        if(SteamManager.Instance.isLobbyValid == false)
        {
            MessageMenu.SetText("Cannot join lobby", 3.0f, 1.0f, false);
        }
    }

    private void OnFailedLogIn()
    {
        // Entering FailedToLogIn makes Update close this menu once the error message has closed.
        menuState = MenuState.FailedToLogIn;
        MessageMenu.StartMenu();
        MessageMenu.SetText("Log in failed", 3.0f, 1.0f, false);
    }
}
}
