// Stand-in for Facepunch.Steamworks lobbies (Steamworks.SteamMatchmaking, Steamworks.Data.Lobby, LobbyQuery): lobbies held in memory for this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>
    /// Lobbies live in this process only; the local user is the only one who can create, join or
    /// talk in them. Events are queued and raised from SteamClient.RunCallbacks, as Steam does.
    /// </summary>
    public static class SteamMatchmaking
    {
        // SteamID64 of a chat-room (lobby) id in the public universe with account id 0.
        private const ulong LobbyIdBase = 0x0186000000000000UL;

        internal class LobbyState
        {
            public ulong owner;
            public List<ulong> members = new List<ulong>();
            public List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();
            public Dictionary<ulong, Dictionary<string, string>> memberData = new Dictionary<ulong, Dictionary<string, string>>();
            public int maxMembers;
            public bool isPublic;
        }

        internal static readonly Dictionary<ulong, LobbyState> lobbies = new Dictionary<ulong, LobbyState>();
        private static uint lobbyCount;

        // Joined/left/disconnected/kicked/banned/invite come from other users; with one local user they never fire.
#pragma warning disable CS0067
        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby, Friend> OnLobbyMemberDisconnected;
        public static event Action<Lobby, Friend, Friend> OnLobbyMemberKicked;
        public static event Action<Lobby, Friend, Friend> OnLobbyMemberBanned;
        public static event Action<Lobby, Friend> OnLobbyMemberDataChanged;
        public static event Action<Lobby> OnLobbyDataChanged;
        public static event Action<Lobby, Friend, string> OnChatMessage;
        public static event Action<Friend, Lobby> OnLobbyInvite;
#pragma warning restore CS0067

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            if (!SteamClient.IsValid)
            {
                return Task.FromResult<Lobby?>(null);
            }

            Lobby lobby;
            lock (lobbies)
            {
                lobbyCount++;
                // Account id: process id in the upper 20 bits, a running count in the lower 12.
                uint account = ((uint)Environment.ProcessId << 12) | (lobbyCount & 0xFFF);
                lobby = new Lobby(LobbyIdBase | account);
                ulong me = SteamClient.SteamId.Value;
                LobbyState state = new LobbyState { owner = me, maxMembers = maxMembers };
                state.members.Add(me);
                lobbies[lobby.Id.Value] = state;
            }

            SteamClient.Queue(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
            SteamClient.Queue(() => OnLobbyEntered?.Invoke(lobby));
            return Task.FromResult<Lobby?>(lobby);
        }

        public static async Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            Lobby lobby = new Lobby(lobbyId.Value);
            RoomEnter result = await lobby.Join();
            if (result != RoomEnter.Success)
            {
                return null;
            }
            return lobby;
        }

        internal static LobbyState Find(ulong lobbyId)
        {
            LobbyState state;
            lobbies.TryGetValue(lobbyId, out state);
            return state;
        }

        internal static void RaiseEntered(Lobby lobby)
        {
            SteamClient.Queue(() => OnLobbyEntered?.Invoke(lobby));
        }

        internal static void RaiseDataChanged(Lobby lobby)
        {
            SteamClient.Queue(() => OnLobbyDataChanged?.Invoke(lobby));
        }

        internal static void RaiseMemberDataChanged(Lobby lobby, Friend member)
        {
            SteamClient.Queue(() => OnLobbyMemberDataChanged?.Invoke(lobby, member));
        }

        internal static void RaiseChatMessage(Lobby lobby, Friend sender, string message)
        {
            SteamClient.Queue(() => OnChatMessage?.Invoke(lobby, sender, message));
        }
    }
}

namespace Steamworks.Data
{
    /// <summary>
    /// A handle to a lobby; its state is held by SteamMatchmaking. Getters on a lobby that does
    /// not exist (or that was left by everyone) return empty values, as Steam does.
    /// </summary>
    public struct Lobby
    {
        internal Lobby(ulong id)
        {
            Id = new SteamId { Value = id };
        }

        public SteamId Id { get; internal set; }

        public Friend Owner
        {
            get
            {
                lock (SteamMatchmaking.lobbies)
                {
                    SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                    return new Friend(new SteamId { Value = state == null ? 0 : state.owner });
                }
            }
            set
            {
                // Only the owner can hand the lobby on, and only to a member.
                lock (SteamMatchmaking.lobbies)
                {
                    SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                    if (state != null && state.owner == SteamClient.SteamId.Value && state.members.Contains(value.Id.Value))
                    {
                        state.owner = value.Id.Value;
                    }
                }
            }
        }

        public IEnumerable<Friend> Members
        {
            get
            {
                lock (SteamMatchmaking.lobbies)
                {
                    SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                    return state == null ? new Friend[0] : state.members.Select(m => new Friend(new SteamId { Value = m })).ToArray();
                }
            }
        }

        public int MemberCount
        {
            get
            {
                lock (SteamMatchmaking.lobbies)
                {
                    SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                    return state == null ? 0 : state.members.Count;
                }
            }
        }

