// Stand-in for the Steam client as seen through Facepunch.Steamworks (Steamworks.SteamClient): one local user, callbacks queued in memory.
using System;
using System.Collections.Generic;
using System.Text;

namespace Steamworks
{
    /// <summary>
    /// A running Steam client with one local user. The user's name comes from FOOTSIES_STEAM_NAME
    /// (default: the login name); FOOTSIES_STEAM=off behaves as if Steam were not running, so
    /// Init throws like the real library does.
    /// </summary>
    public static class SteamClient
    {
        // First SteamID64 of an individual account in the public universe; the account id is added to it.
        private const ulong IndividualAccountBase = 76561197960265728UL;

        private static bool initialized;
        private static readonly Queue<Action> pendingCallbacks = new Queue<Action>();

        public static string Name
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("FOOTSIES_STEAM_NAME");
                return string.IsNullOrEmpty(name) ? Environment.UserName : name;
            }
        }

        public static SteamId SteamId
        {
            get
            {
                // Stable FNV-1a hash of the name as the 32-bit account id, so the same name gives the same id in every process.
                uint hash = 2166136261;
                foreach (byte b in Encoding.UTF8.GetBytes(Name))
                {
                    hash = (hash ^ b) * 16777619;
                }
                return new SteamId { Value = IndividualAccountBase + hash };
            }
        }

        internal static bool IsValid => initialized;

        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            if (initialized)
            {
                throw new Exception("The Steam client is already initialised.");
            }
            if (string.Equals(Environment.GetEnvironmentVariable("FOOTSIES_STEAM"), "off", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("The Steam client is not running (FOOTSIES_STEAM=off).");
            }
            initialized = true;
            SteamUserStats.Load();
        }

        /// <summary>
        /// Delivers the callbacks queued since the last call (events of SteamMatchmaking and SteamUserStats).
        /// </summary>
        public static void RunCallbacks()
        {
            if (!initialized)
            {
                return;
            }

            while (true)
            {
                Action callback;
                lock (pendingCallbacks)
                {
                    if (pendingCallbacks.Count == 0)
                    {
                        return;
                    }
                    callback = pendingCallbacks.Dequeue();
                }
                callback();
            }
        }

        public static void Shutdown()
        {
            initialized = false;
            lock (pendingCallbacks)
            {
                pendingCallbacks.Clear();
            }
        }

        internal static void Queue(Action callback)
        {
            if (!initialized || callback == null)
            {
                return;
            }
            lock (pendingCallbacks)
            {
                pendingCallbacks.Enqueue(callback);
            }
        }
    }
}
