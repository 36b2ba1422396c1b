// Stand-in for Facepunch.Steamworks stats (Steamworks.SteamUserStats, Steamworks.Data.Achievement/Leaderboard): kept in memory for the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>
    /// Stats, achievements and leaderboard scores, held for the life of the process and, as on
    /// Steam, per user: a user's stats start at 0 and achievements locked, and they outlive a
    /// restart of the client.
    /// </summary>
    public static class SteamUserStats
    {
        // The achievements configured for the app on Steam (its stats schema): the game's AchievementType names.
        private static readonly string[] AchievementSchema = { "ACH_ARCADE_CLEAR", "ACH_ARCADE_PERFECT", "ACH_ONLINE_WARRIOR", "ACH_TUTORIAL" };

        // Keyed by "user id/stat name", "user id/achievement" and "user id/board name".
        private static readonly Dictionary<string, int> stats = new Dictionary<string, int>();
        internal static readonly HashSet<string> unlocked = new HashSet<string>();
        internal static readonly Dictionary<string, int> bestScores = new Dictionary<string, int>();

        public static event Action<SteamId, Result> OnUserStatsReceived;

        internal static string Key(string name)
        {
            return SteamClient.SteamId + "/" + name;
        }

        public static IEnumerable<Achievement> Achievements => AchievementSchema.Select(id => new Achievement(id)).ToArray();

        public static bool RequestCurrentStats()
        {
            if (!SteamClient.IsValid)
            {
                return false;
            }
            SteamId me = SteamClient.SteamId;
            SteamClient.Queue(() => OnUserStatsReceived?.Invoke(me, Result.OK));
            return true;
        }

        public static int GetStatInt(string name)
        {
            lock (stats)
            {
                stats.TryGetValue(Key(name), out int value);
                return value;
            }
        }

        public static bool AddStat(string name, int amount = 1)
        {
            if (!SteamClient.IsValid || string.IsNullOrEmpty(name))
            {
                return false;
            }
            lock (stats)
            {
                stats.TryGetValue(Key(name), out int value);
                stats[Key(name)] = value + amount;
            }
            return true;
        }

        public static Task<Leaderboard?> FindLeaderboardAsync(string name)
        {
            if (!SteamClient.IsValid || string.IsNullOrEmpty(name))
            {
                return Task.FromResult<Leaderboard?>(null);
            }
            return Task.FromResult<Leaderboard?>(new Leaderboard(name));
        }
    }
}

namespace Steamworks.Data
{
    public struct Achievement
    {
        internal Achievement(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        public bool State
        {
            get
            {
                lock (SteamUserStats.unlocked)
                {
                    return SteamUserStats.unlocked.Contains(SteamUserStats.Key(Identifier));
                }
            }
        }

        public bool Trigger(bool apply = true)
        {
            if (!SteamClient.IsValid)
            {
                return false;
            }
            lock (SteamUserStats.unlocked)
            {
                SteamUserStats.unlocked.Add(SteamUserStats.Key(Identifier));
            }
            return true;
        }
    }

    public struct Leaderboard
    {
        private readonly string name;

        internal Leaderboard(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Keeps the user's better score on the board (Steam's "keep best" submission).
        /// </summary>
        public Task SubmitScoreAsync(int score)
        {
            if (SteamClient.IsValid && name != null)
            {
                lock (SteamUserStats.bestScores)
                {
                    string key = SteamUserStats.Key(name);
                    if (!SteamUserStats.bestScores.TryGetValue(key, out int best) || score > best)
                    {
                        SteamUserStats.bestScores[key] = score;
                    }
                }
            }
            return Task.CompletedTask;
        }
    }
}
