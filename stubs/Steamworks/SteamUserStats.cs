// Stand-in for Facepunch.Steamworks stats (Steamworks.SteamUserStats, Steamworks.Data.Achievement/Leaderboard): kept per user in a file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>
    /// Stats, achievements and leaderboard scores, kept as on Steam per user between runs: a
    /// user's stats start at 0 and achievements locked. Each user's are in a file of their own in
    /// FOOTSIES_STEAM_DIR (default ~/.footsies/steam), read at SteamClient.Init and written on
    /// every change.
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

        static string FilePath()
        {
            string dir = Environment.GetEnvironmentVariable("FOOTSIES_STEAM_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".footsies", "steam");
            }
            return Path.Combine(dir, SteamClient.SteamId + ".txt");
        }

        // Lines "stat\tname\tvalue", "achievement\tname" and "leaderboard\tname\tscore".
        internal static void Load()
        {
            string path = FilePath();
            lock (stats) lock (unlocked) lock (bestScores)
            {
                stats.Clear();
                unlocked.Clear();
                bestScores.Clear();
                foreach (string[] parts in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('\t')) : Enumerable.Empty<string[]>())
                {
                    if (parts[0] == "stat") stats[Key(parts[1])] = int.Parse(parts[2], CultureInfo.InvariantCulture);
                    else if (parts[0] == "achievement") unlocked.Add(Key(parts[1]));
                    else if (parts[0] == "leaderboard") bestScores[Key(parts[1])] = int.Parse(parts[2], CultureInfo.InvariantCulture);
                }
            }
        }

        internal static void Save()
        {
            string path = FilePath();
            string me = Key("");
            List<string> lines = new List<string>();
            lock (stats) lock (unlocked) lock (bestScores)
            {
                lines.AddRange(stats.Where(p => p.Key.StartsWith(me)).Select(p => "stat\t" + p.Key.Substring(me.Length) + "\t" + p.Value.ToString(CultureInfo.InvariantCulture)));
                lines.AddRange(unlocked.Where(k => k.StartsWith(me)).Select(k => "achievement\t" + k.Substring(me.Length)));
                lines.AddRange(bestScores.Where(p => p.Key.StartsWith(me)).Select(p => "leaderboard\t" + p.Key.Substring(me.Length) + "\t" + p.Value.ToString(CultureInfo.InvariantCulture)));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllLines(tmp, lines);
            File.Move(tmp, path, true);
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

        /// <summary>
        /// The new value is written to the file at once here, while in Facepunch.Steamworks AddStat
        /// only changes the local value until StoreStats sends it to Steam.
        /// </summary>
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
            Save();
            return true;
        }

        /// <summary>
        /// Any non-empty name gives a board here, while Facepunch.Steamworks returns null for a
        /// board that Steam does not find for the app.
        /// </summary>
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

        /// <summary>
        /// The apply argument is ignored here and the unlock is always written to the file at once,
        /// while Facepunch.Steamworks only stores the stats to Steam when apply is true.
        /// </summary>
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
            SteamUserStats.Save();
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
                SteamUserStats.Save();
            }
            return Task.CompletedTask;
        }
    }
}
