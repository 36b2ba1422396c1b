// Stand-in for the EOS C# SDK lobby interface (Epic.OnlineServices.Lobby): lobbies are JSON files in a shared folder, changes noticed from Tick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyMemberStatus
    {
        Joined = 0,
        Left = 1,
        Disconnected = 2,
        Kicked = 3,
        Promoted = 4,
        Closed = 5
    }

    public enum LobbyAttributeVisibility
    {
        Public = 0
    }

    /// <summary>
    /// Holds only a string. The SDK's attribute value can also be a 64-bit integer, a double or a
    /// bool, with a value type saying which kind it holds.
    /// </summary>
    public class AttributeDataValue
    {
        public string AsUtf8 { get; set; }

        public static implicit operator AttributeDataValue(string value)
        {
            return new AttributeDataValue() { AsUtf8 = value };
        }
    }

    public class AttributeData
    {
        public string Key { get; set; }
        public AttributeDataValue Value { get; set; }
    }

    public class Attribute
    {
        public AttributeData Data { get; set; }
    }

    public class AddNotifyLobbyUpdateReceivedOptions
    {
    }

    public class AddNotifyLobbyMemberUpdateReceivedOptions
    {
    }

    public class AddNotifyLobbyMemberStatusReceivedOptions
    {
    }

    public class LobbyUpdateReceivedCallbackInfo
    {
        public string LobbyId { get; set; }
    }

    public class LobbyMemberUpdateReceivedCallbackInfo
    {
        public string LobbyId { get; set; }
        public ProductUserId TargetUserId { get; set; }
    }

    public class LobbyMemberStatusReceivedCallbackInfo
    {
        public string LobbyId { get; set; }
        public ProductUserId TargetUserId { get; set; }
        public LobbyMemberStatus CurrentStatus { get; set; }
    }

    public delegate void OnLobbyUpdateReceivedCallback(LobbyUpdateReceivedCallbackInfo data);
    public delegate void OnLobbyMemberUpdateReceivedCallback(LobbyMemberUpdateReceivedCallbackInfo data);
    public delegate void OnLobbyMemberStatusReceivedCallback(LobbyMemberStatusReceivedCallbackInfo data);

    public class CreateLobbyOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public uint MaxLobbyMembers { get; set; }
        public string BucketId { get; set; }
    }

    /// <summary>
    /// Has no ClientData field, and every clientData argument in this stub is ignored. The SDK
    /// instead hands the clientData given to a call back in that call's callback info and in each
    /// notification's info.
    /// </summary>
    public class CreateLobbyCallbackInfo
    {
        public Result ResultCode { get; set; }
        public string LobbyId { get; set; }
    }

    public delegate void OnCreateLobbyCallback(CreateLobbyCallbackInfo data);

    public class JoinLobbyOptions
    {
        public LobbyDetails LobbyDetailsHandle { get; set; }
        public ProductUserId LocalUserId { get; set; }
    }

    public class JoinLobbyCallbackInfo
    {
        public Result ResultCode { get; set; }
        public string LobbyId { get; set; }
    }

    public delegate void OnJoinLobbyCallback(JoinLobbyCallbackInfo data);

    public class LeaveLobbyOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public string LobbyId { get; set; }
    }

    public class LeaveLobbyCallbackInfo
    {
        public Result ResultCode { get; set; }
    }

    public delegate void OnLeaveLobbyCallback(LeaveLobbyCallbackInfo data);

    public class KickMemberOptions
    {
        public string LobbyId { get; set; }
        public ProductUserId LocalUserId { get; set; }
        public ProductUserId TargetUserId { get; set; }
    }

    public class KickMemberCallbackInfo
    {
        public Result ResultCode { get; set; }
    }

    public delegate void OnKickMemberCallback(KickMemberCallbackInfo data);

    public class UpdateLobbyModificationOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public string LobbyId { get; set; }
    }

    public class UpdateLobbyOptions
    {
        public LobbyModification LobbyModificationHandle { get; set; }
    }

    public class UpdateLobbyCallbackInfo
    {
        public Result ResultCode { get; set; }
    }

    public delegate void OnUpdateLobbyCallback(UpdateLobbyCallbackInfo data);

    public class CopyLobbyDetailsHandleOptions
    {
        public ProductUserId LocalUserId { get; set; }
        public string LobbyId { get; set; }
    }

    public class CreateLobbySearchOptions
    {
        public uint MaxResults { get; set; }
    }

    public class LobbyModificationAddAttributeOptions
    {
        public AttributeData Attribute { get; set; }
        public LobbyAttributeVisibility Visibility { get; set; }
    }

    public class LobbyModificationAddMemberAttributeOptions
    {
        public AttributeData Attribute { get; set; }
        public LobbyAttributeVisibility Visibility { get; set; }
    }

    public class LobbyModificationRemoveAttributeOptions
    {
        public string Key { get; set; }
    }

    public class LobbyModificationRemoveMemberAttributeOptions
    {
        public string Key { get; set; }
    }

    /// <summary>
    /// A batch of attribute changes for one lobby, applied by LobbyInterface.UpdateLobby.
    /// A null value removes the key.
    /// </summary>
    public sealed class LobbyModification : Handle
    {
        internal string LobbyId;
        internal readonly Dictionary<string, string> LobbyChanges = new Dictionary<string, string>();
        internal readonly Dictionary<string, string> MemberChanges = new Dictionary<string, string>();

        /// <summary>
        /// The options' Visibility is never read, so every attribute is stored the same way. The
        /// SDK also has a Private visibility that limits who can see the attribute.
        /// </summary>
        public Result AddAttribute(LobbyModificationAddAttributeOptions options)
        {
            return Change(LobbyChanges, options == null ? null : options.Attribute);
        }

        public Result RemoveAttribute(LobbyModificationRemoveAttributeOptions options)
        {
            return Remove(LobbyChanges, options == null ? null : options.Key);
        }

        public Result AddMemberAttribute(LobbyModificationAddMemberAttributeOptions options)
        {
            return Change(MemberChanges, options == null ? null : options.Attribute);
        }

        public Result RemoveMemberAttribute(LobbyModificationRemoveMemberAttributeOptions options)
        {
            return Remove(MemberChanges, options == null ? null : options.Key);
        }

        private static Result Change(Dictionary<string, string> changes, AttributeData data)
        {
            if (data == null || string.IsNullOrEmpty(data.Key) || data.Value == null || data.Value.AsUtf8 == null)
            {
                return Result.InvalidParameters;
            }
            changes[data.Key] = data.Value.AsUtf8;
            return Result.Success;
        }

        private static Result Remove(Dictionary<string, string> changes, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Result.InvalidParameters;
            }
            changes[key] = null;
            return Result.Success;
        }
    }

    public class LobbyDetailsGetLobbyOwnerOptions
    {
    }

    public class LobbyDetailsCopyInfoOptions
    {
    }

    /// <summary>
    /// Carries only MaxMembers. The SDK's info also gives the lobby id, owner, free slots,
    /// permission level and more.
    /// </summary>
    public class LobbyDetailsInfo
    {
        public uint MaxMembers { get; set; }
    }

    public class LobbyDetailsGetMemberCountOptions
    {
    }

    public class LobbyDetailsGetMemberByIndexOptions
    {
        public uint MemberIndex { get; set; }
    }

    public class LobbyDetailsGetMemberAttributeCountOptions
    {
        public ProductUserId TargetUserId { get; set; }
    }

    public class LobbyDetailsCopyMemberAttributeByIndexOptions
    {
        public ProductUserId TargetUserId { get; set; }
        public uint AttrIndex { get; set; }
    }

    public class LobbyDetailsGetAttributeCountOptions
    {
    }

    public class LobbyDetailsCopyAttributeByIndexOptions
    {
        public uint AttrIndex { get; set; }
    }

    /// <summary>
    /// A snapshot of one lobby as it was when the handle was copied.
    /// </summary>
    public sealed class LobbyDetails : Handle
    {
        internal LobbyRecord Record;

        public ProductUserId GetLobbyOwner(LobbyDetailsGetLobbyOwnerOptions options)
        {
            return Record == null ? null : ProductUserId.FromString(Record.Owner);
        }

        public Result CopyInfo(LobbyDetailsCopyInfoOptions options, out LobbyDetailsInfo outLobbyDetailsInfo)
        {
            outLobbyDetailsInfo = Record == null ? null : new LobbyDetailsInfo() { MaxMembers = Record.MaxMembers };
            return Record == null ? Result.InvalidParameters : Result.Success;
        }

        public uint GetMemberCount(LobbyDetailsGetMemberCountOptions options)
        {
            return Record == null ? 0 : (uint)Record.Members.Count;
        }

        public ProductUserId GetMemberByIndex(LobbyDetailsGetMemberByIndexOptions options)
        {
            if (Record == null || options == null || options.MemberIndex >= Record.Members.Count)
            {
                return null;
            }
            return new ProductUserId(Record.Members[(int)options.MemberIndex].Id);
        }

        public uint GetMemberAttributeCount(LobbyDetailsGetMemberAttributeCountOptions options)
        {
            MemberRecord member = FindMember(options == null ? null : options.TargetUserId);
            return member == null ? 0 : (uint)member.Attributes.Count;
        }

        public Result CopyMemberAttributeByIndex(LobbyDetailsCopyMemberAttributeByIndexOptions options, out Attribute outAttribute)
        {
            MemberRecord member = FindMember(options == null ? null : options.TargetUserId);
            outAttribute = member == null ? null : CopyAttribute(member.Attributes, options.AttrIndex);
            return outAttribute == null ? Result.InvalidParameters : Result.Success;
        }

        public uint GetAttributeCount(LobbyDetailsGetAttributeCountOptions options)
        {
            return Record == null ? 0 : (uint)Record.Attributes.Count;
        }

        public Result CopyAttributeByIndex(LobbyDetailsCopyAttributeByIndexOptions options, out Attribute outAttribute)
        {
            outAttribute = Record == null || options == null ? null : CopyAttribute(Record.Attributes, options.AttrIndex);
            return outAttribute == null ? Result.InvalidParameters : Result.Success;
        }

        /// <summary>
        /// Does nothing here. In the SDK, Release frees the native handle, after which the handle
        /// must not be used.
        /// </summary>
        public void Release()
        {
        }

        private MemberRecord FindMember(ProductUserId userId)
        {
            return Record == null || ReferenceEquals(userId, null) ? null : Record.FindMember(userId.Id);
        }

        private static Attribute CopyAttribute(Dictionary<string, string> attributes, uint index)
        {
            if (index >= attributes.Count)
            {
                return null;
            }
            KeyValuePair<string, string> pair = attributes.ElementAt((int)index);
            return new Attribute() { Data = new AttributeData() { Key = pair.Key, Value = pair.Value } };
        }
    }

    public class LobbySearchSetParameterOptions
    {
        public AttributeData Parameter { get; set; }
        public ComparisonOp ComparisonOp { get; set; }
    }

    public class LobbySearchFindOptions
    {
        public ProductUserId LocalUserId { get; set; }
    }

    public class LobbySearchFindCallbackInfo
    {
        public Result ResultCode { get; set; }
    }

    public delegate void LobbySearchOnFindCallback(LobbySearchFindCallbackInfo data);

    public class LobbySearchGetSearchResultCountOptions
    {
    }

    public class LobbySearchCopySearchResultByIndexOptions
    {
        public uint LobbyIndex { get; set; }
    }

    /// <summary>
    /// Finds lobbies whose string attributes equal every parameter set, that still have a live
    /// member and a free seat, at most MaxResults of them.
    /// </summary>
    public sealed class LobbySearch : Handle
    {
        internal LobbyInterface Owner;
        internal uint MaxResults;
        private readonly Dictionary<string, string> m_Parameters = new Dictionary<string, string>();
        private List<LobbyRecord> m_Results = new List<LobbyRecord>();

        public Result SetParameter(LobbySearchSetParameterOptions options)
        {
            // Only ComparisonOp.Equal is accepted here, and any other operator gives
            // InvalidParameters. The SDK also supports operators such as not-equal and the ordered
            // comparisons.
            if (options == null || options.Parameter == null || string.IsNullOrEmpty(options.Parameter.Key) ||
                options.Parameter.Value == null || options.ComparisonOp != ComparisonOp.Equal)
            {
                return Result.InvalidParameters;
            }
            m_Parameters[options.Parameter.Key] = options.Parameter.Value.AsUtf8;
            return Result.Success;
        }

        public void Find(LobbySearchFindOptions options, object clientData, LobbySearchOnFindCallback completionDelegate)
        {
            if (Owner == null || options == null || !Owner.Service.IsLocalUser(options.LocalUserId))
            {
                Owner?.Service.Post(() => completionDelegate?.Invoke(new LobbySearchFindCallbackInfo() { ResultCode = Result.InvalidUser }));
                return;
            }
            List<LobbyRecord> found = Owner.FindLobbies(m_Parameters, MaxResults);
            Owner.Service.Post(() =>
            {
                m_Results = found;
                completionDelegate?.Invoke(new LobbySearchFindCallbackInfo() { ResultCode = found.Count > 0 ? Result.Success : Result.NotFound });
            });
        }

        public uint GetSearchResultCount(LobbySearchGetSearchResultCountOptions options)
        {
            return (uint)m_Results.Count;
        }

        public Result CopySearchResultByIndex(LobbySearchCopySearchResultByIndexOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            outLobbyDetailsHandle = null;
            if (options == null || options.LobbyIndex >= m_Results.Count)
            {
                return Result.InvalidParameters;
            }
            outLobbyDetailsHandle = new LobbyDetails() { Record = m_Results[(int)options.LobbyIndex] };
            return Result.Success;
        }
    }

    /// <summary>
    /// Operations change the lobby file at once and report on the next Tick. Each Tick (at most
    /// every 100 ms) re-reads the lobbies this user is in and raises notifications for what
    /// changed since the last read, including this user's own writes.
    /// </summary>
    public sealed class LobbyInterface : Handle
    {
        private const long PollIntervalMs = 100;
        private const long PruneIntervalMs = 2000;

        internal readonly LocalService Service;
        private readonly Dictionary<string, LobbyRecord> m_Lobbies = new Dictionary<string, LobbyRecord>();
        private readonly Dictionary<string, string> m_LobbyTexts = new Dictionary<string, string>();
        private readonly Dictionary<ulong, OnLobbyUpdateReceivedCallback> m_UpdateHandlers = new Dictionary<ulong, OnLobbyUpdateReceivedCallback>();
        private readonly Dictionary<ulong, OnLobbyMemberUpdateReceivedCallback> m_MemberUpdateHandlers = new Dictionary<ulong, OnLobbyMemberUpdateReceivedCallback>();
        private readonly Dictionary<ulong, OnLobbyMemberStatusReceivedCallback> m_StatusHandlers = new Dictionary<ulong, OnLobbyMemberStatusReceivedCallback>();
        private long m_NextPoll;
        private long m_NextPrune;

        internal LobbyInterface(LocalService service)
        {
            Service = service;
        }

        public ulong AddNotifyLobbyUpdateReceived(AddNotifyLobbyUpdateReceivedOptions options, object clientData, OnLobbyUpdateReceivedCallback notificationFn)
        {
            ulong id = Service.NextNotificationId();
            m_UpdateHandlers[id] = notificationFn;
            return id;
        }

        public ulong AddNotifyLobbyMemberUpdateReceived(AddNotifyLobbyMemberUpdateReceivedOptions options, object clientData, OnLobbyMemberUpdateReceivedCallback notificationFn)
        {
            ulong id = Service.NextNotificationId();
            m_MemberUpdateHandlers[id] = notificationFn;
            return id;
        }

        public ulong AddNotifyLobbyMemberStatusReceived(AddNotifyLobbyMemberStatusReceivedOptions options, object clientData, OnLobbyMemberStatusReceivedCallback notificationFn)
        {
            ulong id = Service.NextNotificationId();
            m_StatusHandlers[id] = notificationFn;
            return id;
        }

        /// <summary>
        /// The creator is the owner and only member; the lobby is in this user's cache before the
        /// callback runs.
        /// </summary>
        public void CreateLobby(CreateLobbyOptions options, object clientData, OnCreateLobbyCallback completionDelegate)
        {
            string lobbyId = null;
            Result result = CheckUser(options == null ? null : options.LocalUserId);
            if (result == Result.Success && options.MaxLobbyMembers == 0)
            {
                result = Result.InvalidParameters;
            }
            if (result == Result.Success)
            {
                LobbyRecord lobby = new LobbyRecord()
                {
                    Id = Guid.NewGuid().ToString("N"),
                    BucketId = options.BucketId,
                    Owner = Service.LocalUser.Id,
                    MaxMembers = options.MaxLobbyMembers
                };
                lobby.Members.Add(new MemberRecord() { Id = Service.LocalUser.Id });
                using (Service.Lock())
                {
                    Remember(lobby, Service.WriteLobby(lobby));
                }
                lobbyId = lobby.Id;
            }
            Service.Post(() => completionDelegate?.Invoke(new CreateLobbyCallbackInfo() { ResultCode = result, LobbyId = lobbyId }));
        }

        public void JoinLobby(JoinLobbyOptions options, object clientData, OnJoinLobbyCallback completionDelegate)
        {
            string lobbyId = options == null || options.LobbyDetailsHandle == null || options.LobbyDetailsHandle.Record == null ?
                null : options.LobbyDetailsHandle.Record.Id;
            Result result = CheckUser(options == null ? null : options.LocalUserId);
            if (result == Result.Success && lobbyId == null)
            {
                result = Result.InvalidParameters;
            }
            if (result == Result.Success)
            {
                using (Service.Lock())
                {
                    string text;
                    LobbyRecord lobby = Service.ReadLobby(lobbyId, out text);
                    if (lobby == null)
                    {
                        result = Result.NotFound;
                    }
                    else if (lobby.FindMember(Service.LocalUser.Id) == null)
                    {
                        if (lobby.Members.Count >= lobby.MaxMembers)
                        {
                            result = Result.LimitExceeded;
                        }
                        else
                        {
                            lobby.Members.Add(new MemberRecord() { Id = Service.LocalUser.Id });
                            lobby.Departed.Remove(Service.LocalUser.Id);
                            text = Service.WriteLobby(lobby);
                        }
                    }
                    if (result == Result.Success)
                    {
                        Remember(lobby, text);
                    }
                }
            }
            Service.Post(() => completionDelegate?.Invoke(new JoinLobbyCallbackInfo() { ResultCode = result, LobbyId = lobbyId }));
        }

        public void LeaveLobby(LeaveLobbyOptions options, object clientData, OnLeaveLobbyCallback completionDelegate)
        {
            Result result = CheckUser(options == null ? null : options.LocalUserId);
            if (result == Result.Success)
            {
                result = RemoveMember(options.LobbyId, Service.LocalUser.Id, LobbyMemberStatus.Left, false);
                Forget(options.LobbyId);
            }
            Service.Post(() => completionDelegate?.Invoke(new LeaveLobbyCallbackInfo() { ResultCode = result }));
        }

        /// <summary>
        /// Only the owner may kick. Every member, the kicked one included, hears Kicked on its Tick.
        /// </summary>
        public void KickMember(KickMemberOptions options, object clientData, OnKickMemberCallback completionDelegate)
        {
            Result result = CheckUser(options == null ? null : options.LocalUserId);
            if (result == Result.Success && (ReferenceEquals(options.TargetUserId, null) || options.TargetUserId.Id == null))
            {
                result = Result.InvalidParameters;
            }
            if (result == Result.Success)
            {
                result = RemoveMember(options.LobbyId, options.TargetUserId.Id, LobbyMemberStatus.Kicked, true);
            }
            Service.Post(() => completionDelegate?.Invoke(new KickMemberCallbackInfo() { ResultCode = result }));
        }

        public Result CreateLobbySearch(CreateLobbySearchOptions options, out LobbySearch outLobbySearchHandle)
        {
            outLobbySearchHandle = null;
            if (options == null || options.MaxResults == 0)
            {
                return Result.InvalidParameters;
            }
            outLobbySearchHandle = new LobbySearch() { Owner = this, MaxResults = options.MaxResults };
            return Result.Success;
        }

        public Result CopyLobbyDetailsHandle(CopyLobbyDetailsHandleOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            outLobbyDetailsHandle = null;
            LobbyRecord lobby;
            if (options == null || options.LobbyId == null || !Service.IsLocalUser(options.LocalUserId))
            {
                return Result.InvalidParameters;
            }
            if (!m_Lobbies.TryGetValue(options.LobbyId, out lobby))
            {
                return Result.NotFound;
            }
            outLobbyDetailsHandle = new LobbyDetails() { Record = lobby };
            return Result.Success;
        }

        public Result UpdateLobbyModification(UpdateLobbyModificationOptions options, out LobbyModification outLobbyModificationHandle)
        {
            outLobbyModificationHandle = null;
            if (options == null || options.LobbyId == null || !Service.IsLocalUser(options.LocalUserId))
            {
                return Result.InvalidParameters;
            }
            if (!m_Lobbies.ContainsKey(options.LobbyId))
            {
                return Result.NotFound;
            }
            outLobbyModificationHandle = new LobbyModification() { LobbyId = options.LobbyId };
            return Result.Success;
        }

        /// <summary>
        /// Applies the batch to the lobby file. Lobby attributes are the owner's: a batch from
        /// another member that changes one is refused whole with LobbyNotOwner. This user's cache
        /// is left as it was, so the change comes back as notifications on a later Tick, as it
        /// does for the other members.
        /// </summary>
        public void UpdateLobby(UpdateLobbyOptions options, object clientData, OnUpdateLobbyCallback completionDelegate)
        {
            LobbyModification modification = options == null ? null : options.LobbyModificationHandle;
            Result result = modification == null || modification.LobbyId == null || ReferenceEquals(Service.LocalUser, null) ?
                Result.InvalidParameters : Result.Success;
            if (result == Result.Success)
            {
                using (Service.Lock())
                {
                    string text;
                    LobbyRecord lobby = Service.ReadLobby(modification.LobbyId, out text);
                    MemberRecord me = lobby == null ? null : lobby.FindMember(Service.LocalUser.Id);
                    if (me == null)
                    {
                        result = Result.NotFound;
                    }
                    else if (modification.LobbyChanges.Count > 0 && lobby.Owner != me.Id)
                    {
                        result = Result.LobbyNotOwner;
                    }
                    else
                    {
                        Apply(lobby.Attributes, modification.LobbyChanges);
                        Apply(me.Attributes, modification.MemberChanges);
                        Service.WriteLobby(lobby);
                    }
                }
            }
            Service.Post(() => completionDelegate?.Invoke(new UpdateLobbyCallbackInfo() { ResultCode = result }));
        }

        private static void Apply(Dictionary<string, string> attributes, Dictionary<string, string> changes)
        {
            foreach (KeyValuePair<string, string> change in changes)
            {
                if (change.Value == null)
                {
                    attributes.Remove(change.Key);
                }
                else
                {
                    attributes[change.Key] = change.Value;
                }
            }
        }

        private Result CheckUser(ProductUserId userId)
        {
            return Service.IsLocalUser(userId) ? Result.Success : Result.InvalidUser;
        }

        private void Remember(LobbyRecord lobby, string text)
        {
            m_Lobbies[lobby.Id] = lobby;
            m_LobbyTexts[lobby.Id] = text;
        }

        private void Forget(string lobbyId)
        {
            if (lobbyId != null)
            {
                m_Lobbies.Remove(lobbyId);
                m_LobbyTexts.Remove(lobbyId);
            }
        }

        /// <summary>
        /// Takes a member out of a lobby file, noting why. When the owner goes, the first remaining
        /// member becomes owner; the file is deleted when nobody is left.
        /// </summary>
        private Result RemoveMember(string lobbyId, string userId, LobbyMemberStatus status, bool byOwner)
        {
            if (lobbyId == null)
            {
                return Result.InvalidParameters;
            }
            using (Service.Lock())
            {
                string text;
                LobbyRecord lobby = Service.ReadLobby(lobbyId, out text);
                MemberRecord member = lobby == null ? null : lobby.FindMember(userId);
                if (member == null)
                {
                    return Result.NotFound;
                }
                if (byOwner && lobby.Owner != Service.LocalUser.Id)
                {
                    return Result.AccessDenied;
                }
                lobby.Members.Remove(member);
                lobby.Departed[userId] = (int)status;
                if (lobby.Owner == userId)
                {
                    lobby.Owner = lobby.Members.Count > 0 ? lobby.Members[0].Id : null;
                }
                Service.WriteLobby(lobby);
            }
            return Result.Success;
        }

        internal List<LobbyRecord> FindLobbies(Dictionary<string, string> parameters, uint maxResults)
        {
            List<LobbyRecord> found = new List<LobbyRecord>();
            string[] files;
            try
            {
                files = Directory.GetFiles(Service.LobbyDir, "*.json");
            }
            catch (IOException)
            {
                return found;
            }
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                LobbyRecord lobby = LocalService.Parse<LobbyRecord>(LocalService.ReadText(file));
                if (lobby == null || lobby.Members.Count == 0 || lobby.Members.Count >= lobby.MaxMembers)
                {
                    continue;
                }
                if (!lobby.Members.Any(m => Service.IsAlive(m.Id)))
                {
                    DeleteIfDead(lobby.Id);
                    continue;
                }
                string value;
                if (parameters.All(p => lobby.Attributes.TryGetValue(p.Key, out value) && value == p.Value))
                {
                    found.Add(lobby);
                    if (found.Count >= maxResults)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        private void DeleteIfDead(string lobbyId)
        {
            using (Service.Lock())
            {
                string text;
                LobbyRecord lobby = Service.ReadLobby(lobbyId, out text);
                if (lobby != null && !lobby.Members.Any(m => Service.IsAlive(m.Id)))
                {
                    LocalService.TryDelete(Service.LobbyPath(lobbyId));
                }
            }
        }

        /// <summary>
        /// Removes members whose process stopped refreshing its heartbeat, as Disconnected.
        /// </summary>
        private void PruneDeadMembers(string lobbyId)
        {
            string text;
            LobbyRecord lobby = Service.ReadLobby(lobbyId, out text);
            if (lobby == null || lobby.Members.All(m => m.Id == Service.LocalUser.Id || Service.IsAlive(m.Id)))
            {
                return;
            }
            using (Service.Lock())
            {
                lobby = Service.ReadLobby(lobbyId, out text);
                if (lobby == null)
                {
                    return;
                }
                foreach (MemberRecord member in lobby.Members.ToList())
                {
                    if (member.Id != Service.LocalUser.Id && !Service.IsAlive(member.Id))
                    {
                        lobby.Members.Remove(member);
                        lobby.Departed[member.Id] = (int)LobbyMemberStatus.Disconnected;
                        if (lobby.Owner == member.Id)
                        {
                            lobby.Owner = lobby.Members.Count > 0 ? lobby.Members[0].Id : null;
                        }
                    }
                }
                Service.WriteLobby(lobby);
            }
        }

        /// <summary>
        /// Leaves every lobby as Disconnected without notifying this user.
        /// </summary>
        internal void ReleaseAll()
        {
            if (!ReferenceEquals(Service.LocalUser, null))
            {
                foreach (string lobbyId in m_Lobbies.Keys.ToList())
                {
                    RemoveMember(lobbyId, Service.LocalUser.Id, LobbyMemberStatus.Disconnected, false);
                }
            }
            m_Lobbies.Clear();
            m_LobbyTexts.Clear();
        }

        internal void Poll()
        {
            long now = LocalService.NowMs();
            if (now < m_NextPoll || m_Lobbies.Count == 0 || ReferenceEquals(Service.LocalUser, null))
            {
                return;
            }
            m_NextPoll = now + PollIntervalMs;
            bool prune = now >= m_NextPrune;
            if (prune)
            {
                m_NextPrune = now + PruneIntervalMs;
            }

            List<Action> notifications = new List<Action>();
            foreach (string lobbyId in m_Lobbies.Keys.ToList())
            {
                if (prune)
                {
                    PruneDeadMembers(lobbyId);
                }
                string text;
                LobbyRecord lobby = Service.ReadLobby(lobbyId, out text);
                if (text == m_LobbyTexts[lobbyId] || (text != null && lobby == null))
                {
                    continue;
                }
                // The states written since the last poll, each with its own notifications.
                foreach (LobbyRecord step in lobby == null ? new List<LobbyRecord>() : lobby.Steps.FindAll(s => s.Revision > m_Lobbies[lobbyId].Revision && s.Revision < lobby.Revision))
                {
                    List<Action> stepNotifications = new List<Action>();
                    Diff(lobbyId, m_Lobbies[lobbyId], step, stepNotifications);
                    if (step.FindMember(Service.LocalUser.Id) == null)
                    {
                        break;
                    }
                    Remember(step, null);
                    stepNotifications.ForEach(n => n());
                    if (!m_Lobbies.ContainsKey(lobbyId))
                    {
                        break;
                    }
                }
                if (!m_Lobbies.ContainsKey(lobbyId))
                {
                    continue;
                }
                Diff(lobbyId, m_Lobbies[lobbyId], lobby, notifications);
                if (lobby == null || lobby.FindMember(Service.LocalUser.Id) == null)
                {
                    Forget(lobbyId);
                }
                else
                {
                    Remember(lobby, text);
                }
            }
            foreach (Action notification in notifications)
            {
                notification();
            }
        }

        private void Diff(string lobbyId, LobbyRecord before, LobbyRecord after, List<Action> notifications)
        {
            string me = Service.LocalUser.Id;
            if (after == null)
            {
                AddStatus(notifications, lobbyId, me, LobbyMemberStatus.Closed);
                return;
            }
            if (after.FindMember(me) == null)
            {
                int reason;
                AddStatus(notifications, lobbyId, me, after.Departed.TryGetValue(me, out reason) ? (LobbyMemberStatus)reason : LobbyMemberStatus.Closed);
                return;
            }
            foreach (MemberRecord member in before.Members)
            {
                if (after.FindMember(member.Id) == null)
                {
                    int reason;
                    AddStatus(notifications, lobbyId, member.Id, after.Departed.TryGetValue(member.Id, out reason) ? (LobbyMemberStatus)reason : LobbyMemberStatus.Left);
                }
            }
            foreach (MemberRecord member in after.Members)
            {
                if (before.FindMember(member.Id) == null)
                {
                    AddStatus(notifications, lobbyId, member.Id, LobbyMemberStatus.Joined);
                }
            }
            if (after.Owner != before.Owner && after.Owner != null)
            {
                AddStatus(notifications, lobbyId, after.Owner, LobbyMemberStatus.Promoted);
            }
            if (after.Owner != before.Owner || after.MaxMembers != before.MaxMembers || !SameAttributes(before.Attributes, after.Attributes))
            {
                foreach (OnLobbyUpdateReceivedCallback handler in m_UpdateHandlers.Values.ToList())
                {
                    notifications.Add(() => handler?.Invoke(new LobbyUpdateReceivedCallbackInfo() { LobbyId = lobbyId }));
                }
            }
            foreach (MemberRecord member in after.Members)
            {
                MemberRecord old = before.FindMember(member.Id);
                if (old == null ? member.Attributes.Count > 0 : !SameAttributes(old.Attributes, member.Attributes))
                {
                    ProductUserId target = new ProductUserId(member.Id);
                    foreach (OnLobbyMemberUpdateReceivedCallback handler in m_MemberUpdateHandlers.Values.ToList())
                    {
                        notifications.Add(() => handler?.Invoke(new LobbyMemberUpdateReceivedCallbackInfo() { LobbyId = lobbyId, TargetUserId = target }));
                    }
                }
            }
        }

        private void AddStatus(List<Action> notifications, string lobbyId, string userId, LobbyMemberStatus status)
        {
            ProductUserId target = new ProductUserId(userId);
            foreach (OnLobbyMemberStatusReceivedCallback handler in m_StatusHandlers.Values.ToList())
            {
                notifications.Add(() => handler?.Invoke(new LobbyMemberStatusReceivedCallbackInfo() { LobbyId = lobbyId, TargetUserId = target, CurrentStatus = status }));
            }
        }

        private static bool SameAttributes(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            string value;
            return a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out value) && value == p.Value);
        }
    }
}
