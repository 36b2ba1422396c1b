/*
 * Runs the game's Epic Online Services layer: it creates the platform at startup, obtains a device
 * ID and logs in through Connect, then creates, finds, joins and leaves lobbies and carries
 * peer-to-peer game packets. Every SDK callback fires inside the Tick call that Update makes each
 * frame, so callback code and per-frame code both run on the main thread. Lobby attribute writes
 * are not sent at once. They go into queues that UpdateAddLobbyData sends as one modification per
 * frame. The local currentLobby snapshot is rebuilt from the service whenever a lobby notification
 * arrives. Chat travels through attributes: each member posts one message at a time in its own
 * member attribute, and the host copies new messages into a fixed ring of lobby chat slots. P2P
 * sockets are named from the short lobby id, so lobby state must be valid before any P2P call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.Logging;
using Epic.OnlineServices.P2P;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.UserInfo;
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Single owner of the platform handle and of all online state: login flags, the local
    /// ProductUserId, the current lobby snapshot, queued attribute writes and the outgoing chat
    /// queue. Other code reaches it through Singleton&lt;EOSManager&gt;.Instance, which is also how
    /// the nested LobbyData routes its writes back here.
    /// </summary>
    public class EOSManager : Singleton<Footsies.EOSManager>
    {
        /// <summary>
        /// Lobby bucket passed to CreateLobbyInternal, so both custom and quick-match lobbies are
        /// created in the same bucket.
        /// </summary>
        readonly string BUCKET_ID_VERSUS = "Footsies:Versus";
        /// <summary>
        /// Name and version handed to PlatformInterface.Initialize in InitEOS.
        /// </summary>
        string m_ProductName = "FOOTSIES";
        string m_ProductVersion = "1.0";
        /// <summary>
        /// These values and the client pair below go into Platform.Options in InitEOS; if
        /// PlatformInterface.Create returns null with them, InitEOS logs the failure and nothing
        /// after it runs.
        /// </summary>
        string m_ProductId = "YOUR_PRODUCT_ID";
        string m_SandboxId = "YOUR_SANDBOX_ID";
        string m_DeploymentId = "YOUR_DEPLOYMENT_ID";
        string m_ClientId = "YOUR_CLIENT_ID";
        string m_ClientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Credential type, id and token read only by AuthLogin; the Connect login path builds its
        /// own credentials from the device ID and ignores these.
        /// </summary>
        LoginCredentialType m_LoginCredentialType = LoginCredentialType.AccountPortal;
        string m_LoginCredentialId;
        string m_LoginCredentialToken;

        /// <summary>
        /// Each interface accessor below fetches its handle from the platform on first use and
        /// caches it. Until InitEOS has created s_PlatformInterface the getter returns null and
        /// logs an error on every access, which is why every caller in this class checks the result
        /// for null first.
        /// </summary>
        AuthInterface _authInterface;
        public AuthInterface authInterface
        {
            get
            {
                if (_authInterface == null && s_PlatformInterface != null)
                {
                    _authInterface = s_PlatformInterface.GetAuthInterface();
                }
                if (_authInterface == null)
                {
                    Debug.LogError($"{nameof(EOSManager)}: Failed to retrieve {nameof(AuthInterface)}");
                }
                return _authInterface;
            }
        }
        UserInfoInterface _userInfoInterface;
        public UserInfoInterface userInfo
        {
            get
            {
                if (_userInfoInterface == null && s_PlatformInterface != null)
                {
                    _userInfoInterface = s_PlatformInterface.GetUserInfoInterface();
                }
                if (_userInfoInterface == null)
                {
                    Debug.LogError($"{nameof(EOSManager)}: Failed to retrieve {nameof(AuthInterface)}");
                }
                return _userInfoInterface;
            }
        }
        LobbyInterface _lobbyInterface;
        public LobbyInterface lobbyInterface
        {
            get
            {
                if (_lobbyInterface == null && s_PlatformInterface != null)
                {
                    _lobbyInterface = s_PlatformInterface.GetLobbyInterface();
                }
                if (_lobbyInterface == null)
                {
                    Debug.LogError($"{nameof(EOSManager)}: Failed to retrieve {nameof(LobbyInterface)}");
                }
                return _lobbyInterface;
            }
        }
        ConnectInterface _connectInterface;
        public ConnectInterface connectInterface
        {
            get
            {
                // On the first successful fetch the Connect handle also registers an
                // auth-expiration notification. Because the handle is cached afterwards, the
                // registration happens once per cached handle rather than on every access.
                if (_connectInterface == null && s_PlatformInterface != null)
                {
                    _connectInterface = s_PlatformInterface.GetConnectInterface();
                    if (_connectInterface != null)
                    {
                        // The notification id returned here is not stored, so nothing in this
                        // class removes the registration later.
                        _connectInterface.AddNotifyAuthExpiration(new AddNotifyAuthExpirationOptions(), null,
                                (AuthExpirationCallbackInfo callbackInfo) => 
                                {
                                    Log("[EOS Connect][NotifyAuthExpiration]");
                                    // After expiration productUserIdString returns empty because
                                    // it checks isLoggedIn; myUserId itself keeps its previous
                                    // value.
                                    isLoggedIn = false;
                                } );
                    }
                }
                if (_connectInterface == null)
                {
                    Debug.LogError($"{nameof(EOSManager)}: Failed to retrieve {nameof(ConnectInterface)}");
                }
                return _connectInterface;
            }
        }
        P2PInterface _p2pInterface;
        public P2PInterface p2pInterface
        {
            get
            {
                if (_p2pInterface == null && s_PlatformInterface != null)
                {
                    _p2pInterface = s_PlatformInterface.GetP2PInterface();
                }
                if (_p2pInterface == null)
                {
                    Debug.LogError($"{nameof(EOSManager)}: Failed to retrieve {nameof(P2PInterface)}");
                }
                return _p2pInterface;
            }
        }

        /// <summary>
        /// Static platform handle: set by a successful Create in InitEOS and cleared in
        /// OnApplicationQuit. Update, and through the getters every interface call, depend on it
        /// being non-null.
        /// </summary>
        static PlatformInterface s_PlatformInterface;
        /// <summary>
        /// Set by a successful Auth or Connect login and cleared on auth expiration, on InvalidUser
        /// and at InitEOS.
        /// </summary>
        public bool isLoggedIn { get; private set; }
        /// <summary>
        /// True while a login request is outstanding, so callers of the async-void Connect login
        /// can poll it.
        /// </summary>
        public bool isLoggingIn { get; private set; }
        /// <summary>
        /// Local user id from the Connect login. Every lobby and P2P call passes it as LocalUserId,
        /// so Connect login must finish before any of them.
        /// </summary>
        public ProductUserId myUserId { get; private set; }
        /// <summary>
        /// Returns an empty string rather than formatting a possibly stale id when not logged in;
        /// otherwise it converts myUserId through GetProductUserIdString.
        /// </summary>
        public string productUserIdString 
        { 
            get 
            {
                if (!isLoggedIn)
                {
                    return string.Empty;
                }
                return GetProductUserIdString(myUserId);
            }
        }

        /// <summary>
        /// True only between OnLobbyEntered and LeaveLobby. Create, join, find and quick-join set
        /// it false up front, so notifications and chat handling that arrive during those requests
        /// are ignored.
        /// </summary>
        public bool isLobbyValid { get; private set; }
        /// <summary>
        /// Full lobby id from the create or join callback; GetShortLobbyId derives the
        /// seven-character form from it.
        /// </summary>
        public string currentLobbyId { get; private set; }
        /// <summary>
        /// One instance kept for the whole session and refilled in place by CopyLobbyDetails, so a
        /// reference taken by other code sees later refreshes.
        /// </summary>
        public LobbyData currentLobby { get; private set; } = new LobbyData();
        /// <summary>
        /// When set, the next UpdateLobby refreshes the snapshot once and then clears the flag.
        /// </summary>
        bool triggerUpdateLobbyDetails = false;
        
        /// <summary>
        /// Raised by LobbyMemberStatusUpdated for every status event that passes the lobby checks,
        /// after the snapshot has been refreshed.
        /// </summary>
        public Action<ProductUserId, LobbyMemberStatus> OnLobbyMemberStatusUpdated;
        /// <summary>
        /// Raised at the end of each successful UpdateLobbyDetails, after the chat data has been
        /// processed.
        /// </summary>
        public Action OnLobbyDataUpdated;
        
        /// <summary>
        /// Last known display name per member, filled from DATA_NAME member attributes in
        /// CopyLobbyDetails; entries are overwritten but never removed in this class.
        /// </summary>
        Dictionary<ProductUserId, string> memberIdNameDict = new Dictionary<ProductUserId, string>();
        /// <summary>
        /// Members reported as Joined whose DATA_NAME attribute has not been seen yet;
        /// CopyLobbyDetails removes an id as soon as that attribute shows up.
        /// </summary>
        List<ProductUserId> joinNotificationList = new List<ProductUserId>();

        // Cached Lobby Data
        List<LobbyModificationAddAttributeOptions> addLobbyDataList = new List<LobbyModificationAddAttributeOptions>();
        /// <summary>
        /// Pending lobby-wide and per-member attribute writes. SetLobbyData and SetLobbyMemberData
        /// append to these under lobbyDataLock. UpdateAddLobbyData sends both lists in a single
        /// UpdateLobby request each frame and then empties them.
        /// </summary>
        List<LobbyModificationAddMemberAttributeOptions> addLobbyMemberDataList = new List<LobbyModificationAddMemberAttributeOptions>();
        /// <summary>
        /// Guards both pending-write lists; every append and the flush take it.
        /// </summary>
        object lobbyDataLock = new object();

        // Chat
        List<string> ChatSendingList = new List<string>();
        /// <summary>
        /// True from the frame the head of ChatSendingList is written to this member's chat
        /// attribute until the snapshot echoes it back; it keeps sending to one message at a time.
        /// </summary>
        bool isSendingChat = false;
        /// <summary>
        /// Number of lobby chat slots; slot keys are DATA_CHAT_ENTRY followed by 0 through 29, and
        /// the host keeps the newest message in slot 0.
        /// </summary>
        const int CHAT_ENTRY_MAX = 30;
        /// <summary>
        /// Per member, whether the text now in their chat attribute has already been taken into the
        /// log. It resets to false when the attribute is empty, so the same text sent twice in a
        /// row is still collected because the sender clears the attribute between messages.
        /// </summary>
        Dictionary<ProductUserId, bool> ChatReadDict = new Dictionary<ProductUserId, bool>();

        // Connect Interface
        private bool isDeviceIdCreated = false;
        /// <summary>
        /// Seconds left before Update retries CreateDeviceID while isDeviceIdCreated is false.
        /// </summary>
        private float createDeviceIdRetryTimer;

        // P2P
        ulong notificationId;

        #region Monobehaviours

        void Awake()
        {

        }

        /// <summary>
        /// Platform setup happens once here; until it succeeds s_PlatformInterface stays null and
        /// Update does nothing.
        /// </summary>
        void Start()
        {
            InitEOS();
        }

        /// <summary>
        /// Order matters: Initialize must succeed before Create, SDK logging is hooked up in
        /// between, and CreateDeviceID and SetupLobbyNotification need the created platform to get
        /// their interfaces.
        /// </summary>
        void InitEOS()
        {
            // Login state is reset before anything can fail, so an early return leaves the manager
            // logged out.
            isLoggedIn = false;
            loginInfo = null;
            var initializeOptions = new InitializeOptions()
            {
                ProductName = m_ProductName,
                ProductVersion = m_ProductVersion,
            };
            var initializeResult = PlatformInterface.Initialize(initializeOptions);
            // In the editor a second play session in the same process gets AlreadyConfigured,
            // which is accepted there; in a player build any result other than Success aborts
            // setup.
            var alreadyConfigured = Application.isEditor && initializeResult == Result.AlreadyConfigured;
            if (initializeResult != Result.Success && !alreadyConfigured)
            {
                ErrorLog("Failed to initialize platform: " + initializeResult);
                return;
            }
            
            // Every SDK category is captured at the most verbose level. The callback sends Warning
            // and more severe levels, which have lower enum values, through ErrorLog, which
            // prints. Everything else goes through Log with its default argument, which prints
            // nothing.
            LoggingInterface.SetLogLevel(LogCategory.AllCategories, LogLevel.VeryVerbose);
            LoggingInterface.SetCallback((LogMessage logMessage) =>
            {
                if (logMessage.Level <= LogLevel.Warning)
                {
                    ErrorLog($"[EOS Log][Level={logMessage.Level}]{logMessage.Message}");
                }
                else
                {
                    Log($"[EOS Log][Level={logMessage.Level}]{logMessage.Message}");
                }
            });

            var options = new Epic.OnlineServices.Platform.Options()
            {
                ProductId = m_ProductId,
                SandboxId = m_SandboxId,
                DeploymentId = m_DeploymentId,
                ClientCredentials = new Epic.OnlineServices.Platform.ClientCredentials()
                {
                    ClientId = m_ClientId,
                    ClientSecret = m_ClientSecret,
                },
            };
            // If Create returns null the static stays null, and every later getter logs and
            // returns null.
            s_PlatformInterface = PlatformInterface.Create(options);
            if (s_PlatformInterface == null)
            {
                ErrorLog("Failed to create platform");
                return;
            }

            // Device ID creation starts here and Update retries it until it succeeds.
            // SetupLobbyNotification registers the lobby callbacks once for the whole session,
            // before any lobby exists.
            CreateDeviceID();
            SetupLobbyNotification();
        }

        /// <summary>
        /// Tick dispatches SDK callbacks, so notification handlers and request completions all run
        /// inside it. Lobby upkeep follows in the same frame and sees whatever those callbacks just
        /// changed.
        /// </summary>
        void Update()
        {
            if (s_PlatformInterface != null)
            {
                s_PlatformInterface.Tick();

                UpdateLobby();

                if (!isDeviceIdCreated)
                {
                    // Retry trace: Update sets the timer to 3 and calls CreateDeviceID, which sets
                    // it back to 5 before sending, so retries come every 5 seconds. If the Connect
                    // interface is missing, CreateDeviceID returns before resetting the timer and
                    // the 3-second value stays.
                    createDeviceIdRetryTimer -= Time.deltaTime;
                    if (createDeviceIdRetryTimer <= 0)
                    {
                        createDeviceIdRetryTimer = 3;
                        Log($"[EOS Connect][CreateDeviceID] Timeout Retry");
                        CreateDeviceID();
                    }
                }
            }
        }

        /// <summary>
        /// Release comes before Shutdown. Clearing the static between them makes Update and the
        /// interface getters treat the platform as gone.
        /// </summary>
        void OnApplicationQuit()
        {
            if (s_PlatformInterface != null)
            {
                s_PlatformInterface.Release();
                s_PlatformInterface = null;
                PlatformInterface.Shutdown();
            }
        }

        #endregion

        #region EOS Auth
        /// <summary>
        /// Holds the Auth login result; set only on a successful AuthLogin and cleared by InitEOS.
        /// </summary>
        public Epic.OnlineServices.Auth.LoginCallbackInfo loginInfo { get; private set; }
        /// <summary>
        /// Logs in an Epic account through the Auth interface with the m_LoginCredential fields.
        /// isLoggingIn stays true until the callback runs during a later Tick, and that callback
        /// clears it on success and on failure alike.
        /// </summary>
        void AuthLogin()
        {
            isLoggingIn = true;
            if (authInterface == null)
            {
                throw new Exception($"Failed to retrieve {nameof(AuthInterface)}");
            }
            var options = new Epic.OnlineServices.Auth.LoginOptions()
            {
                Credentials = new Epic.OnlineServices.Auth.Credentials()
                {
                    Type = m_LoginCredentialType,
                    Id = m_LoginCredentialId,
                    Token = m_LoginCredentialToken
                },
            };
            authInterface.Login(options, null, (Epic.OnlineServices.Auth.LoginCallbackInfo loginCallbackInfo) =>
            {
                if (loginCallbackInfo.ResultCode == Result.Success)
                {
                    // Passing false makes this success line print, unlike Log calls that keep the
                    // default.
                    Log($"[EOS Auth] Login succeeded", false);
                    isLoggedIn = true;
                    loginInfo = loginCallbackInfo;
                }
                else
                {
                    ErrorLog($"[EOS Auth] Login failed Result={loginCallbackInfo.ResultCode}");
                }
                isLoggingIn = false;
            });
        }
        #endregion

        #region EOS Connect

        /// <summary>
        /// Requests a device ID, which the Connect login with DeviceidAccessToken needs.
        /// DuplicateNotAllowed means this device already has one, so it counts as success. The
        /// timer is reset before the request, so Update tries again if no success has been reported
        /// 5 seconds later.
        /// </summary>
        void CreateDeviceID()
        {
            if (connectInterface == null)
            {
                ErrorLog($"Failed to retrieve {nameof(ConnectInterface)}");
                return;
            }
            isDeviceIdCreated = false;
            createDeviceIdRetryTimer = 5f;
            Log($"[EOS Connect][CreateDeviceID] Creating...");
            // The callback captures this start time and turns it into the elapsed seconds shown in
            // the log.
            float time = Time.realtimeSinceStartup;
            var options = new Epic.OnlineServices.Connect.CreateDeviceIdOptions();
            options.DeviceModel = "STEAM";
            connectInterface.CreateDeviceId(options, null,
                (Epic.OnlineServices.Connect.CreateDeviceIdCallbackInfo createDeviceIdCallbackInfo) =>
                {
                    time = Time.realtimeSinceStartup - time;
                    Log($"[EOS Connect][CreateDeviceID] Ended time={time:F2}");
                    if (createDeviceIdCallbackInfo.ResultCode == Result.Success || createDeviceIdCallbackInfo.ResultCode == Result.DuplicateNotAllowed)
                    {
                        Log($"[EOS Connect][CreateDeviceID] Succeeded Result={createDeviceIdCallbackInfo.ResultCode}");
                        isDeviceIdCreated = true;
                    }
                    else
                    {
                        ErrorLog($"[EOS Connect][CreateDeviceID] Failed Result={createDeviceIdCallbackInfo.ResultCode}");
                    }
                });
        }

        /// <summary>
        /// Async void, so callers cannot await it; they poll isLoggingIn and isLoggedIn instead. It
        /// logs in with the device ID and uses the online player name as display name. Only
        /// InvalidUser clears the login state; any other failure code leaves isLoggedIn and
        /// myUserId as they were.
        /// </summary>
        async public void Connect_Login_Async()
        {
            isLoggingIn = true;

            Log($"[EOS Connect][Login] Loggin in...");
            float time = Time.realtimeSinceStartup;
            try
            {
                // The await resumes after the login callback completes the task inside Tick.
                // Exceptions from Connect_Login, including its missing-interface throw, land in
                // the catch below.
                var result = await Connect_Login(ExternalCredentialType.DeviceidAccessToken, Footsies.NetworkService.Instance.onlinePlayerName);
                time = Time.realtimeSinceStartup - time;
                Log($"[EOS Connect][Login] Finished time={time:F2}");
                if (result.ResultCode == Result.Success)
                {
                    isLoggedIn = true;
                    this.myUserId = result.LocalUserId;
                    Log($"[EOS Connect][Login] Succeeded");
                }
                else
                {
                    // Failure codes other than InvalidUser are neither logged nor applied here.
                    if(result.ResultCode == Result.InvalidUser)
                    {
                        isLoggedIn = false;
                        myUserId = null;
                        ErrorLog($"[EOS Connect][Login] Failed Result={result.ResultCode}");
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog($"[EOS Connect][Login] Error Exception {e.Message}");
            }

            // Reached on success, failure and exception alike, so isLoggingIn never stays set
            // after this method.
            isLoggingIn = false;
        }

        /// <summary>
        /// Wraps the callback-based Connect Login in a Task using a TaskCompletionSource. The token
        /// is null for the device-ID credential type, and the display name travels in
        /// UserLoginInfo. It throws synchronously, before any task exists, if the interface is
        /// missing.
        /// </summary>
        Task<Epic.OnlineServices.Connect.LoginCallbackInfo> Connect_Login(ExternalCredentialType credentialType, string displayName)
        {
            if (connectInterface == null)
            {
                throw new Exception($"Failed to retrieve {nameof(ConnectInterface)}");
            }

            var taskComplete = new TaskCompletionSource<Epic.OnlineServices.Connect.LoginCallbackInfo>();

            var loginOptions = new Epic.OnlineServices.Connect.LoginOptions()
            {
                Credentials = new Epic.OnlineServices.Connect.Credentials()
                {
                    Type = credentialType,
                    Token = null,
                },
                UserLoginInfo = new UserLoginInfo()
                {
                    DisplayName = displayName,
                }
            };

            connectInterface.Login(loginOptions, null, (Epic.OnlineServices.Connect.LoginCallbackInfo loginCallbackInfo) =>
            {
                // TrySetResult ignores any second completion instead of throwing.
                taskComplete.TrySetResult(loginCallbackInfo);
            });

            return taskComplete.Task;
        }

        #endregion

        #region Lobby

        /// <summary>
        /// Per-frame lobby upkeep in a fixed order: an optional snapshot refresh, then the chat
        /// state machine, then the flush of queued attributes. Chat runs before the flush, so an
        /// attribute it queues goes out in the same frame.
        /// </summary>
        void UpdateLobby()
        {
            if(triggerUpdateLobbyDetails)
            {
                UpdateLobbyDetails();
                triggerUpdateLobbyDetails = false;
            }
            UpdateChatSending();
            UpdateAddLobbyData();
        }

        /// <summary>
        /// Registers three lobby notifications once per session; their ids are not kept. Each
        /// handler ends in a snapshot refresh. The member-status and member-update handlers first
        /// drop events unless a lobby is active and the event's LobbyId equals currentLobbyId.
        /// </summary>
        public void SetupLobbyNotification()
        {
            if (lobbyInterface == null)
            {
                ErrorLog($"[EOS Lobby][SetupLobbyNotification] Failed to retrieve {nameof(LobbyInterface)}");
                return;
            }
            
            lobbyInterface.AddNotifyLobbyUpdateReceived(new AddNotifyLobbyUpdateReceivedOptions(), null,
                (LobbyUpdateReceivedCallbackInfo callbackInfo) =>
                {
                    // No lobby id check here: UpdateLobbyDetails re-reads currentLobbyId and
                    // returns early when no lobby is active.
                    UpdateLobbyDetails();
                });

            lobbyInterface.AddNotifyLobbyMemberStatusReceived(new AddNotifyLobbyMemberStatusReceivedOptions(), null,
                (LobbyMemberStatusReceivedCallbackInfo callbackInfo) => 
                {
                    if (!isLobbyValid)
                    {
                        ErrorLog($"[EOS Lobby][NotifyLobbyMemberStatus] isLobbyValid=false {callbackInfo.LobbyId}");
                        return;
                    }
                    if(currentLobbyId != callbackInfo.LobbyId)
                    {
                        ErrorLog($"[EOS Lobby][NotifyLobbyMemberStatus] Different lobby Id now={currentLobbyId} received={callbackInfo.LobbyId}");
                        return;
                    }

                    // The name is read before the refresh below, from a snapshot that still lists
                    // a member who has just left.
                    string userName = currentLobby.GetMemberData(callbackInfo.TargetUserId, LobbyDefine.DATA_NAME);
                    
                    if (callbackInfo.CurrentStatus == LobbyMemberStatus.Left ||
                       callbackInfo.CurrentStatus == LobbyMemberStatus.Disconnected ||
                       callbackInfo.CurrentStatus == LobbyMemberStatus.Kicked)
                    {
                        // Only the host posts departures, so each one appears once in chat. The
                        // status text is lower-cased, so Left gives "**<Name> left". Members whose
                        // name attribute never arrived produce no message.
                        if (IsHost() && userName != string.Empty)
                        {
                            SendChatString("**<" + userName + "> " + callbackInfo.CurrentStatus.ToString().ToLower());
                        }
                    }

                    // The snapshot is refreshed before listeners are told, so
                    // OnLobbyMemberStatusUpdated handlers see the updated member list.
                    UpdateLobbyDetails();
                    LobbyMemberStatusUpdated(callbackInfo.TargetUserId, callbackInfo.CurrentStatus);
                });

            lobbyInterface.AddNotifyLobbyMemberUpdateReceived(new AddNotifyLobbyMemberUpdateReceivedOptions(), null,
                (LobbyMemberUpdateReceivedCallbackInfo callbackInfo) =>
                {
                    if (!isLobbyValid)
                    {
                        ErrorLog($"[EOS Lobby][NotifyLobbyMemberData] isLobbyValid=false {callbackInfo.LobbyId}");
                        return;
                    }
                    if (currentLobbyId != callbackInfo.LobbyId)
                    {
                        ErrorLog($"[EOS Lobby][NotifyLobbyMemberData] Different lobby Id now={currentLobbyId} received={callbackInfo.LobbyId}");
                        return;
                    }
                    UpdateLobbyDetails();
                });
        }

        /// <summary>
        /// What could happen: CreateLobby success, but failed to set LobbyData.
        /// It's ok because:
        /// 1.CreateLobby auto-enters a new lobby 
        /// 2.Another lobby member can see the host even without LobbyData (LobbyId, Version, Type)
        /// </summary>
        async public Task CreateLobby(LobbyType type, int maxMembers, int firstTo, bool isChatEnable)
        {
            // The flag is cleared first, so notifications and chat for any previous lobby are
            // ignored while the create request is pending.
            isLobbyValid = false;

            Log($"[EOS Lobby][Create] Creating lobby...");
            float time = Time.realtimeSinceStartup;
            try
            {
                var result = await CreateLobbyInternal((uint)maxMembers);
                time = Time.realtimeSinceStartup - time;
                Log($"[EOS Lobby][Create] Finished time={time:F2}");

                if (result.ResultCode == Result.Success)
                {
                    // OnLobbyEntered must run before the writes below: GetShortLobbyId returns
                    // empty until isLobbyValid and currentLobbyId are set, and the short id
                    // written here is what FindLobbyInternal(string) searches on.
                    OnLobbyEntered(result.LobbyId);
                    Log($"[EOS Lobby][Create] Succeeded lobbyId={result.LobbyId}");

                    // Set Immutable Data
                    SetLobbyData(LobbyDefine.DATA_LOBBY_ID, GetShortLobbyId());
                    // These writes are only queued, and the next Update sends them together in one
                    // UpdateLobby request. The lobby type is the enum name, which the public
                    // search compares against, and the win count starts in the "p1:p2" form that
                    // GetPlayersWinCount parses.
                    SetLobbyData(LobbyDefine.DATA_LOBBY_TYPE, type.ToString());
                    SetLobbyData(LobbyDefine.DATA_GAME_VERSION, GameManager.gameVersion.ToString());
                    SetLobbyData(LobbyDefine.DATA_HOST_NAME, Singleton<Footsies.NetworkService>.Instance.onlinePlayerName);
                    SetLobbyData(LobbyDefine.DATA_FIRST_TO, firstTo.ToString());
                    SetLobbyData(LobbyDefine.DATA_CHAT_ENABLE, isChatEnable ? LobbyDefine.DATA_TRUE : LobbyDefine.DATA_FALSE);
                    SetLobbyData(LobbyDefine.DATA_WINCOUNT, $"0:0");

                    // Only public lobbies get showLobbyId set to true here.
                    Singleton<NetworkService>.Instance.showLobbyId = type == LobbyType.PUBLIC;
                    // The delay yields for half a second, and Update runs during it and flushes
                    // the queued attributes before the lobby scene loads.
                    await Task.Delay(500);
                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                    Singleton<GameManager>.Instance.LoadOnlineLobbyScene();
                }
                else
                {
                    ErrorLog($"[EOS Lobby][Create] Failed Result={result.ResultCode}");
                }
            }
            catch (Exception e)
            {
                ErrorLog($"[EOS Lobby][Create] Error Exception {e.Message}");
            }
        }

        /// <summary>
        /// Task wrapper around CreateLobby. It uses myUserId, so it only works after Connect login,
        /// and it throws synchronously if the interface is missing; the callers' try/catch logs
        /// that.
        /// </summary>
        Task<CreateLobbyCallbackInfo> CreateLobbyInternal(uint maxMembers)
        {
            if (lobbyInterface == null)
            {
                throw new Exception($"Failed to retrieve {nameof(LobbyInterface)}");
            }

            var taskComplete = new TaskCompletionSource<CreateLobbyCallbackInfo>();

            var options = new CreateLobbyOptions()
            {
                LocalUserId = myUserId,
                MaxLobbyMembers = maxMembers,
                BucketId = BUCKET_ID_VERSUS
            };
            lobbyInterface.CreateLobby(options, null, (CreateLobbyCallbackInfo callbackInfo) =>
            {
                taskComplete.TrySetResult(callbackInfo);
            });

            return taskComplete.Task;
        }

        /// <summary>
        /// Same flow as CreateLobby with fixed values: two members, public type, first-to "0" and
        /// chat on. This is the shape JoinQuickMatchLobby looks for. showLobbyId is left unchanged
        /// here.
        /// </summary>
        async public Task CreateQuickMatchLobby()
        {
            isLobbyValid = false;

            Log($"[EOS Lobby][Create] Creating lobby...");
            float time = Time.realtimeSinceStartup;
            try
            {
                var result = await CreateLobbyInternal(maxMembers: 2);
                time = Time.realtimeSinceStartup - time;
                Log($"[EOS Lobby][Create] Finished time={time:F2}");

                if (result.ResultCode == Result.Success)
                {
                    OnLobbyEntered(result.LobbyId);
                    Log($"[EOS Lobby][Create] Succeeded lobbyId={result.LobbyId}");

                    // Set Immutable Data
                    SetLobbyData(LobbyDefine.DATA_LOBBY_ID, GetShortLobbyId());
                    SetLobbyData(LobbyDefine.DATA_LOBBY_TYPE, LobbyType.PUBLIC.ToString());
                    SetLobbyData(LobbyDefine.DATA_GAME_VERSION, GameManager.gameVersion.ToString());
                    SetLobbyData(LobbyDefine.DATA_HOST_NAME, Singleton<Footsies.NetworkService>.Instance.onlinePlayerName);
                    SetLobbyData(LobbyDefine.DATA_FIRST_TO, "0");
                    SetLobbyData(LobbyDefine.DATA_CHAT_ENABLE, LobbyDefine.DATA_TRUE);
                    SetLobbyData(LobbyDefine.DATA_WINCOUNT, $"0:0");

                    await Task.Delay(500);
                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                    Singleton<GameManager>.Instance.LoadOnlineLobbyScene();
                }
                else
                {
                    ErrorLog($"[EOS Lobby][Create] Failed Result={result.ResultCode}");
                }
            }
            catch (Exception e)
            {
                ErrorLog($"[EOS Lobby][Create] Error Exception {e.Message}");
            }
        }

        /// <summary>
        /// Joins by short lobby id: it searches for the id, gives up on an empty result or a banned
        /// id, joins the first match, and releases every details handle on both paths. bannedLobby
        /// is checked against the id passed in, so a ban matches only when it was stored in that
        /// same form.
        /// </summary>
        async public Task JoinLobby(string lobbyId)
        {
            isLobbyValid = false;

            Log($"[EOS Lobby][Join] Joining lobby...");
            float time = Time.realtimeSinceStartup;
            try
            {
                var lobbyDetailsList = await FindLobbyInternal(lobbyId);
                if (lobbyDetailsList == null || lobbyDetailsList.Count == 0 || bannedLobby.Contains(lobbyId))
                {
                    Log($"[EOS Lobby][Join] Not Found");
                    // The ?. covers a null list; FindLobbyInternal as shown always completes with
                    // a list.
                    lobbyDetailsList?.ForEach(details => details.Release());
                    return;
                }

                // The first handle is still in use by the join request, so the release of all
                // handles waits until after this await.
                var result = await JoinLobbyInternal(lobbyDetailsList[0]);
                lobbyDetailsList.ForEach(details => details.Release());
                time = Time.realtimeSinceStartup - time;
                Log($"[EOS Lobby][Join] Finished time={time:F2}");

                if (result.ResultCode == Result.Success)
                {
                    // OnLobbyEntered runs only on success; on failure isLobbyValid stays false
                    // from the top of this method.
                    OnLobbyEntered(result.LobbyId);
                    Log($"[EOS Lobby][Join] Succeeded");
                    await Task.Delay(500);
                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                    Singleton<GameManager>.Instance.LoadOnlineLobbyScene();
                }
                else
                {
                    ErrorLog($"[EOS Lobby][Join] Failed Result={result.ResultCode}");
                }
            }
            catch (Exception e)
            {
                ErrorLog($"[EOS Lobby][Join] Error Exception {e.Message}");
            }
        }

        /// <summary>
        /// Task wrapper around JoinLobby that uses a details handle from a search. The caller keeps
        /// ownership of that handle and releases it afterwards.
        /// </summary>
        Task<JoinLobbyCallbackInfo> JoinLobbyInternal(LobbyDetails lobbyDetails)
        {
            if (lobbyInterface == null)
            {
                throw new Exception($"Failed to retrieve {nameof(LobbyInterface)}");
            }

            var taskComplete = new TaskCompletionSource<JoinLobbyCallbackInfo>();

            var options = new JoinLobbyOptions()
            {
                LocalUserId = myUserId,
                LobbyDetailsHandle = lobbyDetails
            };
            lobbyInterface.JoinLobby(options, null, (JoinLobbyCallbackInfo callbackInfo) =>
            {
                taskComplete.TrySetResult(callbackInfo);
            });

            return taskComplete.Task;
        }

        /// <summary>
        /// Browses public lobbies of this game version and turns each details handle into a
        /// LobbyData; CopyLobbyDetails also releases the handle. Lobbies with no members and banned
        /// short ids are dropped. It also clears isLobbyValid, so browsing pauses current-lobby
        /// processing. After an exception it returns whatever was collected before it.
        /// </summary>
        async public Task<List<LobbyData>> FindLobby()
        {
            isLobbyValid = false;

            Log($"[EOS Lobby][Find] Finding lobby...");
            var lobbyList = new List<LobbyData>();
            float time = Time.realtimeSinceStartup;
            try
            {
                List<LobbyDetails> lobbyDetailsList = await FindLobbyInternal();
                foreach(LobbyDetails lobbyDetails in lobbyDetailsList)
                {
                    LobbyData lobby = new LobbyData();
                    CopyLobbyDetails(lobbyDetails, lobby);
                    if(lobby.Members.Count > 0 && !bannedLobby.Contains(lobby.GetData(LobbyDefine.DATA_LOBBY_ID)))
                    {
                        lobbyList.Add(lobby);
                    }
                }
                time = Time.realtimeSinceStartup - time;
                Log($"[EOS Lobby][Find] Finished time={time:F2}");
            }
            catch (Exception e)
            {
                ErrorLog($"[EOS Lobby][Find] Error Exception {e.Message}");
            }

            return lobbyList;
        }

        /// <summary>
        /// Search filtered on an exact short lobby id and the current game version, with at most 15
        /// results. The callback reads results through the captured search handle and copies each
        /// into its own LobbyDetails, which the caller must release. A failed search completes the
        /// task with an empty list rather than faulting it.
        /// </summary>
        Task<List<LobbyDetails>> FindLobbyInternal(string lobbyId)
        {
            if (lobbyInterface == null)
            {
                throw new Exception($"Failed to retrieve {nameof(LobbyInterface)}");
            }

            var taskComplete = new TaskCompletionSource<List<LobbyDetails>>();

            var createSearchOptions = new CreateLobbySearchOptions()
            {
                MaxResults = 15
            };
            // This placeholder instance is replaced by the out parameter of CreateLobbySearch.
            LobbySearch lobbySearchHandle = new LobbySearch();
            if (lobbyInterface.CreateLobbySearch(createSearchOptions, out lobbySearchHandle) != Result.Success)
            {
                throw new Exception("Failed to create search handle");
            }

            LobbySearchSetParameterOptions optionsLobbyId = new LobbySearchSetParameterOptions()
            {
                Parameter = new AttributeData() { Key = LobbyDefine.DATA_LOBBY_ID, Value = lobbyId },
                ComparisonOp = Epic.OnlineServices.ComparisonOp.Equal
            };
            LobbySearchSetParameterOptions optionsVersion = new LobbySearchSetParameterOptions()
            {
                Parameter = new AttributeData() { Key = LobbyDefine.DATA_GAME_VERSION, Value = GameManager.gameVersion.ToString() },
                ComparisonOp = Epic.OnlineServices.ComparisonOp.Equal
            };
            lobbySearchHandle.SetParameter(optionsLobbyId);
            lobbySearchHandle.SetParameter(optionsVersion);
            lobbySearchHandle.Find(new LobbySearchFindOptions() { LocalUserId = myUserId }, null, (LobbySearchFindCallbackInfo callbackInfo) =>
            {
                List<LobbyDetails> detailsList = new List<LobbyDetails>();
                if (callbackInfo.ResultCode == Result.Success)
                {
                    // The count is read from the captured handle, so the handle must stay usable
                    // until this callback runs.
                    uint count = lobbySearchHandle.GetSearchResultCount(new LobbySearchGetSearchResultCountOptions());
                    for (uint j = 0; j < count; j++)
                    {
                        LobbyDetails foundLobbyDetails = new LobbyDetails();
                        lobbySearchHandle.CopySearchResultByIndex(new LobbySearchCopySearchResultByIndexOptions() { LobbyIndex = j }, out foundLobbyDetails);
                        detailsList.Add(foundLobbyDetails);
                    }
                    Log($"[EOS Lobby][Find] Found {count} lobby");
                }
                else
                {
                    if(callbackInfo.ResultCode == Result.NotFound)
                    {
                        ErrorLog($"[EOS Lobby][Find] Not Found");
                    }
                    else
                    {
                        ErrorLog($"[EOS Lobby][Find] Error Result={callbackInfo.ResultCode}");
                    }
                }
                taskComplete.TrySetResult(detailsList);
            });

            return taskComplete.Task;
        }

        /// <summary>
        /// Same search, but filtered on lobby type equal to the PUBLIC enum name instead of a lobby
        /// id. That matches the value CreateLobby writes for public lobbies through
        /// type.ToString().
        /// </summary>
        Task<List<LobbyDetails>> FindLobbyInternal()
        {
            if (lobbyInterface == null)
            {
                throw new Exception($"Failed to retrieve {nameof(LobbyInterface)}");
            }

            var taskComplete = new TaskCompletionSource<List<LobbyDetails>>();

            var createSearchOptions = new CreateLobbySearchOptions()
            {
                MaxResults = 15
            };
            LobbySearch lobbySearchHandle = new LobbySearch();
            if (lobbyInterface.CreateLobbySearch(createSearchOptions, out lobbySearchHandle) != Result.Success)
            {
                throw new Exception("Failed to create search handle");
            }

            LobbySearchSetParameterOptions optionsLobbyType = new LobbySearchSetParameterOptions()
            {
                Parameter = new AttributeData() { Key = LobbyDefine.DATA_LOBBY_TYPE, Value = LobbyType.PUBLIC.ToString() },
                ComparisonOp = Epic.OnlineServices.ComparisonOp.Equal
            };
            LobbySearchSetParameterOptions optionsVersion = new LobbySearchSetParameterOptions()
            {
                Parameter = new AttributeData() { Key = LobbyDefine.DATA_GAME_VERSION, Value = GameManager.gameVersion.ToString() },
                ComparisonOp = Epic.OnlineServices.ComparisonOp.Equal
            };
            lobbySearchHandle.SetParameter(optionsLobbyType);
            lobbySearchHandle.SetParameter(optionsVersion);
            lobbySearchHandle.Find(new LobbySearchFindOptions() { LocalUserId = myUserId }, null, (LobbySearchFindCallbackInfo callbackInfo) =>
            {
                List<LobbyDetails> detailsList = new List<LobbyDetails>();
                if (callbackInfo.ResultCode == Result.Success)
                {
                    uint count = lobbySearchHandle.GetSearchResultCount(new LobbySearchGetSearchResultCountOptions());
                    for (uint j = 0; j < count; j++)
                    {
                        LobbyDetails foundLobbyDetails = new LobbyDetails();
                        lobbySearchHandle.CopySearchResultByIndex(new LobbySearchCopySearchResultByIndexOptions() { LobbyIndex = j }, out foundLobbyDetails);
                        detailsList.Add(foundLobbyDetails);
                    }
                    Log($"[EOS Lobby][Find] Found {count} lobby");
                }
                else
                {
                    if (callbackInfo.ResultCode == Result.NotFound)
                    {
                        ErrorLog($"[EOS Lobby][Find] Not Found");
                    }
                    else
                    {
                        ErrorLog($"[EOS Lobby][Find] Error Result={callbackInfo.ResultCode}");
                    }
                }
                taskComplete.TrySetResult(detailsList);
            });

            return taskComplete.Task;
        }

        /// <summary>
        /// Picks the first public lobby with room for two and exactly one member, then joins it
        /// through JoinLobby, which searches again by its short id. If none qualifies it returns
        /// without joining or creating anything, and isLobbyValid stays false.
        /// </summary>
        async public Task JoinQuickMatchLobby()
        {
            isLobbyValid = false;

            Log($"[EOS Lobby][JoinQuick] Finding quick match lobby...");
            var lobbyList = new List<LobbyData>();
            float time = Time.realtimeSinceStartup;
            try
            {
                List<LobbyDetails> lobbyDetailsList = await FindLobbyInternal();
                Debug.Log("Count=" + lobbyDetailsList.Count);
                foreach (LobbyDetails lobbyDetails in lobbyDetailsList)
                {
                    LobbyData lobby = new LobbyData();
                    CopyLobbyDetails(lobbyDetails, lobby);
                    Debug.Log("Max=" + lobby.MaxMembers + "Count=" + lobby.Members.Count);
                    // Example: a lobby from CreateQuickMatchLobby has MaxMembers 2 and only its
                    // host, so it qualifies; once a second player joins, the count of 2 excludes
                    // it. A CreateLobby lobby with maxMembers 2 and one member qualifies too.
                    if (lobby.MaxMembers == 2 && lobby.Members.Count == 1 && !bannedLobby.Contains(lobby.GetData(LobbyDefine.DATA_LOBBY_ID)))
                    {
                        lobbyList.Add(lobby);
                    }
                }

                if (lobbyList.Count > 0)
                {
                    await JoinLobby(lobbyList[0].GetData(LobbyDefine.DATA_LOBBY_ID));
                    time = Time.realtimeSinceStartup - time;
                    Log($"[EOS Lobby][JoinQuick] Finished time={time:F2}");
                }
            }
            catch (Exception e)
            {
                ErrorLog($"[EOS Lobby][Join] Error Exception {e.Message}");
            }
        }

        /// <summary>
        /// Does nothing unless a lobby is active. The leave request completes later, but the P2P
        /// cleanup and the flag change happen at once.
        /// </summary>
        public void LeaveLobby()
        {
            if (lobbyInterface == null)
            {
                ErrorLog($"Failed to retrieve {nameof(LobbyInterface)}");
                return;
            }
            if(!isLobbyValid)
            {
                return;
            }

            var options = new LeaveLobbyOptions();
            options.LocalUserId = myUserId;
            options.LobbyId = currentLobbyId;
            lobbyInterface.LeaveLobby(options, null, (LeaveLobbyCallbackInfo callbackInfo) =>
            {
                if(callbackInfo.ResultCode == Result.Success)
                {
                    Log($"[EOS Lobby][Leave] Success");
                }
                else
                {
                    ErrorLog($"[EOS Lobby][Leave] Error Result={callbackInfo.ResultCode}");
                }
            });

            // The P2P calls come before isLobbyValid is cleared because GetSocketId uses
            // GetShortLobbyId, which returns empty once the flag is false; closing afterwards
            // would target the wrong socket name.
            RemoveP2PNotification();
            CloseAllP2PConnections();

            isLobbyValid = false;
        }

        /// <summary>
        /// Asks the service to remove kickId from the current lobby; the result is only logged.
        /// </summary>
        public void KickMember(ProductUserId kickId)
        {
            if (lobbyInterface == null)
            {
                ErrorLog($"Failed to retrieve {nameof(LobbyInterface)}");
                return;
            }

            Log($"[EOS Lobby][Kick] Start");

            var options = new KickMemberOptions()
            {
                LobbyId = currentLobbyId,
                LocalUserId = myUserId,
                TargetUserId = kickId
            };
            lobbyInterface.KickMember(options, null, (KickMemberCallbackInfo callbackInfo) =>
            {
                if (callbackInfo.ResultCode == Result.Success)
                {
                    Log($"[EOS Lobby][Kick] Succeeded");
                }
                else
                {
                    ErrorLog($"[EOS Lobby][Kick] Failed Result={callbackInfo.ResultCode}");
                }
            });

        }

        /// <summary>
        /// Rebuilds currentLobby from a fresh details handle for currentLobbyId, lets
        /// UpdateChatData collect chat from it, then raises OnLobbyDataUpdated. It changes nothing
        /// when no lobby is active or the handle cannot be copied. CopyLobbyDetails releases the
        /// handle.
        /// </summary>
        void UpdateLobbyDetails()
        {
            if (lobbyInterface == null)
            {
                ErrorLog($"Failed to retrieve {nameof(LobbyInterface)}");
                return;
            }
            if (!isLobbyValid)
            {
                return;
            }

            var copyOptions = new CopyLobbyDetailsHandleOptions()
            {
                LocalUserId = myUserId,
                LobbyId = currentLobbyId
            };
            LobbyDetails lobbyDetails = new LobbyDetails();
            Result result = lobbyInterface.CopyLobbyDetailsHandle(copyOptions, out lobbyDetails);
            if (result != Result.Success)
            {
                ErrorLog($"[EOS Lobby][UpdateLobbyDetails] Failed to retrieve handle Result={result}");
                return;
            }
            CopyLobbyDetails(lobbyDetails, currentLobby);

            UpdateChatData();

            OnLobbyDataUpdated?.Invoke();
        }

        /// <summary>
        /// Joined ids wait in joinNotificationList until their name attribute is seen. Promoted
        /// matters only when the local user is the one promoted. Closed needs no action here.
        /// Listeners are told about every status.
        /// </summary>
        void LobbyMemberStatusUpdated(ProductUserId memberId, LobbyMemberStatus currentStatus)
        {
            Log($"[EOS Lobby][LobbyMemberStatusUpdated] Id={memberId} Status={currentStatus}");
            switch (currentStatus)
            {
                case LobbyMemberStatus.Joined:
                    {
                        lock(joinNotificationList)
                        {
                            joinNotificationList.Add(memberId);
                        }
                        break;
                    }
                case LobbyMemberStatus.Promoted:
                    {
                        // Only the newly promoted client acts, so the host-change message and the
                        // DATA_HOST_NAME write come from a single member.
                        if (memberId == myUserId)
                        {
                            string userName = currentLobby.GetMemberData(memberId, LobbyDefine.DATA_NAME);
                            if(userName != string.Empty)
                            {
                                SendChatString("**Host changed to <" + userName + ">");
                                currentLobby.SetData(LobbyDefine.DATA_HOST_NAME, userName);
                            }
                        }
                        break;
                    }
                case LobbyMemberStatus.Closed:
                    {
                        break;
                    }
            }
            OnLobbyMemberStatusUpdated?.Invoke(memberId, currentStatus);
        }

        /// <summary>
        /// Shared entry after a create or join succeeds. The lobby is marked active first because
        /// SetupP2PNotification's socket name, UpdateLobbyDetails and SendChatString all depend on
        /// isLobbyValid.
        /// </summary>
        void OnLobbyEntered(string lobbyId)
        {
            isLobbyValid = true;
            currentLobbyId = lobbyId;

            SetupP2PNotification();

            // Member attributes are queued here and sent by the next UpdateAddLobbyData, together
            // with any lobby attributes the creator queues right after this returns.
            SetLobbyMemberData(LobbyDefine.DATA_NAME, Singleton<Footsies.NetworkService>.Instance.onlinePlayerName);
            SetLobbyMemberData(LobbyDefine.DATA_TOTAL_WINCOUNT, "0");
            SetLobbyMemberData(LobbyDefine.DATA_MEMBER_STATUS, LobbyDefine.STATUS_LOBBY);
            string platform = "Windows";
            SetLobbyMemberData(LobbyDefine.DATA_PLATFORM, platform);

            // Customize
            SetLobbyMemberData(LobbyDefine.DATA_CUSTOMIZE_P1, Singleton<GameManager>.Instance.customizeP1Slot[(int)Singleton<GameManager>.Instance.customizeSelectP1]);
            SetLobbyMemberData(LobbyDefine.DATA_CUSTOMIZE_P2, Singleton<GameManager>.Instance.customizeP2Slot[(int)Singleton<GameManager>.Instance.customizeSelectP2]);
            // This refresh runs before the flush, so the first snapshot does not yet include the
            // attributes queued above.
            UpdateLobbyDetails();

            // The chat sender is reset so messages queued for a previous lobby are not sent into
            // this one; the "entered" line then becomes the first message out.
            isSendingChat = false;
            lock (ChatSendingList)
            {
                ChatSendingList.Clear();
            }
            SendChatString("**<" + Singleton<NetworkService>.Instance.onlinePlayerName + "> entered");
        }

        /// <summary>
        /// Sends both pending-write queues as one modification while holding lobbyDataLock. Both
        /// lists are cleared even when sending threw, so a failed batch is dropped, not retried.
        /// </summary>
        void UpdateAddLobbyData()
        {
            // To avoid SendChat and LobbyLeave race condition
            lock(lobbyDataLock)
            {
                if (addLobbyDataList.Count > 0 || addLobbyMemberDataList.Count > 0)
                {
                    try
                    {
                        AddLobbyDataInternal();
                    }
                    catch (Exception e)
                    {
                        ErrorLog($"[EOS Lobby][AddLobbyData] Error Exception {e.Message}");
                    }
                }
                addLobbyDataList.Clear();
                addLobbyMemberDataList.Clear();
            }
        }

        /// <summary>
        /// Fills copyTo from a details handle: owner, max members, each member with its attribute
        /// dictionary, lobby attributes, and finally 30 chat entries built from those attributes.
        /// It consumes the handle, which is released at the end. Clear resets Owner, Members and
        /// both dictionaries, but HostName and MaxMembers keep their previous values unless they
        /// are set again below.
        /// </summary>
        void CopyLobbyDetails(LobbyDetails copyFrom, LobbyData copyTo)
        {
            copyTo.Clear();

            Result result = Result.Success;

            var ownerOptions = new LobbyDetailsGetLobbyOwnerOptions();
            copyTo.Owner = copyFrom.GetLobbyOwner(ownerOptions);

            var detailsOptions = new LobbyDetailsCopyInfoOptions();
            LobbyDetailsInfo detailsInfo = new LobbyDetailsInfo();
            result = copyFrom.CopyInfo(detailsOptions, out detailsInfo);
            // If CopyInfo fails, MaxMembers keeps its previous value, which is 2 on a new
            // LobbyData.
            if (result == Result.Success)
            {
                copyTo.MaxMembers = detailsInfo.MaxMembers;
                Log($"[EOS Lobby][CopyLobbyDetails] MaxMembers={copyTo.MaxMembers}");
            }
            else
            {
                ErrorLog($"[EOS Lobby][CopyLobbyDetails] CopyInfo Failed Result=" + result);
            }

            var memberCountOptions = new LobbyDetailsGetMemberCountOptions();
            uint memberCount = copyFrom.GetMemberCount(memberCountOptions);
            for (uint i = 0; i < memberCount; i++)
            {
                var memberIdOptions = new LobbyDetailsGetMemberByIndexOptions() { MemberIndex = i };
                ProductUserId member = copyFrom.GetMemberByIndex(memberIdOptions);
                // A repeated member is skipped; otherwise adding it to MemberAttributeDict a
                // second time would throw for a duplicate key.
                if (copyTo.Members.Contains(member))
                {
                    ErrorLog($"[EOS Lobby][CopyLobbyDetails] Duplicated Member=" + GetProductUserIdString(member));
                    continue;
                }
                copyTo.Members.Add(member);
                Log($"[EOS Lobby][CopyLobbyDetails] Member=" + GetProductUserIdString(member));

                var memberAttributeCountOptions = new LobbyDetailsGetMemberAttributeCountOptions() { TargetUserId = member };
                uint memberAttributeCount = copyFrom.GetMemberAttributeCount(memberAttributeCountOptions);
                Dictionary<string, string> memberAttributeDict = new Dictionary<string, string>();
                copyTo.MemberAttributeDict.Add(member, memberAttributeDict);
                for (uint j = 0; j < memberAttributeCount; j++)
                {
                    var lobbyDetailsMemberAttributeOptions = new LobbyDetailsCopyMemberAttributeByIndexOptions() { TargetUserId = member, AttrIndex = j };
                    Epic.OnlineServices.Lobby.Attribute attribute = new Epic.OnlineServices.Lobby.Attribute();
                    result = copyFrom.CopyMemberAttributeByIndex(lobbyDetailsMemberAttributeOptions, out attribute);
                    if (result == Result.Success)
                    {
                        // Values are read back as UTF-8 strings, matching the string values
                        // written through MakeLobbyAttributeOptions.
                        memberAttributeDict.Add(attribute.Data.Key, attribute.Data.Value.AsUtf8);
                        Log($"[EOS Lobby][CopyLobbyDetails] -MemberAttribute(" + attribute.Data.Key + "," + attribute.Data.Value.AsUtf8 + ")");
                        if (attribute.Data.Key == LobbyDefine.DATA_NAME)
                        {
                            lock(memberIdNameDict)
                            {
                                string memberName = attribute.Data.Value.AsUtf8;
                                memberIdNameDict[member] = memberName;

                                // Member data has been found already member status=joined
                                ProductUserId processingId = joinNotificationList.Find((n) => n == member);
                                // Find returns null when the id is not in the list, so the removal
                                // runs only for ids that were actually pending.
                                if (processingId == member)
                                {
                                    // No need to keep raising the join notification anymore
                                    joinNotificationList.RemoveAll(n => n == member);
                                }

                                // HostName comes from the owner's DATA_NAME member attribute, not
                                // from the DATA_HOST_NAME lobby attribute.
                                if (copyTo.Owner == member)
                                {
                                    copyTo.HostName = memberName;
                                }
                            }
                        }
                    }
                    else
                    {
                        ErrorLog($"[EOS Lobby][CopyMemberAttributeByIndex] Failed Id={member} (i={i}) Result=" + result);
                    }
                }
            }

            var attributeCountOptions = new LobbyDetailsGetAttributeCountOptions();
            uint attributeCount = copyFrom.GetAttributeCount(attributeCountOptions);
            for (uint i = 0; i < attributeCount; i++)
            {
                var lobbyDetailsAttributeOptions = new LobbyDetailsCopyAttributeByIndexOptions() { AttrIndex = i };
                Epic.OnlineServices.Lobby.Attribute attribute = new Epic.OnlineServices.Lobby.Attribute();
                result = copyFrom.CopyAttributeByIndex(lobbyDetailsAttributeOptions, out attribute);
                if (result == Result.Success)
                {
                    // Lobby attributes land in AttributeDict, which GetData and the chat loop
                    // below read.
                    copyTo.AttributeDict.Add(attribute.Data.Key, attribute.Data.Value.AsUtf8);
                    Log($"[EOS Lobby][CopyLobbyDetails] Attribute(" + attribute.Data.Key + "," + attribute.Data.Value.AsUtf8 + ")");
                }
                else
                {
                    ErrorLog($"[EOS Lobby][CopyAttributeByIndex] Failed (i={i}) Result=" + result);
                }
            }

            // Copy Chat Entries
            copyTo.ChatEntryList.Clear();
            // This always produces exactly CHAT_ENTRY_MAX entries, and a missing slot gives an
            // empty message through GetData. Example: with three stored messages, entries 0–2
            // carry text and 3–29 are empty.
            for(int i = 0; i < CHAT_ENTRY_MAX; i++)
            {
                string key = LobbyDefine.DATA_CHAT_ENTRY + i.ToString();
                string value = copyTo.GetData(key);
                OnlineLobbyController.ChatEntry chatEntry = new OnlineLobbyController.ChatEntry(i, string.Empty, value);
                copyTo.ChatEntryList.Add(chatEntry);
            }

            // Released here, so callers must not touch the handle after this returns.
            copyFrom.Release();
        }

        /// <summary>
        /// Builds one LobbyModification for the current lobby from both queues and submits it. An
        /// empty value means removal, so the key is removed instead of added; UpdateChatSending
        /// clears its chat attribute this way. It throws when the interface or the modification
        /// handle is unavailable, and UpdateAddLobbyData logs that.
        /// </summary>
        void AddLobbyDataInternal()
        {
            if (lobbyInterface == null)
            {
                throw new Exception($"Failed to retrieve {nameof(LobbyInterface)}");
            }
            var updateOptions = new UpdateLobbyModificationOptions()
            {
                LocalUserId = myUserId,
                LobbyId = currentLobbyId
            };
            LobbyModification lobbyModificationHandle = new LobbyModification();
            var result = lobbyInterface.UpdateLobbyModification(updateOptions, out lobbyModificationHandle);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to retrieve {nameof(LobbyModification)} " + result);
            }
            foreach(var data in addLobbyDataList)
            {
                // Example: SetLobbyData(key, string.Empty) ends up as RemoveAttribute(key) rather
                // than as an attribute with an empty value.
                if(data.Attribute.Value.AsUtf8 == string.Empty)
                {
                    Log($"[EOS Lobby][RemoveLobbyData] MemberData(" + data.Attribute.Key + "," + data.Attribute.Value.AsUtf8 + ")");
                    var options = new LobbyModificationRemoveAttributeOptions() { Key = data.Attribute.Key };
                    lobbyModificationHandle.RemoveAttribute(options);
                }
                else
                {
                    Log($"[EOS Lobby][AddLobbyData] LobbyData(" + data.Attribute.Key + "," + data.Attribute.Value.AsUtf8 + ")");
                    lobbyModificationHandle.AddAttribute(data);
                }
            }
            foreach (var data in addLobbyMemberDataList)
            {
                if (data.Attribute.Value.AsUtf8 == string.Empty)
                {
                    Log($"[EOS Lobby][RemoveMemberData] MemberData(" + data.Attribute.Key + "," + data.Attribute.Value.AsUtf8 + ")");
                    var options = new LobbyModificationRemoveMemberAttributeOptions() { Key = data.Attribute.Key };
                    lobbyModificationHandle.RemoveMemberAttribute(options);
                }
                else
                {
                    Log($"[EOS Lobby][AddLobbyData] MemberData(" + data.Attribute.Key + "," + data.Attribute.Value.AsUtf8 + ")");
                    lobbyModificationHandle.AddMemberAttribute(data);
                }
            }
            var lobbyUpdateOptions = new UpdateLobbyOptions() { LobbyModificationHandle = lobbyModificationHandle };
            // The outcome is only logged; a failed update is not queued again.
            lobbyInterface.UpdateLobby(lobbyUpdateOptions, null, (UpdateLobbyCallbackInfo callbackInfo) =>
            {
                if(callbackInfo.ResultCode == Result.Success)
                {
                    Log($"[EOS Lobby][AddLobbyData] Success");
                }
                else
                {
                    ErrorLog($"[EOS Lobby][AddLobbyData] Error Result={callbackInfo.ResultCode}");
                }
            });
        }

        /// <summary>
        /// Only queues the write; nothing reaches the service until the next UpdateAddLobbyData,
        /// which applies it to whatever lobby is current then.
        /// </summary>
        public void SetLobbyData(string key, string value) 
        {
            lock (lobbyDataLock)
            {
                addLobbyDataList.Add(MakeLobbyAttributeOptions(key, value));
            }
        }
        /// <summary>
        /// Queues a write for the local member's own attributes; every member write in this class
        /// goes to myUserId's entry.
        /// </summary>
        public void SetLobbyMemberData(string key, string value) 
        {
            lock (lobbyDataLock)
            {
                addLobbyMemberDataList.Add(MakeLobbyMemberAttributeOptions(key, value));
            }
        }

        /// <summary>
        /// Every attribute is made Public so all members can read it, and the value is stored as a
        /// string and read back with AsUtf8.
        /// </summary>
        public LobbyModificationAddAttributeOptions MakeLobbyAttributeOptions(string key, string value)
        {
            LobbyModificationAddAttributeOptions options = new LobbyModificationAddAttributeOptions();
            options.Visibility = LobbyAttributeVisibility.Public;
            options.Attribute = new AttributeData();
            options.Attribute.Key = key;
            options.Attribute.Value = value;
            return options;
        }

        public LobbyModificationAddMemberAttributeOptions MakeLobbyMemberAttributeOptions(string key, string value)
        {
            LobbyModificationAddMemberAttributeOptions options = new LobbyModificationAddMemberAttributeOptions();
            options.Visibility = LobbyAttributeVisibility.Public;
            options.Attribute = new AttributeData();
            options.Attribute.Key = key;
            options.Attribute.Value = value;
            return options;
        }

        /// <summary>
        /// Queues a message for UpdateChatSending; it is refused with a log when no lobby is
        /// active. Lines starting with "**" are notices built in this class, such as departures and
        /// battle results.
        /// </summary>
        public void SendChatString(string text)
        {
            if (!isLobbyValid)
            {
                ErrorLog($"[EOS Lobby][SendChatString] Lobby is not valid");
                return;
            }

            lock (ChatSendingList)
            {
                ChatSendingList.Add(text);
            }
        }

        /// <summary>
        /// Sends one message at a time through this member's chat attribute. When idle it writes
        /// the head of the queue and switches to sending. While sending it waits until the snapshot
        /// shows that attribute equal to the head, then pops it and queues removal of the
        /// attribute. Trace with ["hi","gg"]: "hi" is written; once a refresh shows "hi" it is
        /// popped and the attribute cleared; the next frame writes "gg".
        /// </summary>
        void UpdateChatSending()
        {
            if (!isLobbyValid)
            {
                return;
            }

            // Chat goes through the server so that it persists throughout the game session.

            lock (ChatSendingList)
            {
                if (isSendingChat)
                {
                    // An empty queue while sending simply returns the machine to idle.
                    if (ChatSendingList.Count == 0)
                    {
                        isSendingChat = false;
                    }
                    else
                    {
                        string myChat = currentLobby.GetMemberData(myUserId, LobbyDefine.DATA_CHAT_MEMBER_ENTRY);
                        if (myChat == ChatSendingList[0])
                        {
                            isSendingChat = false;
                            ChatSendingList.RemoveAt(0);
                            SetLobbyMemberData(LobbyDefine.DATA_CHAT_MEMBER_ENTRY, string.Empty);
                        }
                    }
                }
                else
                {
                    if (ChatSendingList.Count == 0)
                    {
                        return;
                    }

                    string chat = ChatSendingList[0];
                    SetLobbyMemberData(LobbyDefine.DATA_CHAT_MEMBER_ENTRY, chat);
                    isSendingChat = true;
                }
            }
        }

        /// <summary>
        /// Runs after each snapshot rebuild. Every member marks chat attributes it has seen in
        /// ChatReadDict, but only the host writes the lobby chat slots, placing new messages ahead
        /// of the existing ones and cutting off at CHAT_ENTRY_MAX.
        /// </summary>
        void UpdateChatData()
        {
            // Only Host adds lobby chat and Non-Host members read.
            // When a member sets chat, the host moves chat on the lobby to clear it.

            if (!isLobbyValid)
            {
                return;
            }

            List<string> newChatEntryList = new List<string>();
            lock (ChatReadDict)
            {
                foreach (var member in currentLobby.Members)
                {
                    string chat = currentLobby.GetMemberData(member, LobbyDefine.DATA_CHAT_MEMBER_ENTRY);
                    if (chat == string.Empty)
                    {
                        ChatReadDict[member] = false; // reset
                        continue;
                    }
                    // Example: a member's attribute reads "hi" on two refreshes in a row; the
                    // first adds it and marks it read, the second skips it. Once the attribute
                    // clears, the flag resets and the next message is picked up.
                    if (!ChatReadDict.ContainsKey(member) || !ChatReadDict[member])
                    {
                        newChatEntryList.Add(chat);
                        ChatReadDict[member] = true; // read
                    }
                }
            }
            // Example: two new messages plus the 30 existing entries give 32 strings. Slots 0–1
            // get the new ones, slots 2–29 get the previous 0–27, and the previous 28–29 drop off.
            // All 30 slots are queued again through SetData, changed or not.
            if (IsHost() && newChatEntryList.Count > 0)
            {
                for (int i = 0; i < currentLobby.ChatEntryList.Count; i++)
                {
                    newChatEntryList.Add(currentLobby.ChatEntryList[i].fullMessage);
                }
                for (int i = 0; i < CHAT_ENTRY_MAX; i++)
                {
                    if (i >= newChatEntryList.Count)
                    {
                        currentLobby.SetData(LobbyDefine.DATA_CHAT_ENTRY + i.ToString(), string.Empty);
                    }
                    else
                    {
                        currentLobby.SetData(LobbyDefine.DATA_CHAT_ENTRY + i.ToString(), newChatEntryList[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one win to the lobby score held as "p1:p2" and queues it; for example "2:1" with
        /// player two winning becomes "2:2". It reads the current snapshot, so the score it starts
        /// from is the last refreshed value. The host announces the battle end in chat.
        /// </summary>
        public void AddGameWon(bool isPlayerOneWon)
        {
            int p1WinCount = 0;
            int p2WinCount = 0;
            currentLobby.GetPlayersWinCount(out p1WinCount, out p2WinCount);
            if (isPlayerOneWon)
            {
                p1WinCount++;
            }
            else
            {
                p2WinCount++;
            }
            currentLobby.SetData(LobbyDefine.DATA_WINCOUNT, $"{p1WinCount}:{p2WinCount}");

            // Update only my total lobby win count
            foreach (var member in currentLobby.Members)
            {
                // The loop only confirms the local user is still in the snapshot. The write uses
                // SetMemberData, which targets the local member; a missing or unparsable total
                // starts at 1.
                if(member == myUserId)
                {
                    // As long as I was one of players
                    if((isPlayerOneWon && GameManager.Instance.battleMode == BattleMode.OnlineVsHost)
                        ||(!isPlayerOneWon && GameManager.Instance.battleMode == BattleMode.OnlineVsJoin))
                    {
                        int winCount = 1;
                        if(int.TryParse(currentLobby.GetMemberData(member, LobbyDefine.DATA_TOTAL_WINCOUNT), out int lastWinCount))
                        {
                            winCount = lastWinCount + 1;
                        }
                        currentLobby.SetMemberData(LobbyDefine.DATA_TOTAL_WINCOUNT, winCount.ToString());
                    }
                    break;
                }
            }

            // Only the host posts this line, so it appears once per match.
            if (IsHost())
            {
                SendChatString($"**Battle ended");
            }
        }

        /// <summary>
        /// Posts the same end-of-battle line as AddGameWon but leaves all win counts unchanged.
        /// </summary>
        public void NotifyMatchEndedWithDisconnect()
        {
            if (IsHost())
            {
                SendChatString($"**Battle ended");
            }
        }

        /// <summary>
        /// False whenever no lobby is active, even if the snapshot still names this user as owner.
        /// Otherwise it compares against Owner from the last refresh.
        /// </summary>
        public bool IsHost()
        {
            if (!isLobbyValid)
            {
                return false;
            }
            if (currentLobby.Owner == myUserId)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Short ids are the first seven characters of the full lobby id, upper-cased; an id
        /// shorter than that, or no active lobby, gives an empty string.
        /// </summary>
        readonly int LobbyIdLength = 7;
        public string GetShortLobbyId()
        {
            if (!isLobbyValid)
                return string.Empty;
            if (currentLobbyId.Length < LobbyIdLength)
                return string.Empty;
            return currentLobbyId.Substring(0, LobbyIdLength).ToUpper();
        }

        /// <summary>
        /// Short ids skipped by FindLobby, JoinQuickMatchLobby and JoinLobby. AddBannedLobby adds
        /// entries without checking for duplicates, and this class never removes them.
        /// </summary>
        public List<string> bannedLobby = new List<string>();
        public void AddBannedLobby(string lobbyId)
        {
            bannedLobby.Add(lobbyId);
        }

        /// <summary>
        /// Plain snapshot of one lobby, filled by CopyLobbyDetails. The getters read only the local
        /// dictionaries. The setters leave them unchanged and queue writes on the shared
        /// EOSManager, so a written value appears only after the flush and a later refresh, and it
        /// goes to the active lobby whatever lobby this object describes.
        /// </summary>
        public class LobbyData
        {
            public ProductUserId Owner = new ProductUserId();
            public List<ProductUserId> Members = new List<ProductUserId>();
            /// <summary>
            /// Default used when CopyInfo fails on a new instance.
            /// </summary>
            public uint MaxMembers = 2;
            public string HostName = string.Empty;
            public Dictionary<string, string> AttributeDict = new Dictionary<string, string>();
            public Dictionary<ProductUserId, Dictionary<string, string>> MemberAttributeDict = new Dictionary<ProductUserId, Dictionary<string, string>>();
            public List<OnlineLobbyController.ChatEntry> ChatEntryList = new List<OnlineLobbyController.ChatEntry>();

            public void SetData(string key, string value)
            {
                Singleton<EOSManager>.Instance.SetLobbyData(key, value);
            }

            /// <summary>
            /// A failed TryGetValue leaves value null, so it is reset to keep the rule that missing
            /// keys read as an empty string.
            /// </summary>
            public string GetData(string key)
            {
                string value = string.Empty;
                if (!AttributeDict.TryGetValue(key, out value))
                {
                    value = string.Empty;
                }
                return value;
            }

            public void SetMemberData(string key, string value)
            {
                Singleton<EOSManager>.Instance.SetLobbyMemberData(key, value);
            }

            /// <summary>
            /// Returns an empty string for an unknown member and for an unknown key alike, never
            /// null.
            /// </summary>
            public string GetMemberData(ProductUserId memberId, string key)
            {
                Dictionary<string, string> memberData = null;
                string value = string.Empty;
                if (!MemberAttributeDict.TryGetValue(memberId, out memberData))
                {
                    return string.Empty;
                }
                if (!memberData.TryGetValue(key, out value))
                {
                    return string.Empty;
                }
                return value;
            }

            /// <summary>
            /// HostName, MaxMembers and ChatEntryList are left unchanged here; CopyLobbyDetails
            /// rebuilds ChatEntryList itself.
            /// </summary>
            public void Clear()
            {
                Owner = new ProductUserId();
                Members.Clear();
                AttributeDict.Clear();
                MemberAttributeDict.Clear();
            }

            /// <summary>
            /// Examples: "3:1" gives 3 and 1; a missing value splits into one part and gives 0 and
            /// 0; "x:2" gives 0 and 2, because a failed TryParse writes 0.
            /// </summary>
            public void GetPlayersWinCount(out int winCount1, out int winCount2)
            {
                winCount1 = 0;
                winCount2 = 0;
                string[] counts = GetData(LobbyDefine.DATA_WINCOUNT).Split(':');
                if (counts.Length == 2)
                {
                    int.TryParse(counts[0], out winCount1);
                    int.TryParse(counts[1], out winCount2);
                }
            }
        }

        #endregion

        #region P2P

        /// <summary>
        /// Accepts incoming connection requests on this lobby's socket name. The name is captured
        /// at registration, so this must run after isLobbyValid and currentLobbyId are set, as
        /// OnLobbyEntered does. The returned id goes into notificationId for RemoveP2PNotification,
        /// and a second call overwrites it.
        /// </summary>
        public void SetupP2PNotification()
        {
            if (p2pInterface == null)
            {
                ErrorLog($"[EOS P2P][SetupP2PNotification] Failed to retrieve {nameof(P2PInterface)}");
                return;
            }

            var socketId = GetSocketId();
            var options = new AddNotifyPeerConnectionRequestOptions()
            {
                LocalUserId = myUserId,
                SocketId = socketId
            };
            notificationId = p2pInterface.AddNotifyPeerConnectionRequest(options, null, (OnIncomingConnectionRequestInfo callbackInfo) =>
            {
                // Requests for any other socket name, for example one built from a different short
                // lobby id, are logged and not accepted.
                if(callbackInfo.SocketId.SocketName == socketId.SocketName)
                {
                    var acceptOptions = new AcceptConnectionOptions()
                    {
                        LocalUserId = myUserId,
                        RemoteUserId = callbackInfo.RemoteUserId,
                        SocketId = socketId
                    };
                    Result result = p2pInterface.AcceptConnection(acceptOptions);
                    if(result == Result.Success)
                    {
                        Log($"[EOS P2P][AcceptConnection] Succeeded RemoteID={callbackInfo.RemoteUserId}");
                    }
                    else
                    {
                        ErrorLog($"[EOS P2P][AcceptConnection] Failed result={result}");
                    }
                }
                else
                {
                    ErrorLog($"[EOS P2P][AddNotifyPeerConnectionRequest] Wrong socket id callback=" + callbackInfo.SocketId.SocketName +
                        " my=" + socketId.SocketName);
                }
            });
        }

        /// <summary>
        /// Removes the registration whose id SetupP2PNotification stored last.
        /// </summary>
        public void RemoveP2PNotification()
        {
            if (p2pInterface == null)
            {
                ErrorLog($"[EOS P2P][RemoveP2PNotification] Failed to retrieve {nameof(P2PInterface)}");
                return;
            }
            p2pInterface.RemoveNotifyPeerConnectionRequest(notificationId);
        }

        /// <summary>
        /// Closes the connection to one peer on the current lobby socket name, so it must be called
        /// while the lobby is still active.
        /// </summary>
        public void CloseP2PConnection(ProductUserId remoteId)
        {
            if (p2pInterface == null)
            {
                ErrorLog($"[EOS P2P][CloseP2PConnection] Failed to retrieve {nameof(P2PInterface)}");
                return;
            }
            var socketId = GetSocketId();
            var options = new CloseConnectionOptions()
            {
                LocalUserId = myUserId,
                RemoteUserId = remoteId,
                SocketId = socketId
            };
            Result result = p2pInterface.CloseConnection(options);
            if (result == Result.Success)
            {
                Log($"[EOS P2P][CloseP2PConnection] Succeeded remoteId=" + remoteId);
            }
            else
            {
                ErrorLog($"[EOS P2P][CloseP2PConnection] Failed result={result}");
            }
        }

        /// <summary>
        /// Closes every connection on the current socket name; LeaveLobby calls it before clearing
        /// isLobbyValid so the name is still the lobby's.
        /// </summary>
        public void CloseAllP2PConnections()
        {
            if (p2pInterface == null)
            {
                ErrorLog($"[EOS P2P][CloseAllP2PConnections] Failed to retrieve {nameof(P2PInterface)}");
                return;
            }
            var socketId = GetSocketId();
            var options = new CloseConnectionsOptions()
            {
                LocalUserId = myUserId,
                SocketId = socketId
            };
            Result result = p2pInterface.CloseConnections(options);
            if (result == Result.Success)
            {
                Log($"[EOS P2P][CloseAllP2PConnections] Succeeded");
            }
            else
            {
                ErrorLog($"[EOS P2P][CloseAllP2PConnections] Failed result={result}");
            }
        }

        /// <summary>
        /// Sends on the lobby socket as unreliable and unordered, so packets may be lost or arrive
        /// out of order, with delayed delivery allowed while the connection is still being set up.
        /// A failure is only logged.
        /// </summary>
        public void SendP2PPacket(ProductUserId targetId, byte[] data)
        {
            if (p2pInterface == null)
            {
                ErrorLog($"[EOS P2P][SendPacket] Failed to retrieve {nameof(P2PInterface)}");
                return;
            }
            var options = new SendPacketOptions()
            {
                LocalUserId = myUserId,
                RemoteUserId = targetId,
                SocketId = GetSocketId(),
                Data = data,
                AllowDelayedDelivery = true,
                Reliability = PacketReliability.UnreliableUnordered
            };
            Result result = p2pInterface.SendPacket(options);
            if (result != Result.Success)
            {
                ErrorLog($"[EOS P2P][SendPacket] Failed result={result}");
            }
        }

        /// <summary>
        /// Polls for at most one packet: it asks the size of the next queued packet, then receives
        /// exactly that many bytes. NotFound from either call means nothing is queued and returns
        /// null without logging; other errors are logged and also return null. Socket and channel
        /// are read but not returned, only sender and bytes.
        /// </summary>
        public P2PPacket ReadP2PPacket()
        {
            if (p2pInterface == null)
            {
                ErrorLog($"[EOS P2P][ReceivePacket] Failed to retrieve {nameof(P2PInterface)}");
                return null;
            }
            var optionsSize = new GetNextReceivedPacketSizeOptions()
            {
                LocalUserId = myUserId
            };
            uint packetSize = 0;
            Result resultSize = p2pInterface.GetNextReceivedPacketSize(optionsSize, out packetSize);
            if (resultSize != Result.Success)
            {
                if (resultSize != Result.NotFound)
                {
                    ErrorLog($"[EOS P2P][GetNextReceivedPacketSize] Failed result={resultSize}");
                }
                return null;
            }
            var optionsPacket = new ReceivePacketOptions()
            {
                LocalUserId = myUserId,
                MaxDataSizeBytes = packetSize
            };
            ProductUserId remoteId;
            SocketId socketId;
            byte channel;
            byte[] data;
            Result resultData = p2pInterface.ReceivePacket(optionsPacket, out remoteId, out socketId, out channel, out data);
            if (resultData == Result.Success)
            {
                P2PPacket p2PPacket = new P2PPacket();
                p2PPacket.UserId = remoteId;
                p2PPacket.Data = data;
                return p2PPacket;
            }
            else
            {
                if (resultData != Result.NotFound)
                {
                    ErrorLog($"[EOS P2P][ReceivePacket] Failed result={resultData}");
                }
            }
            return null;
        }

        /// <summary>
        /// Sender id and payload returned by ReadP2PPacket.
        /// </summary>
        public class P2PPacket
        {
            public ProductUserId UserId;
            public byte[] Data;
        }

        // Mainly to log and make sure of the environment
        NATType GetNATType()
        {
            // Returns Unknown when the interface is missing; a failed query is logged and also
            // leaves Unknown.
            if (p2pInterface == null)
            {
                ErrorLog($"[EOS P2P][GetNATType] Failed to retrieve {nameof(P2PInterface)}");
                return NATType.Unknown;
            }
            NATType type = NATType.Unknown;
            var options = new GetNATTypeOptions();
            Result result = p2pInterface.GetNATType(options, out type);
            if (result != Result.Success)
            {
                ErrorLog($"[EOS P2P][GetNATType] Failed result={result}");
            }
            return type;
        }

        /// <summary>
        /// Built fresh on every call from the current short lobby id, so the name follows the lobby
        /// and is just "FOOTSIES" when no lobby is active.
        /// </summary>
        SocketId GetSocketId()
        {
            return new SocketId()
            {
                SocketName = GetSocketName()
            };
        }

        string GetSocketName()
        {
            return "FOOTSIES" + GetShortLobbyId();
        }

        #endregion

        #region Util

        /// <summary>
        /// Static, so it can be used without the instance; it returns an empty string when the SDK
        /// conversion fails.
        /// </summary>
        public static string GetProductUserIdString(ProductUserId id)
        {
            string idString = string.Empty;
            Result result = id.ToString(out idString);
            if (result != Result.Success)
            {
                Debug.Log($"[EOS][GetProductUserIdString] Failed to retrieve ProductUserId String result=" + result);
                return string.Empty;
            }
            return idString;
        }

        /// <summary>
        /// Sends messages through Log with editorOnly false, so they always print, through
        /// Debug.Log rather than Debug.LogError.
        /// </summary>
        void ErrorLog(string text)
        {
            Log(text, false);
        }

        /// <summary>
        /// Writes only when editorOnly is false; calls that keep the default print nothing in the
        /// editor or in a build.
        /// </summary>
        void Log(string text, bool editorOnly = true)
        {
            if (!editorOnly)
            {
                UnityEngine.Debug.Log(text);
            }
        }

        #endregion
    }
}
