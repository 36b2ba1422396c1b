/*
 * Connects the game to Steam: it starts the client, copies the online match stats into GameManager
 * and PlayerPrefs, and creates, finds, joins and leaves lobbies. Each lobby's data fields carry
 * the game version, lobby type, host name, first-to count, chat flag and a host:guest win tally.
 * Start subscribes the Steam matchmaking events, Update calls SteamClient.RunCallbacks every
 * frame, and OnApplicationQuit unsubscribes them. The handlers turn joins, leaves, disconnects and
 * kicks into system lines in a newest-first chat log, collect invites, and learn member names from
 * lobby member data. isLobbyValid becomes true only after a create or join succeeds, and the
 * win-count readers return zeros while it is false.
 */
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Footsies
{
    public class SteamManager : Singleton<SteamManager>
    {
        private const uint STEAM_APP_ID = 0; // set to the Steam app id

        public bool isInitialized { get; private set; }
        /// <summary>
        /// Each name is used twice: as the stat read in Start and as the name of the leaderboard
        /// that UpdateLeaderBoard submits to.
        /// </summary>
        public static string STAT_ONLINE_MATCH_NUM = "ONLINE_MATCH_NUM";
        public static string STAT_ONLINE_MATCH_WIN = "ONLINE_MATCH_WIN";

        /// <summary>
        /// Becomes true only after CreateLobby or a JoinLobby overload succeeds. It becomes false
        /// on a failed attempt or in LeaveLobby, so currentLobby only describes a lobby the player
        /// is in while this is true.
        /// </summary>
        public bool isLobbyValid { get; private set; }
        public Lobby currentLobby { get; private set; }
        /// <summary>
        /// Unlike currentLobby, this id is kept after leaving, so SetLobbyReconnect can point back
        /// at the last lobby entered.
        /// </summary>
        public SteamId lastLobbyId { get; private set; }
        public List<SteamId> onlineBattleIdList { get; set; } = new List<SteamId>();
        public string onlineBattlePlayer1Name { get; set; } = "P1";
        public string onlineBattlePlayer2Name { get; set; } = "P2";

        /// <summary>
        /// Holds the newest entry at index 0 and keeps at most 100 entries (see AddChatEntry).
        /// Access is guarded by locking the list itself.
        /// </summary>
        private List<OnlineLobbyController.ChatEntry> ChatEntryList = new List<OnlineLobbyController.ChatEntry>();
        public bool hasChatUpdate { get; set; }

        /// <summary>
        /// Holds one entry per inviting friend, in the order they first invited. A repeat invite
        /// replaces that entry's lobby (see OnLobbyInvite).
        /// </summary>
        private List<InviteData> InviteDataList = new List<InviteData>();
        public bool hasStartupLobbyInvite { get; set; }
        public ulong startupLobbyInviteId {  get; private set; }

        /// <summary>
        /// Holds the ids of members who joined before their name could be shown. Each id waits here
        /// until OnLobbyMemberDataChanged finds a name for it.
        /// </summary>
        private List<SteamId> JoinNotificationList = new List<SteamId>();
        /// <summary>
        /// Maps member ids to the DATA_NAME value from lobby member data, not to the Steam persona
        /// name. The leave, kick and disconnect messages only appear for ids found here.
        /// </summary>
        private Dictionary<SteamId, string> MemberIdNameDict = new Dictionary<SteamId, string>();

        void Start()
        {
            try
            {
                SteamClient.Init(STEAM_APP_ID, true);
                Debug.Log("Steamworks.SteamClient Initialized.");
                isInitialized = true;
                SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
                SteamMatchmaking.OnLobbyMemberKicked += OnLobbyMemberKicked;
                SteamMatchmaking.OnLobbyMemberDisconnected += OnLobbyMemberDisconnected;
                SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeave;
                SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
                SteamMatchmaking.OnLobbyMemberDataChanged += OnLobbyMemberDataChanged;
                SteamMatchmaking.OnLobbyDataChanged += OnLobbyDataChanged;
                SteamMatchmaking.OnChatMessage += OnChatMessage;
                SteamMatchmaking.OnLobbyMemberBanned += OnLobbyMemberBanned;
                SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
                SteamMatchmaking.OnLobbyInvite += OnLobbyInvite;

                // The Steam persona name becomes the online player name. OnLobbyEntered later
                // publishes it as member data, and CreateLobby uses it as the host name.
                Singleton<NetworkService>.Instance.SetOnlinePlayerName(SteamClient.Name);
                // The stats held by Steam overwrite the locally saved counts, and the two are
                // written back to PlayerPrefs so that both agree.
                Singleton<GameManager>.Instance.onlineMatchNum = SteamUserStats.GetStatInt(STAT_ONLINE_MATCH_NUM);
                PlayerPrefs.SetInt(GameManager.SAVE_ONLINE_MATCH_NUM, Singleton<GameManager>.Instance.onlineMatchNum);
                Singleton<GameManager>.Instance.onlineMatchWins = SteamUserStats.GetStatInt(STAT_ONLINE_MATCH_WIN);
                PlayerPrefs.SetInt(GameManager.SAVE_ONLINE_MATCH_WINS, Singleton<GameManager>.Instance.onlineMatchWins);

                string[] args = System.Environment.GetCommandLineArgs();
                bool isNextArgLobbyId = false;

                // Looks for the "+connect_lobby" argument and parses the argument right after it.
                // For example, the args "+connect_lobby" "1234" set startupLobbyInviteId to 1234.
                // If the next argument is not a number, the loop still stops and no invite is
                // recorded.
                foreach (string arg in args)
                {
                    if (isNextArgLobbyId)
                    {
                        ulong id = 0;

                        if (ulong.TryParse(arg, out id))
                        {
                            hasStartupLobbyInvite = true;
                            startupLobbyInviteId = id;
                        }
                        break;
                    }

                    if(arg == "+connect_lobby")
                    {
                        isNextArgLobbyId = true;
                    }
                }

                SteamUserStats.RequestCurrentStats();
                SteamUserStats.OnUserStatsReceived += (id, result) =>
                {
                };

            }
            catch (Exception e)
            {
                // If Init or any later step throws, the manager reports not initialized, and the
                // rest of Start is skipped.
                Debug.Log(e.Message);
                isInitialized = false;
            }
        }

        void Update()
        {
            SteamClient.RunCallbacks();
        }

        void OnApplicationQuit()
        {
            SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
            SteamMatchmaking.OnLobbyMemberKicked -= OnLobbyMemberKicked;
            SteamMatchmaking.OnLobbyMemberDisconnected -= OnLobbyMemberDisconnected;
            SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeave;
            SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;
            SteamMatchmaking.OnLobbyMemberDataChanged -= OnLobbyMemberDataChanged;
            SteamMatchmaking.OnLobbyDataChanged -= OnLobbyDataChanged;
            SteamMatchmaking.OnChatMessage -= OnChatMessage;
            SteamMatchmaking.OnLobbyMemberBanned -= OnLobbyMemberBanned;
            SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
            SteamMatchmaking.OnLobbyInvite -= OnLobbyInvite;

            // The lobby is left before SteamClient.Shutdown, while the Steam API is still
            // available.
            if (isLobbyValid)
            {
                currentLobby.Leave();
            }
            SteamClient.Shutdown();
        }

        public async Task CreateLobby(LobbyType type, int maxMembers, int firstTo, bool isChatEnable)
        {
            // A null result means Steam did not create the lobby. In that case the method returns
            // without loading the lobby scene.
            Lobby? createdLobby = await SteamMatchmaking.CreateLobbyAsync(maxMembers);

            if (createdLobby == null)
            {
                isLobbyValid = false;
                Debug.Log("SteamManager: Couldn't CreateLobby");
                return;
            }

            Lobby lobby = createdLobby.Value;
            // Steam visibility is public for every LobbyType. FindLobby only lists a lobby whose
            // DATA_LOBBY_TYPE equals LobbyType.PUBLIC; other lobbies are reachable through the
            // encoded id that JoinLobby(string) matches.
            lobby.SetPublic();
            lobby.MaxMembers = maxMembers;
            // Set Meta Data
            lobby.SetData(LobbyDefine.DATA_LOBBY_ID, ConvertLobbyIdToHexString(lobby.Id.Value));
            lobby.SetData(LobbyDefine.DATA_LOBBY_TYPE, type.ToString());
            lobby.SetData(LobbyDefine.DATA_GAME_VERSION, GameManager.gameVersion.ToString());
            lobby.SetData(LobbyDefine.DATA_HOST_NAME, Singleton<NetworkService>.Instance.onlinePlayerName);
            lobby.SetData(LobbyDefine.DATA_FIRST_TO, firstTo.ToString());
            lobby.SetData(LobbyDefine.DATA_CHAT_ENABLE, (isChatEnable ? LobbyDefine.DATA_TRUE : LobbyDefine.DATA_FALSE));
            // The tally is "host:guest". GetPlayersWinCount splits it on ':' and AddGameWon
            // rewrites it, so "0:0" becomes "1:0" after the host's first win.
            lobby.SetData(LobbyDefine.DATA_WINCOUNT, "0:0");  // first one is host

            Debug.Log($"lobby: {lobby.Id}");
            Debug.Log($"Owner: {lobby.Owner}");
            Debug.Log($"Owner Is Local Player: {lobby.Owner.IsMe}");

            // The chat log is emptied before the lobby scene loads, so lines from an earlier lobby
            // do not show.
            ClearChatEntryList();

            isLobbyValid = true;
            currentLobby = lobby;
            lastLobbyId = lobby.Id;
            Singleton<GameManager>.Instance.LoadOnlineLobbyScene();

            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);

            // Callers that await this task resume about a second after the scene load is
            // requested.
            await Task.Delay(1000);

        }

        /// <summary>
        /// Returns up to 15 lobbies from any distance that share this build's game version and are
        /// marked PUBLIC. A null query result becomes an empty list, so callers never receive null.
        /// </summary>
        public async Task<List<Lobby>> FindLobby()
        {
            LobbyQuery lobbyFilter = default;
            lobbyFilter.WithMaxResults(15);
            lobbyFilter.FilterDistanceFar();

            lobbyFilter.WithKeyValue(LobbyDefine.DATA_GAME_VERSION, GameManager.gameVersion.ToString());
            lobbyFilter.WithKeyValue(LobbyDefine.DATA_LOBBY_TYPE, LobbyType.PUBLIC.ToString());

            Lobby[] lobbyList = await lobbyFilter.RequestAsync();

            if(lobbyList == null)
            {
                return new List<Lobby>();
            }
            else
            {
                return new List<Lobby>(lobbyList);
            }
        }

        /// <summary>
        /// Finds a lobby by the seven-character code from ConvertLobbyIdToHexString plus the game
        /// version, then joins the first match through JoinLobby(Lobby). If nothing matches, it
        /// marks the lobby invalid and does not change scene.
        /// </summary>
        public async Task JoinLobby(string encodedId)
        {
            LobbyQuery lobbyFilter = default;
            lobbyFilter.WithKeyValue(LobbyDefine.DATA_LOBBY_ID, encodedId);
            lobbyFilter.WithKeyValue(LobbyDefine.DATA_GAME_VERSION, GameManager.gameVersion.ToString());
            Lobby[] lobbyList = await lobbyFilter.RequestAsync();

            if (lobbyList == null || lobbyList.Length == 0)
            {
                isLobbyValid = false;
                Debug.Log("SteamManager: Couldn't find lobby=" + encodedId);
                return;
            }

            await JoinLobby(lobbyList[0]);
        }

        /// <summary>
        /// Joins a lobby already found by a query. Any RoomEnter other than Success leaves
        /// isLobbyValid false and skips the scene change.
        /// </summary>
        public async Task JoinLobby(Lobby lobby)
        {
            RoomEnter result = await lobby.Join();
            if (result != RoomEnter.Success)
            {
                isLobbyValid = false;
                Debug.Log("SteamManager: Coundn't join lobby (" + result.ToString() + ")");
                return;
            }

            await OnJoinLobbySuccess(lobby);
        }

        /// <summary>
        /// Joins by a raw 64-bit lobby id, such as startupLobbyInviteId. Unlike the string
        /// overload, it does not filter on the game version.
        /// </summary>
        public async Task JoinLobby(ulong id)
        {
            SteamId sId = new SteamId { Value = id };
            Lobby? lobby = await Steamworks.SteamMatchmaking.JoinLobbyAsync(sId);
            if (lobby == null)
            {
                isLobbyValid = false;
                Debug.Log("SteamManager: Coundn't find lobby");
                return;
            }
            var lobbyValue = lobby.Value;

            await OnJoinLobbySuccess(lobbyValue);
        }

        /// <summary>
        /// Shared end of the JoinLobby overloads: it logs the lobby data, clears the chat log,
        /// records the lobby as current and last, then loads the lobby scene.
        /// </summary>
        private async Task OnJoinLobbySuccess(Lobby lobby)
        {
            Debug.Log($"lobby: {lobby.Id}");
            foreach (KeyValuePair<string, string> kv in lobby.Data)
            {
                Debug.Log(" - " + kv.Key + " " + kv.Value);
            }
            Debug.Log($"members: {lobby.MemberCount}/{lobby.MaxMembers}");
            Debug.Log($"Owner: {lobby.Owner}");
            Debug.Log($"Owner Is Local Player: {lobby.Owner.IsMe}");

            ClearChatEntryList();

            isLobbyValid = true;
            currentLobby = lobby;
            lastLobbyId = lobby.Id;
            Singleton<GameManager>.Instance.LoadOnlineLobbyScene();

            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);

            await Task.Delay(1000);
        }

        /// <summary>
        /// Only acts while isLobbyValid is true, so calling it twice leaves the lobby once.
        /// currentLobby keeps the old value afterwards.
        /// </summary>
        public void LeaveLobby()
        {
            if (isLobbyValid)
            {
                Debug.Log($"SteamManager: LeaveLobby id={currentLobby.Id}");
                isLobbyValid = false;
                currentLobby.Leave();
            }
        }

        /// <summary>
        /// Reuses the startup-invite fields, so any code that checks hasStartupLobbyInvite sees the
        /// last lobby's id, just as after a "+connect_lobby" launch.
        /// </summary>
        public void SetLobbyReconnect()
        {
            hasStartupLobbyInvite = true;
            startupLobbyInviteId = lastLobbyId.Value;
        }

        public void SendChatString(string message)
        {
            currentLobby.SendChatString(message);
        }

        /// <summary>
        /// The kick is sent as a lobby chat command rather than a Steam call. For a friend with id
        /// 123, the message is "!kick 123", and OnChatMessage on the kicked player's client acts on
        /// it.
        /// </summary>
        public void KickFriend(Lobby lobby, Friend friend)
        {
            currentLobby.SendChatString("!kick " + friend.Id.ToString());
        }

        /// <summary>
        /// Produces the DATA_LOBBY_ID value that CreateLobby stores and JoinLobby(string) searches
        /// for.
        /// </summary>
        public string ConvertLobbyIdToHexString(ulong id)
        {
            // Packs the low 42 bits of the id, six bits per character and lowest bits first, into
            // seven symbols from the first 64 entries of this table. Ids that match in those 42
            // bits give the same string. Example: 65 is 0b1000001, so the indices are 1, 1, 0, 0,
            // 0, 0, 0.
            string hexSource = "ABCDEFGHIJKLMNPQRSTUVWXYZabcdefghijklmnpqrstuvwxyz0123456789#@$%&";
            string encoded = string.Empty;

            int shiftCount = 6;
            ulong shiftMask = 0b111111;

            for (int i = 0; i < 7; i++)
            {
                ulong value = id & shiftMask;
                id = id >> shiftCount;
                encoded += hexSource[(int)value];
            }
            return encoded;
        }

        private void OnLobbyCreated(Result result, Lobby lobby)
        {
            AddChatEntry("Lobby is created");
        }

        /// <summary>
        /// TryGetValue overwrites name, so the message uses the recorded member-data name. A member
        /// with no recorded name produces no chat line.
        /// </summary>
        private void OnLobbyMemberKicked(Lobby lobby, Friend kickedFriend, Friend kickerFriend)
        {
            lock (MemberIdNameDict)
            {
                string name = kickedFriend.Name;

                if (MemberIdNameDict.TryGetValue(kickedFriend.Id, out name))
                {
                    AddChatEntry(name + " left");
                }
            }
        }

        private void OnLobbyMemberDisconnected(Lobby lobby, Friend friend)
        {
            lock (MemberIdNameDict)
            {
                string name = friend.Name;
                if (MemberIdNameDict.TryGetValue(friend.Id, out name))
                {
                    AddChatEntry(name + " disconnected");
                }
            }

            // When the local player now owns the lobby but the host name field still shows someone
            // else, the field is rewritten and the change is announced. An owner whose name
            // already matches changes nothing.
            if (lobby.Owner.IsMe)
            {
                if (lobby.GetData(LobbyDefine.DATA_HOST_NAME) != Singleton<NetworkService>.Instance.onlinePlayerName)
                {
                    lobby.SetData(LobbyDefine.DATA_HOST_NAME, Singleton<NetworkService>.Instance.onlinePlayerName);
                    AddChatEntry("Host changed to " + Singleton<NetworkService>.Instance.onlinePlayerName);
                }
            }
        }

        private void OnLobbyMemberLeave(Lobby lobby, Friend friend)
        {
            lock (MemberIdNameDict)
            {
                string name = friend.Name;
                if (MemberIdNameDict.TryGetValue(friend.Id, out name))
                {
                    AddChatEntry(name + " left");
                }
            }

            // change host if current host left
            if (lobby.Owner.IsMe)
            {
                if (lobby.GetData(LobbyDefine.DATA_HOST_NAME) != Singleton<NetworkService>.Instance.onlinePlayerName)
                {
                    lobby.SetData(LobbyDefine.DATA_HOST_NAME, Singleton<NetworkService>.Instance.onlinePlayerName);
                    AddChatEntry("Host changed to " + Singleton<NetworkService>.Instance.onlinePlayerName);
                }
            }
        }


        /// <summary>
        /// The entry message is held back because the new member's name arrives later as member
        /// data. OnLobbyMemberDataChanged posts it.
        /// </summary>
        private void OnLobbyMemberJoined(Lobby lobby, Friend friend)
        {
            lock (JoinNotificationList)
            {
                JoinNotificationList.Add(friend.Id);
            }
        }

        private void OnLobbyMemberDataChanged(Lobby lobby, Friend friend)
        {
            // lobby notification for member who already entered but no member name data received
            lock (MemberIdNameDict)
            {
                // Every member's non-empty DATA_NAME is re-read on each change, which also fills
                // in members who were present before this client entered.
                foreach (Friend member in lobby.Members)
                {
                    string name = lobby.GetMemberData(member, LobbyDefine.DATA_NAME);
                    if (name != string.Empty)
                    {
                        MemberIdNameDict[member.Id] = name;
                    }
                }
            }
            // lobby notification for member who entered lobby first
            lock (JoinNotificationList)
            {
                // Find returns a default SteamId when the id is not queued, so the equality test
                // below is what tells a queued member from an absent one.
                SteamId joinNotificationId = JoinNotificationList.Find(n => n == friend.Id);
                if (joinNotificationId == friend.Id)
                {
                    string name = friend.Name;

                    // The entry is announced and dequeued only once a name is known. If none is
                    // known yet, the id stays queued for the next member-data change.
                    if (MemberIdNameDict.TryGetValue(joinNotificationId, out name))
                    {
                        AddChatEntry(name + " entered");
                        JoinNotificationList.RemoveAll(n => n == friend.Id);
                    }
                }
            }
        }

        private void OnLobbyDataChanged(Lobby lobby)
        {
        }

        /// <summary>
        /// Only a message from the lobby owner with at least two space-separated words can be a
        /// command. "!kick &lt;id&gt;" sends this client to the title scene only when &lt;id&gt;
        /// matches its own SteamId. All other messages are ignored here.
        /// </summary>
        private void OnChatMessage(Lobby lobby, Friend friend, string msg)
        {
            // skip for commands
            var commandList = msg.Split(' ');
            if (lobby.IsOwnedBy(friend.Id) && commandList.Length >= 2)
            {
                if (commandList[0] == "!kick")
                {
                    if (commandList[1] == SteamClient.SteamId.ToString())
                    {
                        Singleton<GameManager>.Instance.LoadTitleScene();
                    }
                    return;
                }
            }
        }

        private void OnLobbyMemberBanned(Lobby lobby, Friend bannedFriend, Friend bannerFriend)
        {
        }

        private void OnLobbyEntered(Lobby lobby)
        {
            // Publishes this player's name, which other clients collect into MemberIdNameDict, and
            // resets the per-lobby total win count to "0" on every entry.
            lobby.SetMemberData(LobbyDefine.DATA_NAME, Singleton<NetworkService>.Instance.onlinePlayerName);
            lobby.SetMemberData(LobbyDefine.DATA_TOTAL_WINCOUNT, "0");
        }

        private void OnLobbyInvite(Friend friend, Lobby lobby)
        {
            lock (InviteDataList)
            {
                InviteData foundData = InviteDataList.Find(d => d.friend.Id == friend.Id);

                if (foundData != null)
                {
                    foundData.lobby = lobby;
                }
                else
                {
                    InviteDataList.Add(new InviteData(friend, lobby));
                }
            }
        }

        /// <summary>
        /// Pairs an inviting friend with the lobby they invited to. The lobby is replaced if the
        /// same friend invites again.
        /// </summary>
        public class InviteData
        {
            public Friend friend;
            public Lobby lobby;

            public InviteData(Friend f, Lobby l)
            {
                friend = f;
                lobby = l;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so later invites appear in it and
        /// RemoveInviteDataList shrinks it.
        /// </summary>
        public List<InviteData> GetInviteDataList()
        {
            lock (InviteDataList)
            {
                return InviteDataList;
            }
        }

        /// <summary>
        /// Drops invites from the front, oldest first. A removeNum of zero or less removes nothing,
        /// and a removeNum larger than Count empties the list.
        /// </summary>
        public void RemoveInviteDataList(int removeNum)
        {
            lock (InviteDataList)
            {
                while (InviteDataList.Count > 0 && removeNum > 0)
                {
                    InviteDataList.RemoveAt(0);
                    removeNum--;
                }
            }
        }

        /// <summary>
        /// Adds a system line with 0 and an empty string as its first two values and the given
        /// text.
        /// </summary>
        private void AddChatEntry(string text)
        {
            AddChatEntry(new OnlineLobbyController.ChatEntry(0, string.Empty, text));
        }

        public void AddChatEntry(OnlineLobbyController.ChatEntry entry)
        {
            int MAX = 100;
            lock (ChatEntryList)
            {
                // The newest entry goes to index 0. When the list reaches 101 entries,
                // RemoveRange(100, 1) drops the oldest, keeping it at 100.
                ChatEntryList.Insert(0, entry);

                if (ChatEntryList.Count > MAX)
                {
                    ChatEntryList.RemoveRange(MAX, ChatEntryList.Count - MAX);
                }

                // Raised on every add and lowered only by ClearChatEntryList here, so readers can
                // poll it for new lines.
                hasChatUpdate = true;
            }
        }

        public List<OnlineLobbyController.ChatEntry> GetChatEntryList()
        {
            lock (ChatEntryList)
            {
                return ChatEntryList;
            }
        }

        private void ClearChatEntryList()
        {
            lock (ChatEntryList)
            {
                ChatEntryList.Clear();
                hasChatUpdate = false;
            }
        }

        /// <summary>
        /// Adds one to the winner's side of the "host:guest" tally. For example, "2:1" with
        /// isPlayerOneWon true becomes "3:1".
        /// </summary>
        public void AddGameWon(bool isPlayerOneWon)
        {
            int winCount1, winCount2;

            GetPlayersWinCount(out winCount1, out winCount2);

            if (isPlayerOneWon)
            {
                winCount1++;
            }
            else
            {
                winCount2++;
            }

            currentLobby.SetData(LobbyDefine.DATA_WINCOUNT, $"{winCount1}:{winCount2}");

            foreach (Friend friend in currentLobby.Members)
            {
                // Only the local member's total is changed, and only when the local player was on
                // the winning side: as host in OnlineVsHost when player one won, or as joiner in
                // OnlineVsJoin when player two won.
                if (friend.Id == SteamClient.SteamId &&
                    ((isPlayerOneWon && Singleton<GameManager>.Instance.battleMode == BattleMode.OnlineVsHost) || 
                    (!isPlayerOneWon && Singleton<GameManager>.Instance.battleMode == BattleMode.OnlineVsJoin)))
                {
                    int winCount;
                    // A missing or non-numeric total is treated as a first win, so the stored
                    // value becomes "1".
                    if (!int.TryParse(currentLobby.GetMemberData(friend, LobbyDefine.DATA_TOTAL_WINCOUNT), out winCount))
                    {
                        winCount = 1;
                    }
                    else
                    {
                        winCount++;
                    }
                    currentLobby.SetMemberData(LobbyDefine.DATA_TOTAL_WINCOUNT, winCount.ToString());

                    break;
                }
            }
        }

        /// <summary>
        /// Both counts stay 0 when there is no valid lobby or when the tally does not split into
        /// exactly two parts. A part that does not parse also becomes 0.
        /// </summary>
        public void GetPlayersWinCount(out int winCount1, out int winCount2)
        {
            winCount1 = winCount2 = 0;

            if (isLobbyValid == false)
            {
                return;
            }

            string[] winCountList = currentLobby.GetData(LobbyDefine.DATA_WINCOUNT).Split(':');

            if (winCountList.Length == 2)
            {
                int.TryParse(winCountList[0], out winCount1);
                int.TryParse(winCountList[1], out winCount2);
            }
        }

        /// <summary>
        /// Searches the achievements for an identifier equal to the enum name. It triggers the
        /// achievement only if it is not yet achieved and stops at the first match. An unknown name
        /// does nothing.
        /// </summary>
        public void UnlockAchievement(AchievementType targetAchievement)
        {
            foreach (var achievement in SteamUserStats.Achievements)
            {
                if (achievement.Identifier == targetAchievement.ToString())
                {
                    if (!achievement.State)
                    {
                        achievement.Trigger();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it. It submits the match count
        /// and the win count to the two leaderboards named by the stat constants, and skips any
        /// board that is not found.
        /// </summary>
        public async void UpdateLeaderBoard()
        {
            var board = await SteamUserStats.FindLeaderboardAsync(STAT_ONLINE_MATCH_NUM);
            if (board != null)
            {
                Leaderboard leaderBoard = board.Value;
                await leaderBoard.SubmitScoreAsync(Singleton<GameManager>.Instance.onlineMatchNum);
            }

            var board2 = await SteamUserStats.FindLeaderboardAsync(STAT_ONLINE_MATCH_WIN);
            if (board2 != null)
            {
                Leaderboard leaderBoard = board2.Value;
                await leaderBoard.SubmitScoreAsync(Singleton<GameManager>.Instance.onlineMatchWins);
            }

            await Task.Delay(100);
        }

    }
}
