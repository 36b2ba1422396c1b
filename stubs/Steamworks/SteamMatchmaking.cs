// Stand-in for Facepunch.Steamworks lobbies (Steamworks.SteamMatchmaking, Steamworks.Data.Lobby, LobbyQuery): no lobby service offline.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Steamworks
{
    /// <summary>
    /// Steam's matchmaking servers are out of reach, so creating or joining a lobby fails (null, as
    /// Facepunch.Steamworks returns when the call fails) and no lobby event is ever raised.
    /// </summary>
    public static class SteamMatchmaking
    {
#pragma warning disable CS0067
        public static event Action<Result, Data.Lobby> OnLobbyCreated;
        public static event Action<Data.Lobby> OnLobbyEntered;
        public static event Action<Data.Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Data.Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Data.Lobby, Friend> OnLobbyMemberDisconnected;
        public static event Action<Data.Lobby, Friend, Friend> OnLobbyMemberKicked;
        public static event Action<Data.Lobby, Friend, Friend> OnLobbyMemberBanned;
        public static event Action<Data.Lobby, Friend> OnLobbyMemberDataChanged;
        public static event Action<Data.Lobby> OnLobbyDataChanged;
        public static event Action<Data.Lobby, Friend, string> OnChatMessage;
        public static event Action<Friend, Data.Lobby> OnLobbyInvite;
#pragma warning restore CS0067

        public static Task<Data.Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            return Task.FromResult<Data.Lobby?>(null);
        }

        public static Task<Data.Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            return Task.FromResult<Data.Lobby?>(null);
        }
    }
}

namespace Steamworks.Data
{
    /// <summary>
    /// A lobby id. As for any lobby the user is not in, Steam gives empty values and refuses changes.
    /// </summary>
    public struct Lobby
    {
        public SteamId Id { get; internal set; }
        public Friend Owner => default;
        public IEnumerable<Friend> Members => new Friend[0];
        public int MemberCount => 0;
        public int MaxMembers { get => 0; set { } }
        public IEnumerable<KeyValuePair<string, string>> Data => new KeyValuePair<string, string>[0];

        public Task<RoomEnter> Join()
        {
            return Task.FromResult(RoomEnter.DoesntExist);
        }

        public void Leave()
        {
        }

        public bool IsOwnedBy(SteamId k)
        {
            return Owner.Id.Value == k.Value;
        }

        public bool SetPublic()
        {
            return false;
        }

        public string GetData(string key)
        {
            return string.Empty;
        }

        public bool SetData(string key, string value)
        {
            return false;
        }

        public string GetMemberData(Friend member, string key)
        {
            return string.Empty;
        }

        public void SetMemberData(string key, string value)
        {
        }

        public bool SendChatString(string message)
        {
            return false;
        }
    }

    /// <summary>
    /// A lobby search; with no lobby service it finds nothing (null, as Facepunch.Steamworks gives for no results).
    /// </summary>
    public struct LobbyQuery
    {
        public LobbyQuery FilterDistanceFar()
        {
            return this;
        }

        public LobbyQuery WithKeyValue(string key, string value)
        {
            return this;
        }

        public LobbyQuery WithMaxResults(int max)
        {
            return this;
        }

        public Task<Lobby[]> RequestAsync()
        {
            return Task.FromResult<Lobby[]>(null);
        }
    }
}
