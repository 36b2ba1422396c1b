/*
 * Runs the online lobby screen on top of the current lobby held by EOSManager. Lobby attributes
 * and member data drive the member panels, the two standby seats, the chat box and the rules text;
 * the seats are stored as "state:id" strings that StandbyData parses. Only the host changes seats:
 * member requests are queued from lobby member data or submenu calls and applied once per frame in
 * UpdateMemberRequest. When both seats read ready, every client counts down and then loads the
 * battle scene, with its role chosen by seat. Update also answers and measures lobby ping packets
 * over P2P and leaves for the title scene if the lobby stays broken for a second.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Epic.OnlineServices;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.Lobby;
using Steamworks;
using FootsiesGGPO;

namespace Footsies
{
    /// <summary>
    /// Lobby events from EOSManager are subscribed in Awake and unsubscribed in OnDestroy;
    /// everything else runs from Update on the main thread.
    /// </summary>
    public class OnlineLobbyController : MonoBehaviour
    {
        /// <summary>
        /// Awake builds one MemberPanel per entry, and UpdateMember fills them by index in the same
        /// order as lobby.Members, so the list order here sets the on-screen order of members.
        /// </summary>
        [SerializeField] private List<GameObject> MemberPanelGameObjectList = new List<GameObject>();
        [SerializeField] private GameObject Standby1Panel;
        [SerializeField] private GameObject Standby2Panel;
        [SerializeField] private Text Standby1StatusText;
        [SerializeField] private Text Standby2StatusText;
        [SerializeField] private Text ChatText;
        [SerializeField] private InputField ChatInputField;
        [SerializeField] private Button ChatSendButton;
        [SerializeField] private Button HideButton;
        /// <summary>
        /// Found among HideButton's children in Awake; UpdateLobbyInfo sets it to "Show" or "Hide"
        /// depending on whether the lobby id is visible.
        /// </summary>
        private Text HideButtonText;
        [SerializeField] private Button CopyButton;
        [SerializeField] private Text LobbyIDText;
        [SerializeField] private Text LobbyHostText;
        [SerializeField] private Text RulesText;
        [SerializeField] private OnlineLobbyPlayerControl SubMenuPlayerControl;
        [SerializeField] private OnlineLobbyReadyControl SubMenuReadyControl;
        [SerializeField] private GeneralMessageSubMenu SubMenuMessage;
        // -------------------------------------------------------------

        public static readonly int MaxCharPerLine = 38;
        /// <summary>
        /// Line budget of the chat box. UpdateChatText estimates each entry as width /
        /// MaxCharPerLine + 1 lines and stops adding entries once the running total would pass this
        /// value.
        /// </summary>
        public static readonly int MaxLineNum = 21;

        /// <summary>
        /// One chat line; fullMessage is the only field the chat box renders.
        /// </summary>
        public class ChatEntry
        {
            public int id;
            public string name;
            public string message;
            public string fullMessage;

            public ChatEntry(int id, string name, string message)
            {
                this.id = id;
                this.name = name;
                this.message = message;
                // A non-empty name is prefixed in brackets, e.g. name "P1" with message "hi" gives
                // "[P1]hi"; an empty name shows the bare message, and a null message becomes "".
                if (name != string.Empty) {
                    this.fullMessage = "[" + name + "]" + message;
                } else {
                    this.fullMessage = message ?? "";
                }
            }
        }

        /// <summary>
        /// Wraps one panel GameObject whose text children are found by name under "TextParent".
        /// isSetup is true only between SetMember and the next SetNoMember or Disable. Ping keeps
        /// the last averaged value so OpenSubMenu can suggest an input delay.
        /// </summary>
        public class MemberPanel
        {
            public GameObject TextParent;
            public Button PanelButton;
            public Text MemberNameText;
            public Text HostMemberText;
            public Text PingLabel;
            public Text PingText;
            public Text WinLabel;
            public Text WinText;
            public bool isSetup { get; private set; }
            public int Ping;
            public ProductUserId userId;

            /// <summary>
            /// The button listener passes this panel to onClick, so a single handler can serve
            /// every panel. A child that is not found leaves its field null, and SetNoMember is
            /// only called when TextParent exists, so the panel starts hidden.
            /// </summary>
            public MemberPanel(GameObject panelGameObject, Action<MemberPanel> onClick)
            {
                PanelButton = panelGameObject.GetComponent<Button>();
                if (PanelButton != null) {
                    PanelButton.onClick.AddListener(() => {
                        onClick(this);
                    });
                }
                Transform textparentTransform = panelGameObject.transform.Find( "TextParent" );
                if (textparentTransform != null) {
                    TextParent = textparentTransform.gameObject;
                    Transform memberNameTransform = TextParent.transform.Find( "PlayerName" );
                    if (memberNameTransform != null) {
                        MemberNameText = memberNameTransform.GetComponent<Text>();
                        MemberNameText.text = string.Empty;
                    }
                    Transform hostMemberTransform = TextParent.transform.Find( "HostMember" );
                    if (hostMemberTransform != null) {
                        HostMemberText = hostMemberTransform.GetComponent<Text>();
                        HostMemberText.text = string.Empty;
                    }
                    Transform pingLabelTransform = TextParent.transform.Find("PingLabel");
                    if (pingLabelTransform != null) {
                        PingLabel = pingLabelTransform.GetComponent<Text>();
                    }
                    Transform pingTextTransform = TextParent.transform.Find("PingText");
                    if (pingTextTransform != null) {
                        PingText = pingTextTransform.GetComponent<Text>();
                        PingText.text = string.Empty;
                    }
                    Transform winLabelTransform = TextParent.transform.Find("WinLabel");
                    if (winLabelTransform != null) {
                        WinLabel = winLabelTransform.GetComponent<Text>();
                    }
                    Transform winTextTransform = TextParent.transform.Find("WinText");
                    if (winTextTransform != null) {
                        WinText = winTextTransform.GetComponent<Text>();
                    }
                    SetNoMember();
                }
            }

            public void SetMember(ProductUserId id, string name, bool isMyPanel, int winCount, string platform, string status )
            {
                // userId is what click, submit and ping lookups use to find the member behind this
                // panel.
                userId = id;
                // initial value
                MemberNameText.text = name;
                TextParent.SetActive(true);
                // The label is reset on every call because the same panel is reused for different
                // members and states.
                PingLabel.text = "PING: ";
                PingLabel.gameObject.SetActive(true);
                PingText.gameObject.SetActive(true);
                // Your own panel shows "PRESS ENTER" in place of a ping. Other members show a
                // status such as "Fighting..." when GetMemberStatusText returns one; otherwise the
                // label stays "PING: " and the number comes later from SetPingNumber.
                if (isMyPanel) {
                    PingLabel.text = "PRESS ENTER";
                    PingText.gameObject.SetActive(false);
                } else {
                    if (status != string.Empty) {
                        PingLabel.text = status;
                        PingText.gameObject.SetActive(false);
                    }
                }
                WinText.text = winCount.ToString();
                // HostMemberText carries the platform string in brackets, e.g. "[Steam]" when the
                // member data holds "Steam".
                HostMemberText.text = "[" + platform + "]";
                isSetup = true;
            }

            /// <summary>
            /// The value is stored as an int for the thresholds in GetRecommendInputDelay; 85 is
            /// shown as "85ms".
            /// </summary>
            public void SetPingNumber(uint ping)
            {
                Ping = (int)ping;
                PingText.text = ping.ToString() + "ms";
            }

            /// <summary>
            /// Hides the text but keeps the button active and userId unchanged, so the slot stays
            /// selectable; OnClickMemberPanel and CheckUpdateInput ignore it through isSetup.
            /// </summary>
            public void SetNoMember()
            {
                TextParent.SetActive(false);
                isSetup = false;
                Ping = 0;
            }

            /// <summary>
            /// Used for slots at or above the lobby's MaxMembers; unlike SetNoMember it also hides
            /// the button so navigation cannot reach the slot.
            /// </summary>
            public void Disable()
            {
                PanelButton.gameObject.SetActive(false);
                TextParent.SetActive(false);
                isSetup = false;
                Ping = 0;
            }
        }

        /// <summary>
        /// Matches the seat string prefixes parsed by StandbyData: "F" is Fighting, "R" is Ready,
        /// any other prefix is Standby, and an empty or malformed seat is NoPlayer.
        /// </summary>
        public enum StandbyState
        {
            NoPlayer = 0,
            Standby = 1,
            Ready = 2,
            Fighting = 3
        }

        /// <summary>
        /// Read-only snapshot of one seat attribute. Code that writes a seat to the lobby also
        /// builds a new StandbyData from the same string, so later checks in the same method see
        /// the new value before the lobby update comes back.
        /// </summary>
        public class StandbyData
        {
            public StandbyState state { get; private set; }
            public bool hasPlayer => state != StandbyState.NoPlayer;
            public bool isReady => state == StandbyState.Ready;
            public bool isFighting => state == StandbyState.Fighting;
            /// <summary>
            /// Fighting takes priority over Ready. Both Standby and NoPlayer return STATUS_STANDBY,
            /// so callers show STATUS_EMPTY themselves for empty seats.
            /// </summary>
            public string statusText {
                get {
                    if (isFighting) {
                        return LobbyDefine.STATUS_FIGHTING;
                    } else if (isReady) {
                        return LobbyDefine.STATUS_READY;
                    }
                    return LobbyDefine.STATUS_STANDBY;
                }
            }

            public string id { get; private set; }

            public StandbyData(string data)
            {
                // For example "R:abc" splits into ["R","abc"], giving id "abc" and state Ready. A
                // string with no colon has one piece and counts as NoPlayer. Only the second piece
                // becomes the id.
                string[] splitDatas = data.Split(':');
                if (data == LobbyDefine.DATA_EMPTY || splitDatas.Length <= 1) {
                    id = string.Empty;
                    state = StandbyState.NoPlayer;
                } else {
                    id = splitDatas[1];
                    if (splitDatas[0] == "F") {
                        state = StandbyState.Fighting;
                    } else if (splitDatas[0] == "R") {
                        state = StandbyState.Ready;
                    } else {
                        state = StandbyState.Standby;
                    }
                }
            }
        }

        /// <summary>
        /// Index-aligned with lobby.Members as of the last UpdateMember.
        /// </summary>
        private List<MemberPanel> MemberPanelList = new List<MemberPanel>();
        private List<ChatEntry> ChatEntryList = new List<ChatEntry>();
        /// <summary>
        /// Separate panels for the two seats. A seated member appears here and in MemberPanelList
        /// at the same time, and UpdatePing updates both.
        /// </summary>
        private MemberPanel Standby1MemberPanel;
        private MemberPanel Standby2MemberPanel;
        /// <summary>
        /// Set to 0.25 s when any submenu closes and counted down in CheckUpdateInput; while it is
        /// above zero IsEnableInput is false, so the press that closed a menu cannot reopen one
        /// straight away.
        /// </summary>
        private float delayInputTimer = 0f;
        /// <summary>
        /// Recomputed from seat data in every UpdateMember. The previous value is kept only to play
        /// the ready sound on a change from false to true, and CheckStartBattle starts the
        /// countdown when both are true.
        /// </summary>
        private bool ready1Trigger = false;
        private bool ready2Trigger = false;
        /// <summary>
        /// True while the pre-battle countdown runs. It blocks input in CheckUpdateInput and host
        /// request processing in UpdateMemberRequest.
        /// </summary>
        private bool gameStartTrigger = false;
        /// <summary>
        /// The host counts down 3.0 s and other members 2.5 s, measured from the frame each client
        /// sees both seats ready.
        /// </summary>
        private const float gameStartTimeHost = 3.0f;
        private const float gameStartTimeMember = 2.5f;
        private float gameStartTimer = 0f;
        private List<SubMenu> SubMenuList = new List<SubMenu>();
        private GameObject lastSelectedGameObject = null;
        /// <summary>
        /// 0 means no first-to limit; UpdateLobbyInfo parses it from lobby data and
        /// UpdateFirstToRules uses it.
        /// </summary>
        private int firstTo = 0;
        private bool isChatEnable = true;
        /// <summary>
        /// Host-side queues of member ids. OnLobbyDataUpdated and the public Add methods fill them,
        /// and UpdateMemberRequest applies and empties them once per frame. Contains checks keep
        /// each id in a queue at most once.
        /// </summary>
        private List<ProductUserId> toStandbyRequest = new List<ProductUserId>();
        private List<ProductUserId> toSpectatorRequest = new List<ProductUserId>();
        private List<ProductUserId> toReadyRequest = new List<ProductUserId>();
        private List<ProductUserId> cancelFightRequest = new List<ProductUserId>();
        /// <summary>
        /// Guards the four request lists; every add and the drain in UpdateMemberRequest take this
        /// lock.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Seconds of unbroken lobby error; any healthy frame resets it to zero.
        /// </summary>
        private float lobbyErrorTimer = 0f;
        private ProductUserId myUserId;
        /// <summary>
        /// Per member: the latest round-trip time, the number of replies received, and the recent
        /// samples that the displayed average is built from. memberPingDict also serves as the lock
        /// for all three.
        /// </summary>
        private Dictionary<ProductUserId, uint> memberPingDict = new Dictionary<ProductUserId, uint>();
        private Dictionary<ProductUserId, uint> memberPingCountDict = new Dictionary<ProductUserId, uint>();
        private Dictionary<ProductUserId, List<uint>> memberPingListDict = new Dictionary<ProductUserId, List<uint>>();
        /// <summary>
        /// Starts at 0, so the first ping requests go out on the first frame; the display refresh
        /// waits its first full second.
        /// </summary>
        private float sendPingTimer = 0;
        private float updatePingTimer = 1f;
        private float sendPingInterval = 1f;
        private float updatePingInterval = 1f;
        /// <summary>
        /// Set on the first GetTime call; every ping timestamp is milliseconds relative to it.
        /// </summary>
        private long _base_ticks_time = 0;


        // -------------------------------------------------------------

        private void Awake()
        {
            // The seat panels use the same click handler as the member list, so clicking a seat
            // opens the same submenu as clicking that member.
            Standby1MemberPanel = new MemberPanel(Standby1Panel, OnClickMemberPanel);
            Standby2MemberPanel = new MemberPanel(Standby2Panel, OnClickMemberPanel);
            foreach( GameObject memberPanelObject in MemberPanelGameObjectList) {
                MemberPanelList.Add(new MemberPanel(memberPanelObject, OnClickMemberPanel));
            }

            ChatSendButton.onClick.AddListener(()=>{
                OnClickChatSendButton();
            });
            CopyButton.onClick.AddListener(()=>{
                OnClickCopyButton();
            });
            HideButton.onClick.AddListener(()=>{
                OnClickHideButton();
            });
            HideButtonText = HideButton.GetComponentInChildren<Text>();

            // initialize submenu
            SubMenuList.Add(SubMenuPlayerControl);
            // The three submenus are kept in one list so IsEnableInput and CheckStartBattle can
            // check or close all of them.
            SubMenuList.Add(SubMenuReadyControl);
            SubMenuList.Add(SubMenuMessage);
            foreach(SubMenu menu in SubMenuList) {
                menu.OnCloseHandler += () => {
                    // After any submenu closes, input waits 0.25 s and selection goes back to the
                    // panel that was selected when it opened.
                    delayInputTimer = 0.25f;
                    EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
                };
            }

            gameStartTrigger = false;

            // EOS
            Singleton<EOSManager>.Instance.OnLobbyDataUpdated += OnLobbyDataUpdated;
            // Both handlers are removed in OnDestroy; while they are attached, lobby changes
            // refresh this screen.
            Singleton<EOSManager>.Instance.OnLobbyMemberStatusUpdated += OnLobbyMemberStatusUpdated;
            EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;
            // myUserId is copied only if the manager's id is among the members. Otherwise it stays
            // null, and CheckUpdateLobbyError counts the mismatch with a non-null manager id as an
            // error.
            foreach(ProductUserId id in lobby.Members) {
                if (id == Singleton<EOSManager>.Instance.myUserId) {
                    myUserId = id;
                }
            }
            // On entering the lobby the host moves any seated player back to Standby while keeping
            // the id, e.g. "F:abc" or "R:abc" becomes "S:abc", so seats left fighting or ready
            // from a battle need a fresh ready.
            if (IsHost())
            {
                StandbyData standby1 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY1));
                StandbyData standby2 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY2));
                if (standby1.hasPlayer) {
                    lobby.SetData(LobbyDefine.DATA_STANDBY1, "S:" + standby1.id);
                }
                if (standby2.hasPlayer) {
                    lobby.SetData(LobbyDefine.DATA_STANDBY2, "S:" + standby2.id);
                }
            }

            // Publishes our status as back in the lobby, so other clients' panels drop
            // "Fighting..." or "Spectating..." for us.
            lobby.SetMemberData(LobbyDefine.DATA_MEMBER_STATUS, LobbyDefine.STATUS_LOBBY);
            UpdateMember();

            // Cleared after UpdateMember, so the UpdateMember in Start treats an already-ready
            // seat as newly ready and plays the ready sound.
            ready1Trigger = false;
            ready2Trigger = false;
            lobbyErrorTimer = 0f;
        }

        private void Start()
        {
            // Runs again in Start so panels reflect lobby data that changed after Awake.
            UpdateMember();
            // initial select
            foreach (MemberPanel panel in MemberPanelList)
            {
                // Puts initial focus on our own panel; if it is not found, lastSelectedGameObject
                // stays null.
                if (panel.userId == myUserId)
                {
                    lastSelectedGameObject = panel.PanelButton.gameObject; 
                    EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
                    break;
                }
            }
            // UpdateFirstToRules must follow UpdateMember, because firstTo is parsed inside
            // UpdateLobbyInfo, which UpdateMember calls. This is its only call, so the first-to
            // rule is applied once per entry into the lobby.
            UpdateChatText();
            UpdateFirstToRules();
        }

        private void OnDestroy()
        {
            // Leaves the lobby on destroy unless GameManager reports the battle scene as current,
            // so going into a match keeps the lobby membership.
            if (Singleton<EOSManager>.Instance != null) {

                Singleton<EOSManager>.Instance.OnLobbyDataUpdated -= OnLobbyDataUpdated;
                Singleton<EOSManager>.Instance.OnLobbyMemberStatusUpdated -= OnLobbyMemberStatusUpdated;

                if (Singleton<GameManager>.Instance != null) {
                    if (Singleton<GameManager>.Instance.currentScene != GameManager.SceneIndex.Battle) {
                        Singleton<EOSManager>.Instance.LeaveLobby();
                    }
                }
            }
        }

        private void OnApplicationQuit()
        {
        }

        private void Update()
        {
            // Packets are read first, so ping replies are recorded before UpdatePing averages
            // them. CheckStartBattle runs before UpdateMemberRequest, so a countdown started this
            // frame already stops request processing.
            ReadP2PMessage();
            CheckUpdateInput();
            CheckStartBattle();
            CheckUpdateLobbyError();
            UpdateMemberRequest();
            UpdatePing();
        }

        private void CheckUpdateInput()
        {
            // The delay counts down even while a submenu is open, so it may already be spent when
            // the menu closes.
            if (delayInputTimer > 0f) {
                delayInputTimer -= Time.deltaTime;
            }

            if (!IsEnableInput()) {
                return;
            }

            if (gameStartTrigger) {
                return;
            }

            // If focus was lost, for example by clicking empty space, the last selected object is
            // restored; otherwise the current selection is remembered for later restores.
            if (EventSystem.current.currentSelectedGameObject == null) {
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            } else {
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }

            // While the chat field has text or focus, Enter sends the message and Space is
            // consumed, so neither falls through to the Submit handling that opens member menus.
            if (ChatInputField.text != string.Empty || ChatInputField.isFocused)
            {
                if (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame)
                {
                    if (ChatInputField.text != string.Empty)
                    {
                        // A non-empty IME composition string means Enter is confirming the
                        // composition, so nothing is sent this frame.
                        if (Input.compositionString != string.Empty) return;
                        OnClickChatSendButton();
                    }
                    return;
                }
                if (Keyboard.current.spaceKey.wasPressedThisFrame)
                {
                    return;
                }
            }            

            // Submit opens the menu for the selected member panel when it holds a member,
            // otherwise your own menu; Cancel always opens your own. Only MemberPanelList is
            // checked, so a selected seat panel falls through to your own menu.
            bool submit = Singleton<InputManager>.Instance.IsSubmitPressed();
            bool cancel = Singleton<InputManager>.Instance.IsCancelPressed();
            if (submit) {
                foreach(MemberPanel panel in MemberPanelList) {
                    if (lastSelectedGameObject == panel.PanelButton.gameObject && panel.isSetup) {
                        OpenSubMenu(panel.userId);
                        return;
                    }
                }

                OpenSubMenu(myUserId);
                return;
            }
            else if (cancel) {
                OpenSubMenu(myUserId);
                return;
            }
        }

        /// <summary>
        /// An error is a local user id that no longer matches the manager's, or a lobby in which no
        /// member has a name. After 0.5 s of continuous error a reconnect message opens; at 1.0 s
        /// the lobby data is logged and the title scene loads. At 60 fps that is about 31 frames
        /// for the message and 60 for the exit.
        /// </summary>
        private void CheckUpdateLobbyError()
        {
            bool error = false;
            if (myUserId != Singleton<EOSManager>.Instance.myUserId) {
                error = true;
            } else {
                bool anyMemberHasName = false;
                EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;
                foreach(ProductUserId id in lobby.Members) {
                    if (lobby.GetMemberData(id, LobbyDefine.DATA_NAME) != string.Empty) {
                        anyMemberHasName = true;
                        break;
                    }
                }
                if (anyMemberHasName == false) {
                    error = true;
                }
            }

            if (error) {
                lobbyErrorTimer += Time.deltaTime;
                if (lobbyErrorTimer >= 1.0f) {
                    EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;
                    string dumpText = "----- Lobby Error -----\n";
                    dumpText += "[Data]\n";
                    // Each attribute pair is logged as its own line; dumpText holds only the
                    // header lines logged after them.
                    foreach(var data in lobby.AttributeDict) {
                        Debug.Log(" (" + data.Key + "," + data.Value + ")");
                    }
                    dumpText += "----- Lobby Error -----\n";
                    Debug.Log(dumpText);
                    Singleton<GameManager>.Instance.LoadTitleScene();
                } else if (lobbyErrorTimer > 0.5f)
                {
                    if (!SubMenuMessage.isOpen)
                    {
                        SubMenuMessage.SetText("Lobby Error. Reconnecting...", 3.0f, 1.0f, false);
                        SubMenuMessage.StartMenu();
                    }
                }
            } else {
                // Recovery resets the timer and closes the message, which may be a message opened
                // by other code.
                lobbyErrorTimer = 0f;
                if (SubMenuMessage.isOpen)
                {
                    SubMenuMessage.CloseMenu();
                }
            }
        }

        /// <summary>
        /// Input is accepted only when no submenu is open and the post-close delay has run out;
        /// button handlers and CheckUpdateInput all check this.
        /// </summary>
        private bool IsEnableInput()
        {
            // check for open submenu
            foreach(SubMenu menu in SubMenuList) {
                if (menu.isOpen) {
                    return false;
                }
            }

            if (delayInputTimer > 0f ) {
                return false;
            }

            return true;
        }

        private void CheckStartBattle()
        {
            // While the countdown runs, ready state is not rechecked. If either standby id is no
            // longer a member when the timer ends, the countdown is dropped and the lobby goes on.
            if (gameStartTrigger) {
                // When the timer runs out, the seat ids are matched to members by id string; each
                // client does this with the seat data it has at that moment.
                gameStartTimer -= Time.deltaTime;
                if (gameStartTimer <= 0f) {
                    EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;

                    StandbyData standby1 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY1));
                    StandbyData standby2 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY2));
                    var battleMemberList = new List<ProductUserId>();

                    var members = lobby.Members;
                    ProductUserId player1Id = null;
                    ProductUserId player2Id = null;
                    foreach(ProductUserId member in members) {
                        string idString = EOSManager.GetProductUserIdString(member);
                        // With else-if, a member that matches seat 1 is not also tested against
                        // seat 2.
                        if (idString == standby1.id) {
                            player1Id = member;
                        }
                        else if (idString == standby2.id) {
                            player2Id = member;
                        }
                    }
                    if (player1Id == null || player2Id == null) {
                        gameStartTrigger = false;
                        return;
                    }
                    // The battle list is seat 1, seat 2, then every other member in lobby order,
                    // so positions 0 and 1 are always the two fighters.
                    battleMemberList.Add(player1Id);
                    battleMemberList.Add(player2Id);
                    foreach(ProductUserId member in members) {
                        if (member != player1Id && member != player2Id) {
                            battleMemberList.Add(member);
                        }
                    }
                    Singleton<NetworkService>.Instance.onlineBattleIdList = battleMemberList;

                    Singleton<NetworkService>.Instance.onlineBattlePlayer1Name = lobby.GetMemberData(player1Id, LobbyDefine.DATA_NAME);
                    Singleton<NetworkService>.Instance.onlineBattlePlayer2Name = lobby.GetMemberData(player2Id, LobbyDefine.DATA_NAME);
                    Singleton<NetworkService>.Instance.onlineBattlePlayer1Customize = lobby.GetMemberData(player1Id, LobbyDefine.DATA_CUSTOMIZE_P1);
                    Singleton<NetworkService>.Instance.onlineBattlePlayer2Customize = lobby.GetMemberData(player2Id, LobbyDefine.DATA_CUSTOMIZE_P2);
                    // Only the host marks both seats "F:", which stops UpdateMemberRequest and
                    // ping requests on every client and makes the host's Awake demote them on
                    // return. The host also announces the battle in chat.
                    if (IsHost()) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY1, "F:" + EOSManager.GetProductUserIdString(player1Id));
                        lobby.SetData(LobbyDefine.DATA_STANDBY2, "F:" + EOSManager.GetProductUserIdString(player2Id));

                        Singleton<EOSManager>.Instance.SendChatString("**Battle begins");
                    }

                    // Roles follow the seats and not lobby ownership: seat 1 plays as
                    // OnlineVsHost, seat 2 as OnlineVsJoin, and everyone else spectates. Each
                    // client publishes its own status before loading the scene.
                    if (myUserId == player1Id) {
                        lobby.SetMemberData(LobbyDefine.DATA_MEMBER_STATUS, LobbyDefine.STATUS_FIGHTING);
                        Singleton<GameManager>.Instance.LoadOnlineVsScene(BattleMode.OnlineVsHost);
                    } else if (myUserId == player2Id) {
                        lobby.SetMemberData(LobbyDefine.DATA_MEMBER_STATUS, LobbyDefine.STATUS_FIGHTING);
                        Singleton<GameManager>.Instance.LoadOnlineVsScene(BattleMode.OnlineVsJoin);
                    } else {
                        lobby.SetMemberData(LobbyDefine.DATA_MEMBER_STATUS, LobbyDefine.STATUS_SPECTATING);
                        Singleton<GameManager>.Instance.LoadOnlineVsScene(BattleMode.OnlineVsSpectator);
                    }
                }
            }
            else if (ready1Trigger && ready2Trigger) {
                // Starts the countdown with a duration that depends on whether this client is
                // host, plays the fight-start music and closes every submenu, so no menu stays
                // open during the countdown.
                gameStartTrigger = true;
                gameStartTimer = gameStartTimeMember;
                if (IsHost()) {
                    gameStartTimer = gameStartTimeHost;
                }

                Singleton<SoundManager>.Instance.playBGM(BGMType.FightStart);

                // close all
                foreach(SubMenu menu in SubMenuList) {
                    menu.CloseMenu();
                }
            }
        }

        private void OnClickCopyButton()
        {
            if (!IsEnableInput()) {
                return;
            }

            // Copies the short lobby id even while it is hidden on screen.
            GUIUtility.systemCopyBuffer = Singleton<EOSManager>.Instance.GetShortLobbyId();
        }

        private void OnClickHideButton()
        {
            if (!IsEnableInput()) {
                return;
            }
            // The show/hide flag is kept on NetworkService, not on this component, and
            // UpdateLobbyInfo redraws the id text and button label from it.
            Singleton<NetworkService>.Instance.showLobbyId = !Singleton<NetworkService>.Instance.showLobbyId;
            UpdateLobbyInfo();
        }

        private void OnClickInviteButton()
        {
            if (!IsEnableInput()) {
                return;
            }
            // Opens the Steam invite overlay for the lobby held by SteamManager, not the EOS
            // lobby.
            SteamFriends.OpenGameInviteOverlay(Singleton<SteamManager>.Instance.currentLobby.Id);
        }

        private void OpenSubMenu(ProductUserId selectedId)
        {
            EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;

            // Non-hosts can only open menus about themselves, whatever panel they selected.
            if (!IsHost()) {
                selectedId = myUserId;
            }

            StandbyData standby1 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY1));
            StandbyData standby2 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY2));

            // When the target is you and you hold seat 1, the ready menu opens. Readying is
            // offered only if you are not ready yet and seat 2 is filled, and a delay is suggested
            // only once the opponent panel has a measured ping above 0.
            if (standby1.hasPlayer && standby1.id == EOSManager.GetProductUserIdString(selectedId) && myUserId == selectedId) {
                SubMenuReadyControl.Setup(this, standby1.isReady == false && standby2.hasPlayer);
                if (standby2.hasPlayer && Standby2MemberPanel.Ping > 0)
                {
                    SubMenuReadyControl.SetRecommendInputDelay(GetRecommendInputDelay(Standby2MemberPanel.Ping));
                }
                SubMenuReadyControl.StartMenu();
            }
            else if (standby2.hasPlayer && standby2.id == EOSManager.GetProductUserIdString(selectedId) && myUserId == selectedId) {
                SubMenuReadyControl.Setup(this, standby2.isReady == false && standby1.hasPlayer);
                if (standby1.hasPlayer && Standby1MemberPanel.Ping > 0)
                {
                    SubMenuReadyControl.SetRecommendInputDelay(GetRecommendInputDelay(Standby1MemberPanel.Ping));
                }
                SubMenuReadyControl.StartMenu();
            }
            else {
                // Any other case opens the player-control menu: the host acting on another member,
                // or you when you hold no seat.
                SubMenuPlayerControl.Setup(this, selectedId);
                SubMenuPlayerControl.StartMenu();
            }
        }

        /// <summary>
        /// Maps the averaged ping in ms to an input delay: up to 50 gives 0, up to 160 gives 1, up
        /// to 340 gives 2, and anything higher gives 3. For example 200 ms gives 2.
        /// </summary>
        private int GetRecommendInputDelay(int ping)
        {
            if (ping <= 50) {
                return 0;
            }
            else if (ping <= 120+20+20) {
                return 1;
            }
            else if (ping <= 120+20+20+120+20+20) {
                return 2;
            }

            return 3;
        }

        private void UpdateFirstToRules()
        {
            // A firstTo of 0 turns the rule off. Only the host acts: once one seat's win count
            // reaches firstTo, the other seat is emptied and the winner stays. For example, with
            // FT3 and counts 3:1, seat 2 is cleared. Seat 1 is checked first, so if both counts
            // reached the limit only seat 2 is cleared.
            if (firstTo > 0) {
                var lobby = Singleton<EOSManager>.Instance.currentLobby;

                if (IsHost()) {
                    int standby1Count, standby2Count;
                    lobby.GetPlayersWinCount(out standby1Count, out standby2Count);
                    if (standby1Count >= firstTo) {
                        StandbyData standby2 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY2));
                        if (standby2.hasPlayer) {
                            lobby.SetData(LobbyDefine.DATA_STANDBY2, LobbyDefine.DATA_EMPTY);
                        }
                    }
                    else if (standby2Count >= firstTo) {
                        StandbyData standby1 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY1));
                        if (standby1.hasPlayer) {
                            lobby.SetData(LobbyDefine.DATA_STANDBY1, LobbyDefine.DATA_EMPTY);
                        }
                    }
                }
            }
        }

        // ------------ lobby member -------------

        private void UpdateMember()
        {
            // Refreshes the header, chat state and firstTo, then the member panels, then the
            // seats. The host may also write seat corrections back to the lobby here.
            UpdateLobbyInfo();

            EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;
            List<ProductUserId> members = lobby.Members;

            for (int loop = 0; loop < MemberPanelList.Count; loop++) {
                // Slots past the lobby's capacity are disabled; slots past the current member
                // count are emptied.
                if (loop >= lobby.MaxMembers) {
                    MemberPanelList[loop].Disable();
                }
                else if (loop >= members.Count) {
                    MemberPanelList[loop].SetNoMember();
                }
                else {
                    string memberName = lobby.GetMemberData(members[loop], LobbyDefine.DATA_NAME);
                    string memberTotalWin = lobby.GetMemberData(members[loop], LobbyDefine.DATA_TOTAL_WINCOUNT);
                    string memberPlatform = lobby.GetMemberData(members[loop], LobbyDefine.DATA_PLATFORM);
                    string statusText = GetMemberStatusText(lobby, members[loop]);
                    // A member with neither a name nor a total win count yet is shown as an empty
                    // slot until either value is set.
                    if (memberName == string.Empty && memberTotalWin == string.Empty) {
                        MemberPanelList[loop].SetNoMember();
                    } else {
                        int winCount = 0;
                        // A missing or non-numeric total win count shows as 0.
                        int.TryParse(memberTotalWin, out winCount);
                        MemberPanelList[loop].SetMember(members[loop], memberName, members[loop] == myUserId, winCount, memberPlatform, statusText);
                    }
                }
            }

            // Standby
            bool oldReady1 = ready1Trigger;
            // The previous triggers are saved and cleared, so a seat that is empty or no longer
            // ready leaves its trigger false.
            bool oldReady2 = ready2Trigger;
            ready1Trigger = false;
            ready2Trigger = false;
            int standby1WinCount, standby2WinCount;
            // The seat panels show the current match's per-seat win counts from lobby data, not
            // each member's total.
            lobby.GetPlayersWinCount(out standby1WinCount, out standby2WinCount);

            StandbyData standby1 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY1));
            if (standby1.hasPlayer) {
                // Seat ids are compared with each member's id string; null means the seated player
                // is no longer in the lobby.
                ProductUserId id = members.Find((f) => EOSManager.GetProductUserIdString(f) == standby1.id);
                if (id != null) {
                    string memberName = lobby.GetMemberData(id, LobbyDefine.DATA_NAME);
                    string memberPlatform = lobby.GetMemberData(id, LobbyDefine.DATA_PLATFORM);
                    string statusText = GetMemberStatusText(lobby, id);
                    Standby1MemberPanel.SetMember(id, memberName, id == myUserId, standby1WinCount, memberPlatform, statusText);

                    Standby1StatusText.text = standby1.statusText;
                    if (standby1.isReady) {
                        ready1Trigger = true;
                        if (!oldReady1) {
                            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        }
                    }
                }
                else {
                    // Only the host clears a seat whose player has left; other clients just show
                    // it as empty until the host's write arrives. The local copy is rebuilt so the
                    // ready check below sees the seat as empty.
                    if (IsHost()) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY1, LobbyDefine.DATA_EMPTY);
                        standby1 = new StandbyData(LobbyDefine.DATA_EMPTY);
                    }
                    Standby1MemberPanel.SetNoMember();
                    Standby1StatusText.text = LobbyDefine.STATUS_EMPTY;
                }
            }
            else {
                Standby1MemberPanel.SetNoMember();
                Standby1StatusText.text = LobbyDefine.STATUS_EMPTY;
            }

            StandbyData standby2 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY2));
            if (standby2.hasPlayer) {
                ProductUserId id = members.Find((f) => EOSManager.GetProductUserIdString(f) == standby2.id);
                if (id != null) {
                    string memberName = lobby.GetMemberData(id, LobbyDefine.DATA_NAME);
                    string memberPlatform = lobby.GetMemberData(id, LobbyDefine.DATA_PLATFORM);
                    string statusText = GetMemberStatusText(lobby, id);
                    Standby2MemberPanel.SetMember(id, memberName, id == myUserId, standby2WinCount, memberPlatform, statusText);

                    Standby2StatusText.text = standby2.statusText;
                    if (standby2.isReady) {
                        ready2Trigger = true;
                        if (!oldReady2) {
                            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                        }
                    }
                }
                else {
                    if (IsHost()) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY2, LobbyDefine.DATA_EMPTY);
                        standby2 = new StandbyData(LobbyDefine.DATA_EMPTY);
                    }
                    Standby2MemberPanel.SetNoMember();
                    Standby2StatusText.text = LobbyDefine.STATUS_EMPTY;
                }
            }
            else {
                Standby2MemberPanel.SetNoMember();
                Standby2StatusText.text = LobbyDefine.STATUS_EMPTY;
            }

            // if we are host, reset a ready player to standby when there is no opponent
            if (IsHost()) {
                // A ready player whose opponent seat is empty goes back to Standby with the same
                // id, e.g. "R:abc" becomes "S:abc" while seat 2 is empty, so a lone ready seat
                // cannot hold a trigger.
                if (standby1.isReady && !standby2.hasPlayer) {
                    lobby.SetData(LobbyDefine.DATA_STANDBY1, "S:" + standby1.id);
                }

                if (standby2.isReady && !standby1.hasPlayer) {
                    lobby.SetData(LobbyDefine.DATA_STANDBY2, "S:" + standby2.id);
                }
            }

            // Owner name
            LobbyHostText.text = lobby.GetData(LobbyDefine.DATA_HOST_NAME);
        }

        private string GetMemberStatusText(EOSManager.LobbyData lobby, ProductUserId member)
        {
            // Fighting and spectating statuses map to display text. Anything else, including the
            // lobby status set in Awake, returns empty so SetMember shows the ping.
            string statusData = lobby.GetMemberData(member, LobbyDefine.DATA_MEMBER_STATUS); 
            if (statusData == LobbyDefine.STATUS_FIGHTING) {
                return "Fighting...";
            } else if (statusData == LobbyDefine.STATUS_SPECTATING) {
                return "Spectating...";
            }
            return string.Empty;
        }

        private void UpdateLobbyInfo()
        {
            EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;

            // The lobby id is masked unless the NetworkService flag is set; the button label names
            // the action a click will take.
            if (!Singleton<NetworkService>.Instance.showLobbyId) {
                LobbyIDText.text = "******";
                HideButtonText.text = "Show";
            } else {
                LobbyIDText.text = Singleton<EOSManager>.Instance.GetShortLobbyId();
                HideButtonText.text = "Hide";
            }
            LobbyHostText.text = lobby.GetData(LobbyDefine.DATA_HOST_NAME);

            isChatEnable = true;
            // Only the exact DATA_FALSE value disables chat; it clears any typed text and shows
            // "DISABLED" as the placeholder. isChatEnable is what OnClickChatSendButton checks.
            if (lobby.GetData(LobbyDefine.DATA_CHAT_ENABLE) == LobbyDefine.DATA_FALSE) {
                ChatInputField.interactable = false;
                ChatInputField.text = string.Empty;
                Text placeholderText = ChatInputField.placeholder.GetComponent<Text>();
                if (placeholderText != null) {
                    placeholderText.text = "DISABLED";
                }
                isChatEnable = false;
            }

            // firstTo is reset on every refresh, so a missing or non-numeric value gives 0 and
            // "NONE"; "5" gives firstTo 5 and "FT5".
            firstTo = 0;
            string firstToData = lobby.GetData(LobbyDefine.DATA_FIRST_TO);
            if (firstToData != string.Empty) {
                int firstToNum = 0;
                if (int.TryParse(firstToData, out firstToNum)) {
                    firstTo = firstToNum;
                }
            }
            if (firstTo == 0) {
                RulesText.text = "NONE";
            } else {
                RulesText.text = "FT" + firstTo.ToString();
            }
        }

        // --------------- Event ---------------

        private void OnClickMemberPanel(MemberPanel panel)
        {
            // Empty slots and clicks made while a menu is open or during the close delay are
            // ignored.
            if (!panel.isSetup) {
                return;
            }

            if (!IsEnableInput()) {
                return;
            }

            OpenSubMenu(panel.userId);
        }

        // -------------------- chat ---------------------

        private void UpdateChatText()
        {
            // Takes the lobby's own chat list object, not a copy.
            ChatEntryList = Singleton<EOSManager>.Instance.currentLobby.ChatEntryList;

            int startIndex = 0;
            int currentLineNum = 0;
            var unityTextLines = new List<string>();

            // Entries are walked from index 0 and each is inserted at the front, so entry 0 ends
            // up as the bottom line. The walk stops at the first entry that does not fit in the
            // 21-line budget; an entry 80 wide counts 80 / 38 + 1 = 3 lines.
            for (int loop = startIndex; loop < ChatEntryList.Count; loop++) {
                ChatEntry entry = ChatEntryList[loop];
                int displayLineNum = GetTotalTextLength(entry.fullMessage) / MaxCharPerLine + 1;
                if ((currentLineNum + displayLineNum) > MaxLineNum) {
                    break;
                }

                string unityText = entry.fullMessage;
                // Spaces become non-breaking spaces so Unity's Text wrapping does not break lines
                // at spaces.
                unityText = unityText.Replace(' ', '\u00A0');
                unityTextLines.Insert(0,unityText);
                currentLineNum += displayLineNum;
            }

            string textstr = string.Empty;
            for (int loop = 0; loop < unityTextLines.Count; loop++) {
                textstr += unityTextLines[loop];
                if (loop < (unityTextLines.Count - 1)) {
                    textstr += "\n";
                }
            }
            if (ChatText != null) {
                ChatText.text = textstr;
            }
            
        }

        /// <summary>
        /// Estimates display width for the line count: characters in the listed ranges count 1 and
        /// all others count 2. For example "ab" is 2, and two characters outside the ranges are 4.
        /// </summary>
        private int GetTotalTextLength(string message)
        {
            int totalMessageLength = 0;
            foreach (char item in message)
            {
                if ((item >= 0 && item < 129) || item == 63728 || (item >= 65377 && item < 65440) || (item >= 63729 && item < 63732))
                {
                    totalMessageLength += 1;
                }
                else
                {
                    totalMessageLength += 2;
                }
            }
            return totalMessageLength;
        }

        private void OnClickChatSendButton()
        {
            // Line breaks and tabs are removed and banned words replaced. If nothing is left,
            // nothing is sent, but the field is still cleared and refocused for the next message.
            if (!isChatEnable) {
                return;
            }
            if (ChatInputField != null) {
                string text = ChatInputField.text;
                text = text.Replace( "\n", string.Empty );
                text = text.Replace( "\r", string.Empty);
                text = text.Replace("\t", string.Empty);
                text = NetworkService.replaceBannedWords(text);
                if (text != string.Empty) {
                    // The text goes out with our own name in brackets as its prefix.
                    Singleton<EOSManager>.Instance.SendChatString("[" + Singleton<NetworkService>.Instance.onlinePlayerName + "]" + text);
                }
                ChatInputField.text = string.Empty;
                EventSystem.current.SetSelectedGameObject(ChatInputField.gameObject);
            }
        }

        // -------------------

        private void UpdateMemberRequest()
        {
            // Host only, and not during the countdown, so seats cannot change between the ready
            // check and the battle load.
            if (gameStartTrigger) {
                return;
            }
            EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;

            if (!IsHost()) {
                return;
            }

            StandbyData standby1 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY1));
            StandbyData standby2 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY2));

            // While both seats fight, or both are ready, every queued request is dropped and not
            // kept for later.
            if (standby1.isFighting && standby2.isFighting) {
                toReadyRequest.Clear();
                toSpectatorRequest.Clear();
                toStandbyRequest.Clear();
                cancelFightRequest.Clear();
                return;
            }

            if (standby1.isReady && standby2.isReady) {
                toReadyRequest.Clear();
                toSpectatorRequest.Clear();
                toStandbyRequest.Clear();
                cancelFightRequest.Clear();
                return;
            }

            lock(lockObject) {
                // cancel fight
                foreach(ProductUserId cancelId in cancelFightRequest) {
                    // A cancel moves a fighting seat back to Standby, and the local copy is
                    // rebuilt so the later steps in this pass see it.
                    string cancelIdString = EOSManager.GetProductUserIdString(cancelId);
                    if (standby1.hasPlayer && standby1.isFighting && cancelIdString == standby1.id) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY1, "S:" + cancelIdString);
                        standby1 = new StandbyData("S:" + cancelIdString);
                    }

                    if (standby2.hasPlayer && standby2.isFighting && cancelIdString == standby2.id) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY2, "S:" + cancelIdString);
                        standby2 = new StandbyData("S:" + cancelIdString);
                    }
                }

                // ready request
                foreach(ProductUserId readyId in toReadyRequest) {
                    // A ready request only marks a seat that already holds that id. The local
                    // copies are not rebuilt here, so a spectator request later in the same pass
                    // still matches the seat and empties it.
                    string readyIdString = EOSManager.GetProductUserIdString(readyId);
                    if (standby1.hasPlayer && readyIdString == standby1.id) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY1, "R:" + readyIdString);
                    }
                    if (standby2.hasPlayer && readyIdString == standby2.id) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY2, "R:" + readyIdString);
                    }
                }
                // spectator request
                foreach(ProductUserId spectatorId in toSpectatorRequest) {
                    // Leaving to spectate empties the seat; the rebuilt copy lets a standby
                    // request in the same pass take it.
                    string spectatorIdString = EOSManager.GetProductUserIdString(spectatorId);
                    if (standby1.hasPlayer && spectatorIdString == standby1.id) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY1, LobbyDefine.DATA_EMPTY);
                        standby1 = new StandbyData(LobbyDefine.DATA_EMPTY);
                    }
                    if (standby2.hasPlayer && spectatorIdString == standby2.id) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY2, LobbyDefine.DATA_EMPTY);
                        standby2 = new StandbyData(LobbyDefine.DATA_EMPTY);
                    }
                }
                // standby request
                foreach(ProductUserId standbyId in toStandbyRequest) {
                    // An id already seated is skipped. Otherwise seat 1 is filled before seat 2,
                    // and when both are full the request is dropped. For example, two requests A
                    // then B on empty seats put A in seat 1 and B in seat 2.
                    string standbyIdString = EOSManager.GetProductUserIdString(standbyId);
                    if (standby1.hasPlayer && standby1.id == standbyIdString) {
                        continue;
                    }
                    if (standby2.hasPlayer && standby2.id == standbyIdString) {
                        continue;
                    }

                    if (!standby1.hasPlayer) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY1, "S:" + standbyIdString);
                        standby1 = new StandbyData("S:" + standbyIdString);
                        // Filling either seat resets the match win count to "0:0", so a new
                        // pairing always starts from zero.
                        lobby.SetData(LobbyDefine.DATA_WINCOUNT, "0:0");
                    }
                    else if (!standby2.hasPlayer) {
                        lobby.SetData(LobbyDefine.DATA_STANDBY2, "S:" + standbyIdString);
                        standby2 = new StandbyData("S:" + standbyIdString);
                        lobby.SetData(LobbyDefine.DATA_WINCOUNT, "0:0");
                    }
                }

                // All queues are emptied each pass, including requests that matched nothing.
                toReadyRequest.Clear();
                toSpectatorRequest.Clear();
                toStandbyRequest.Clear();
                cancelFightRequest.Clear();
            }
        }

        private void OnLobbyMemberStatusUpdated(ProductUserId memberId, LobbyMemberStatus currentStatus)
        {
            // Panels are refreshed before anything else, including before a possible scene change.
            UpdateMember();
            switch(currentStatus) {
                case LobbyMemberStatus.Joined:
                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                    break;
                case LobbyMemberStatus.Left:
                case LobbyMemberStatus.Disconnected:
                case LobbyMemberStatus.Kicked:
                    // When you are the one who left, disconnected or was kicked, the title scene
                    // loads; a kick also records the short lobby id through AddBannedLobby.
                    // Changes to other members only play a sound.
                    if (memberId == myUserId) {
                        if (currentStatus == LobbyMemberStatus.Kicked) {
                            Singleton<EOSManager>.Instance.AddBannedLobby(Singleton<EOSManager>.Instance.GetShortLobbyId());
                        }
                        Singleton<GameManager>.Instance.LoadTitleScene();
                    } else {
                        Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
                    }
                    break;
                case LobbyMemberStatus.Promoted:
                case LobbyMemberStatus.Closed:
                    break;
            }
        }

        private void OnLobbyDataUpdated()
        {
            EOSManager.LobbyData lobby = Singleton<EOSManager>.Instance.currentLobby;

            // The host queues every member whose request flag reads DATA_TRUE. A flag seen on
            // several updates is queued only once, thanks to the Contains checks.
            if (IsHost()) {
                lock(lockObject) {
                    foreach(ProductUserId member in lobby.Members) {
                        if (lobby.GetMemberData(member, LobbyDefine.DATA_TO_SPECTATOR_REQUEST) == LobbyDefine.DATA_TRUE) {
                            if (!toSpectatorRequest.Contains(member)) {
                                toSpectatorRequest.Add(member);
                            }
                        }
                        if (lobby.GetMemberData(member, LobbyDefine.DATA_TO_STANDBY_REQUEST) == LobbyDefine.DATA_TRUE) {
                            if (!toStandbyRequest.Contains(member)) {
                                toStandbyRequest.Add(member);
                            }
                        }
                        if (lobby.GetMemberData(member, LobbyDefine.DATA_READY_REQUEST) == LobbyDefine.DATA_TRUE) {
                            if (!toReadyRequest.Contains(member)) {
                                toReadyRequest.Add(member);
                            }
                        }
                    }
                }
            }

            // Every client, the host included, sets its own request flags back to DATA_FALSE once
            // the lobby shows them as DATA_TRUE. The host only acts on a request during the
            // updates where the flag is still true.
            if (lobby.GetMemberData(myUserId, LobbyDefine.DATA_TO_SPECTATOR_REQUEST) == LobbyDefine.DATA_TRUE) {
                lobby.SetMemberData(LobbyDefine.DATA_TO_SPECTATOR_REQUEST, LobbyDefine.DATA_FALSE);
            }

            if (lobby.GetMemberData(myUserId, LobbyDefine.DATA_TO_STANDBY_REQUEST) == LobbyDefine.DATA_TRUE) {
                lobby.SetMemberData(LobbyDefine.DATA_TO_STANDBY_REQUEST, LobbyDefine.DATA_FALSE);
            }

            if (lobby.GetMemberData(myUserId, LobbyDefine.DATA_READY_REQUEST) == LobbyDefine.DATA_TRUE) {
                lobby.SetMemberData(LobbyDefine.DATA_READY_REQUEST, LobbyDefine.DATA_FALSE);
            }


            // Seats and chat are redrawn after every lobby data change.
            UpdateMember();
            UpdateChatText();
        }

        // ------------------------------------------------
        // sub menu handlers
        // ------------------------------------------------

        private bool IsHost()
        {
            // Host status comes from EOSManager each call, so a host change takes effect on the
            // next frame without any extra handling.
            if (Singleton<EOSManager>.Instance.IsHost()) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Direct entry point for submenus; on a non-host it does nothing. The request takes effect
        /// in the next UpdateMemberRequest.
        /// </summary>
        public void AddToSpectatorRequest(ProductUserId id)
        {
            if (Singleton<EOSManager>.Instance.IsHost()) {
                lock(lockObject) {
                    if (!toSpectatorRequest.Contains(id)) {
                        toSpectatorRequest.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as AddToSpectatorRequest, for the standby queue; seat assignment happens in
        /// UpdateMemberRequest.
        /// </summary>
        public void AddToStandbyRequest(ProductUserId id)
        {
            if (Singleton<EOSManager>.Instance.IsHost()) {
                lock(lockObject) {
                    if (!toStandbyRequest.Contains(id)) {
                        toStandbyRequest.Add(id);
                    }
                }
            }
        }

        // ------------------------------------------------
        // Ping
        // ------------------------------------------------

        // timer
        private void UpdatePing()
        {
            // Once per sendPingInterval, a ping request goes to every other member. It is skipped
            // while either seat is fighting or both are ready.
            sendPingTimer -= Time.deltaTime;
            if (sendPingTimer <= 0f)
            {
                sendPingTimer = sendPingInterval;

                var lobby = Singleton<EOSManager>.Instance.currentLobby;

                StandbyData standby1 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY1));
                StandbyData standby2 = new StandbyData(lobby.GetData(LobbyDefine.DATA_STANDBY2));

                // no need to update if fighting
                if (!standby1.isFighting && !standby2.isFighting) {
                    if (!standby1.isReady || !standby2.isReady) {
                        foreach(var member in lobby.Members) {
                            if (member != myUserId) {
                                SendPingRequestMessage(member);
                            }
                        }
                    }
                }
            }

            // Once per updatePingInterval, every member panel with at least 60 samples shows the
            // integer average of its samples, e.g. 60 samples summing to 3000 show 50 ms. At one
            // request per second the first number appears after about a minute, and seat panels
            // for the same member get the same value.
            updatePingTimer -= Time.deltaTime;
            if (updatePingTimer <= 0f)
            {
                updatePingTimer = updatePingInterval;
                // Same lock as ReadP2PMessage, so samples are not changed while they are being
                // summed.
                lock(memberPingDict) {
                    foreach(MemberPanel panel in MemberPanelList) {
                        if (panel.userId != null && panel.userId != myUserId) {
                            if (memberPingListDict.TryGetValue(panel.userId, out var pingList)) {
                                if (pingList.Count >= 60) {
                                    uint updateValue = 0;
                                    foreach(var ping in pingList) {
                                        updateValue += ping;
                                    }
                                    updateValue /= (uint)pingList.Count;

                                    panel.SetPingNumber(updateValue);
                                    if (Standby1MemberPanel.userId == panel.userId) {
                                        Standby1MemberPanel.SetPingNumber(updateValue);
                                    }
                                    if (Standby2MemberPanel.userId == panel.userId) {
                                        Standby2MemberPanel.SetPingNumber(updateValue);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void SendPingRequestMessage(ProductUserId id)
        {
            var message = new UdpQualityReportMessage();
            // The request carries the sender's GetTime value in ms. The reply echoes it back
            // unchanged, so the round trip is measured on the sender's clock alone.
            message.ping = GetTime();
            message.is_lobby = true;

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            message.Serialize(writer);

            Singleton<EOSManager>.Instance.SendP2PPacket(id, stream.GetBuffer());
        }

        private void SendPingReplyMessage(ProductUserId id, uint ping)
        {
            var message = new UdpQualityReplyMessage();
            // The pong field echoes the value from the request; is_lobby is set because
            // ReadP2PMessage only handles messages flagged as lobby traffic.
            message.pong = ping;
            message.is_lobby = true;

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            message.Serialize(writer);

            Singleton<EOSManager>.Instance.SendP2PPacket(id, stream.GetBuffer());
        }

        private void ReadP2PMessage()
        {
            // Reads packets until the queue returns null, so every packet waiting this frame is
            // handled. Any exception logs its stack trace and stops reading until the next frame.
            while(true) {
                try {
                    EOSManager.P2PPacket packet = Singleton<EOSManager>.Instance.ReadP2PPacket();
                    if (packet == null) {
                        break;
                    }

                    var reader = new BinaryReader(new MemoryStream(packet.Data));
                    // The first byte selects the message type, and other types are ignored.
                    // Requests are answered right away; replies become ping samples.
                    var messageType = (UdpConnection.MessageType)reader.ReadByte();
                    if (messageType == UdpConnection.MessageType.QualityReport) {
                        var qualityReport = new UdpQualityReportMessage();
                        qualityReport.Deserialize(reader);
                        if (qualityReport.is_lobby) {
                            SendPingReplyMessage(packet.UserId, qualityReport.ping);
                        }
                    }
                    else if (messageType == UdpConnection.MessageType.QualityReply) {
                        var qualityReply = new UdpQualityReplyMessage();
                        qualityReply.Deserialize(reader);
                        if (qualityReply.is_lobby) {
                            lock(memberPingDict) {
                                // The first reply from a member creates its three entries.
                                if (!memberPingDict.ContainsKey(packet.UserId)) {
                                    memberPingDict[packet.UserId] = 0;
                                    memberPingCountDict[packet.UserId] = 0;
                                    memberPingListDict[packet.UserId] = new List<uint>();
                                }
                                // Round trip is now minus the echoed time, e.g. a request stamped
                                // 1000 whose reply is read at 1085 gives 85 ms.
                                uint ping = GetTime() - qualityReply.pong;
                                memberPingDict[packet.UserId] = ping;
                                memberPingCountDict[packet.UserId]++;

                                // Each member's first reply is counted but not stored. The list is
                                // trimmed before each add once it holds more than 60 entries, so
                                // it settles at 61 samples.
                                if (memberPingCountDict[packet.UserId] > 1) {
                                    if (memberPingListDict[packet.UserId].Count > 60) {
                                        memberPingListDict[packet.UserId].RemoveAt(0);
                                    }
                                    memberPingListDict[packet.UserId].Add(ping);
                                }
                            }
                        }
                    }
                } catch (Exception err) {
                    Debug.Log(err.StackTrace);
                    break;
                }
            }
        }

        private uint GetTime()
        {
            // Returns milliseconds since the first call, so the first call returns 0; the
            // difference is cast to uint.
            long cur_time = System.DateTime.Now.Ticks;

            if (_base_ticks_time == 0)
                _base_ticks_time = cur_time;

            return (uint)((cur_time - _base_ticks_time) / System.TimeSpan.TicksPerMillisecond);
        }

    }
}