        public int MaxMembers
        {
            get
            {
                lock (SteamMatchmaking.lobbies)
                {
                    SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                    return state == null ? 0 : state.maxMembers;
                }
            }
            set
            {
                lock (SteamMatchmaking.lobbies)
                {
                    SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                    if (state != null && state.owner == SteamClient.SteamId.Value)
                    {
                        state.maxMembers = value;
                    }
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> Data
        {
            get
            {
                lock (SteamMatchmaking.lobbies)
                {
                    SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                    return state == null ? new KeyValuePair<string, string>[0] : state.data.ToArray();
                }
            }
        }

        public Task<RoomEnter> Join()
        {
            RoomEnter result;
            lock (SteamMatchmaking.lobbies)
            {
                SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                ulong me = SteamClient.SteamId.Value;
                if (!SteamClient.IsValid)
                {
                    result = RoomEnter.Error;
                }
                else if (state == null)
                {
                    result = RoomEnter.DoesntExist;
                }
                else if (!state.members.Contains(me) && state.members.Count >= state.maxMembers)
                {
                    result = RoomEnter.Full;
                }
                else
                {
                    if (!state.members.Contains(me))
                    {
                        state.members.Add(me);
                    }
                    result = RoomEnter.Success;
                }
            }

            if (result == RoomEnter.Success)
            {
                SteamMatchmaking.RaiseEntered(this);
            }
            return Task.FromResult(result);
        }

        public void Leave()
        {
            lock (SteamMatchmaking.lobbies)
            {
                SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                ulong me = SteamClient.SteamId.Value;
                if (state == null || !state.members.Remove(me))
                {
                    return;
                }
                state.memberData.Remove(me);
                if (state.members.Count == 0)
                {
                    SteamMatchmaking.lobbies.Remove(Id.Value);
                }
                else if (state.owner == me)
                {
                    state.owner = state.members[0];
                }
            }
        }

        public bool IsOwnedBy(SteamId k)
        {
            return Owner.Id.Value == k.Value;
        }

        public bool SetPublic()
        {
            lock (SteamMatchmaking.lobbies)
            {
                SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                if (state == null || state.owner != SteamClient.SteamId.Value)
                {
                    return false;
                }
                state.isPublic = true;
                return true;
            }
        }

        public string GetData(string key)
        {
            lock (SteamMatchmaking.lobbies)
            {
                SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                if (state == null)
                {
                    return string.Empty;
                }
                foreach (KeyValuePair<string, string> kv in state.data)
                {
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return kv.Value;
                    }
                }
                return string.Empty;
            }
        }

        public bool SetData(string key, string value)
        {
            lock (SteamMatchmaking.lobbies)
            {
                SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                if (state == null || state.owner != SteamClient.SteamId.Value || string.IsNullOrEmpty(key))
                {
                    return false;
                }
                state.data.RemoveAll(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
                state.data.Add(new KeyValuePair<string, string>(key, value ?? string.Empty));
            }
            SteamMatchmaking.RaiseDataChanged(this);
            return true;
        }

        public string GetMemberData(Friend member, string key)
        {
            lock (SteamMatchmaking.lobbies)
            {
                SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                Dictionary<string, string> data;
                string value;
                if (state == null || !state.memberData.TryGetValue(member.Id.Value, out data) || !data.TryGetValue(key, out value))
                {
                    return string.Empty;
                }
                return value;
            }
        }

        public void SetMemberData(string key, string value)
        {
            ulong me = SteamClient.SteamId.Value;
            lock (SteamMatchmaking.lobbies)
            {
                SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                if (state == null || !state.members.Contains(me))
                {
                    return;
                }
                Dictionary<string, string> data;
                if (!state.memberData.TryGetValue(me, out data))
                {
                    data = new Dictionary<string, string>();
                    state.memberData[me] = data;
                }
                data[key] = value ?? string.Empty;
            }
            SteamMatchmaking.RaiseMemberDataChanged(this, new Friend(new SteamId { Value = me }));
        }

        public bool SendChatString(string message)
        {
            ulong me = SteamClient.SteamId.Value;
            lock (SteamMatchmaking.lobbies)
            {
                SteamMatchmaking.LobbyState state = SteamMatchmaking.Find(Id.Value);
                if (state == null || !state.members.Contains(me) || message == null)
                {
                    return false;
                }
            }
            SteamMatchmaking.RaiseChatMessage(this, new Friend(new SteamId { Value = me }), message);
            return true;
        }
    }

    /// <summary>
    /// A lobby search. The fluent methods change this value and return it, so a query kept in a
    /// local variable collects its filters.
    /// </summary>
    public struct LobbyQuery
    {
        private Dictionary<string, string> stringFilters;
        private int? maxResults;

        public LobbyQuery FilterDistanceFar()
        {
            // Every lobby here is in this process, so any distance filter lets them all through.
            return this;
        }

        public LobbyQuery WithKeyValue(string key, string value)
        {
            if (stringFilters == null)
            {
                stringFilters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            stringFilters[key] = value;
            return this;
        }

        public LobbyQuery WithMaxResults(int max)
        {
            maxResults = max;
            return this;
        }

        /// <summary>
        /// Public lobbies whose data match every key/value filter; null when none match, as in Facepunch.Steamworks.
        /// </summary>
        public Task<Lobby[]> RequestAsync()
        {
            List<Lobby> found = new List<Lobby>();
            lock (SteamMatchmaking.lobbies)
            {
                foreach (KeyValuePair<ulong, SteamMatchmaking.LobbyState> entry in SteamMatchmaking.lobbies)
                {
                    if (maxResults.HasValue && found.Count >= maxResults.Value)
                    {
                        break;
                    }
                    if (!entry.Value.isPublic)
                    {
                        continue;
                    }
                    Lobby lobby = new Lobby(entry.Key);
                    bool matches = true;
                    if (stringFilters != null)
                    {
                        foreach (KeyValuePair<string, string> filter in stringFilters)
                        {
                            if (lobby.GetData(filter.Key) != filter.Value)
                            {
                                matches = false;
                                break;
                            }
                        }
                    }
                    if (matches)
                    {
                        found.Add(lobby);
                    }
                }
            }
            return Task.FromResult(found.Count == 0 ? null : found.ToArray());
        }
    }
}
