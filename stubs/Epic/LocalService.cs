// Stand-in for the EOS online service itself: a shared folder (lobbies/, users/) that processes on one machine read and write, plus a loopback UDP socket per logged-in user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace Epic.OnlineServices
{
    internal sealed class UserRecord
    {
        public int Port { get; set; }
        public long Heartbeat { get; set; }
        public string DisplayName { get; set; }
    }

    internal sealed class MemberRecord
    {
        public string Id { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// The content of one lobby file. Departed maps the id of a member who went away to the
    /// LobbyMemberStatus it left with, so the others can tell Left, Kicked and Disconnected apart.
    /// </summary>
    internal sealed class LobbyRecord
    {
        public string Id { get; set; }
        public string BucketId { get; set; }
        public string Owner { get; set; }
        public uint MaxMembers { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        public List<MemberRecord> Members { get; set; } = new List<MemberRecord>();
        public Dictionary<string, int> Departed { get; set; } = new Dictionary<string, int>();
        // Counts the writes; Steps keeps the last few written states (the current one last), so a
        // reader that polls less often than the lobby changes still goes through every state, as
        // EOS delivers every update.
        public int Revision { get; set; }
        public List<LobbyRecord> Steps { get; set; } = new List<LobbyRecord>();

        public MemberRecord FindMember(string id)
        {
            return Members.Find(m => m.Id == id);
        }
    }

    /// <summary>
    /// State of one platform: its pending callbacks, its user and socket, and the file helpers.
    /// Every read-modify-write of a lobby file happens under the folder's lock file; files are
    /// replaced by writing a temporary file and renaming it.
    /// </summary>
    internal sealed class LocalService
    {
        private const long HeartbeatIntervalMs = 1000;
        private const long HeartbeatTimeoutMs = 15000;

        private readonly Queue<Action> m_Pending = new Queue<Action>();
        private ulong m_NextNotificationId = 1;
        // The heartbeat is written from a timer while the user is logged in, whether or not the
        // game ticks, as the service sees a client as present while its process is there. The lock
        // keeps a timer write from bringing the user's file back after Release.
        private readonly object m_HeartbeatLock = new object();
        private Timer m_HeartbeatTimer;

        public readonly string LobbyDir;
        public readonly string UserDir;
        private readonly string m_LockPath;

        public bool DeviceIdCreated;
        public ProductUserId LocalUser;
        public Socket Udp;
        private string m_DisplayName;

        public LocalService()
        {
            string root = Environment.GetEnvironmentVariable("FOOTSIES_EOS_DIR");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "footsies-eos");
            }
            LobbyDir = Path.Combine(root, "lobbies");
            UserDir = Path.Combine(root, "users");
            m_LockPath = Path.Combine(root, "lock");
            Directory.CreateDirectory(LobbyDir);
            Directory.CreateDirectory(UserDir);
        }

        public ulong NextNotificationId()
        {
            return m_NextNotificationId++;
        }

        /// <summary>
        /// Queues a completion for the next Tick. Safe from any thread; the rest of the SDK, like
        /// the real one, expects to be called from the thread that ticks.
        /// </summary>
        public void Post(Action action)
        {
            lock (m_Pending)
            {
                m_Pending.Enqueue(action);
            }
        }

        /// <summary>
        /// Runs the completions queued before this call; ones they queue wait for the next Tick.
        /// </summary>
        public void RunPending()
        {
            Action[] actions;
            lock (m_Pending)
            {
                actions = m_Pending.ToArray();
                m_Pending.Clear();
            }
            foreach (Action action in actions)
            {
                action();
            }
        }

        public bool IsLocalUser(ProductUserId userId)
        {
            return !ReferenceEquals(LocalUser, null) && LocalUser == userId;
        }

        public static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The first login makes this platform's id and binds its UDP socket on 127.0.0.1 with a
        /// port the OS picks; the port is published in users/&lt;id&gt;.json.
        /// </summary>
        public ProductUserId Login(string displayName)
        {
            if (ReferenceEquals(LocalUser, null))
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.ReceiveBufferSize = 1 << 20;
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                Udp = socket;
                LocalUser = new ProductUserId(Guid.NewGuid().ToString("N"));
            }
            m_DisplayName = displayName;
            Heartbeat();
            if (m_HeartbeatTimer == null)
            {
                m_HeartbeatTimer = new Timer(state => Heartbeat(), null, HeartbeatIntervalMs, HeartbeatIntervalMs);
            }
            return LocalUser;
        }

        private void Heartbeat()
        {
            lock (m_HeartbeatLock)
            {
                if (ReferenceEquals(LocalUser, null) || Udp == null)
                {
                    return;
                }
                UserRecord record = new UserRecord()
                {
                    Port = ((IPEndPoint)Udp.LocalEndPoint).Port,
                    Heartbeat = NowMs(),
                    DisplayName = m_DisplayName
                };
                try
                {
                    WriteText(UserPath(LocalUser.Id), JsonSerializer.Serialize(record));
                }
                catch (IOException e)
                {
                    Logging.LoggingInterface.Write(Logging.LogLevel.Warning, "EOS stand-in: heartbeat not written: " + e.Message);
                }
            }
        }

        public UserRecord ReadUser(string userId)
        {
            return Parse<UserRecord>(ReadText(UserPath(userId)));
        }

        public bool IsAlive(string userId)
        {
            UserRecord user = ReadUser(userId);
            return user != null && NowMs() - user.Heartbeat < HeartbeatTimeoutMs;
        }

        public void Release()
        {
            lock (m_HeartbeatLock)
            {
                if (m_HeartbeatTimer != null)
                {
                    m_HeartbeatTimer.Dispose();
                    m_HeartbeatTimer = null;
                }
                if (!ReferenceEquals(LocalUser, null))
                {
                    TryDelete(UserPath(LocalUser.Id));
                }
                if (Udp != null)
                {
                    Udp.Dispose();
                    Udp = null;
                }
            }
            lock (m_Pending)
            {
                m_Pending.Clear();
            }
        }

        private string UserPath(string userId)
        {
            return Path.Combine(UserDir, userId + ".json");
        }

        public string LobbyPath(string lobbyId)
        {
            return Path.Combine(LobbyDir, lobbyId + ".json");
        }

        public LobbyRecord ReadLobby(string lobbyId, out string text)
        {
            text = ReadText(LobbyPath(lobbyId));
            return Parse<LobbyRecord>(text);
        }

        /// <summary>
        /// Writes the lobby, or deletes its file when nobody is left in it. Returns the text written.
        /// </summary>
        public string WriteLobby(LobbyRecord lobby)
        {
            if (lobby.Members.Count == 0)
            {
                TryDelete(LobbyPath(lobby.Id));
                return null;
            }
            List<LobbyRecord> steps = lobby.Steps;
            lobby.Steps = new List<LobbyRecord>();
            lobby.Revision++;
            steps.Add(Parse<LobbyRecord>(JsonSerializer.Serialize(lobby)));
            if (steps.Count > 32)
            {
                steps.RemoveAt(0);
            }
            lobby.Steps = steps;
            string text = JsonSerializer.Serialize(lobby);
            WriteText(LobbyPath(lobby.Id), text);
            return text;
        }

        public static T Parse<T>(string text) where T : class
        {
            if (text == null)
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<T>(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Null when the file does not exist (or cannot be read right now).
        /// </summary>
        public static string ReadText(string path)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    return null;
                }
                catch (IOException)
                {
                    Thread.Sleep(2);
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(2);
                }
            }
            return null;
        }

        public static void WriteText(string path, string text)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, text);
            File.Move(temp, path, true);
        }

        public static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Takes the folder-wide lock (an exclusively opened lock file), retrying for up to 5 s.
        /// Dispose the result to release it.
        /// </summary>
        public IDisposable Lock()
        {
            long deadline = NowMs() + 5000;
            while (true)
            {
                try
                {
                    return new FileStream(m_LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (NowMs() > deadline)
                    {
                        Logging.LoggingInterface.Write(Logging.LogLevel.Warning, "EOS stand-in: lock file busy, going on without it");
                        return new MemoryStream();
                    }
                    Thread.Sleep(1);
                }
            }
        }
    }
}
