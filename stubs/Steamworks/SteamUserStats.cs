// Stand-in for Facepunch.Steamworks stats (Steamworks.SteamUserStats, Steamworks.Data.Achievement/Leaderboard/LeaderboardUpdate): kept in memory for the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>
    /// The local user's stats, achievements and leaderboard scores, held for the life of the
    /// process. Stats start at 0; achievements start locked.
    /// </summary>
    public static class SteamUserStats
    {
        // The achievements configured for the app on Steam (its stats schema): the game's AchievementType names.
        private static readonly string[] AchievementSchema = { "ACH_ARCADE_CLEAR", "ACH_ARCADE_PERFECT", "ACH_ONLINE_WARRIOR", "ACH_TUTORIAL" };

        internal static readonly Dictionary<string, int> stats = new Dictionary<string, int>();
        internal static readonly HashSet<string> unlockedAchievements = new HashSet<string>();
        // Leaderboard name -> the local user's best score, or null before the first submission.
        internal static readonly Dictionary<string, int?> leaderboards = new Dictionary<string, int?>();

        public static event Action<SteamId, Result> OnUserStatsReceived;

        public static IEnumerable<Achievement> Achievements
        {
            get
            {
                return AchievementSchema.Select(id => new Achievement(id)).ToArray();
            }
        }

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
                int value;
                stats.TryGetValue(name, out value);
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
                int value;
                stats.TryGetValue(name, out value);
                stats[name] = value + amount;
            }
            return true;
        }

        /// <summary>
        /// Finds the board with this name, creating it (empty) when it doesn't exist yet.
        /// </summary>
        public static Task<Leaderboard?> FindLeaderboardAsync(string name)
        {
            if (!SteamClient.IsValid || string.IsNullOrEmpty(name))
            {
                return Task.FromResult<Leaderboard?>(null);
            }
            lock (leaderboards)
            {
                if (!leaderboards.ContainsKey(name))
                {
                    leaderboards[name] = null;
                }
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
                lock (SteamUserStats.unlockedAchievements)
                {
                    return SteamUserStats.unlockedAchievements.Contains(Identifier);
                }
            }
        }

        public bool Trigger(bool apply = true)
        {
            if (!SteamClient.IsValid)
            {
                return false;
            }
            lock (SteamUserStats.unlockedAchievements)
            {
                SteamUserStats.unlockedAchievements.Add(Identifier);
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
        /// Keeps the better of the stored and the new score. The local user is the only entry on
        /// the board, so its global rank is 1 once it has a score (0 means no entry, as in Steam).
        /// </summary>
        public Task<LeaderboardUpdate?> SubmitScoreAsync(int score, int[] details = null)
        {
            if (!SteamClient.IsValid || name == null)
            {
                return Task.FromResult<LeaderboardUpdate?>(null);
            }

            int? best;
            lock (SteamUserStats.leaderboards)
            {
                SteamUserStats.leaderboards.TryGetValue(name, out best);
                bool changed = !best.HasValue || score > best.Value;
                if (changed)
                {
                    SteamUserStats.leaderboards[name] = score;
                }
                LeaderboardUpdate update = new LeaderboardUpdate
                {
                    Score = score,
                    Changed = changed,
                    OldGlobalRank = best.HasValue ? 1 : 0,
                    NewGlobalRank = 1,
                };
                return Task.FromResult<LeaderboardUpdate?>(update);
            }
        }
    }

    public struct LeaderboardUpdate
    {
        public int Score;
        public bool Changed;
        public int NewGlobalRank;
        public int OldGlobalRank;
    }
}
