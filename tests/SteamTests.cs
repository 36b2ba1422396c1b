/*
 * Checks how the game talks to Steam: the online name, achievements, online match stats and
 * leaderboards, and a run with Steam switched off. Each test sets up a SteamUser, which passes a
 * fresh user name or the off switch through environment variables before the Game boots. The tests
 * read the results back through the SteamUserStats API, a private field read by reflection,
 * PlayerPrefs and the online menu text dump.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Footsies.Tests
{
    // Battles and the lobby are not needed here: where a job is reached only from inside a battle
    // (arcade clear, online result), the test calls the GameManager method the battle code calls.
    public class SteamTests
    {
        // A Steam user of its own for each test (stats live per user in the run's Steam folder), or Steam off.
        sealed class SteamUser : IDisposable
        {
            /// <summary>
            /// A random suffix gives every test its own name, so stats and achievements from other
            /// tests cannot leak in.
            /// </summary>
            public readonly string name = "Gabe" + Guid.NewGuid().ToString("N").Substring(0, 6);

            public SteamUser(bool off = false)
            {
                Environment.SetEnvironmentVariable("FOOTSIES_STEAM_NAME", name);
                // Passing null removes the variable, so the off switch is only present when
                // requested.
                Environment.SetEnvironmentVariable("FOOTSIES_STEAM", off ? "off" : null);
            }

            public void Dispose()
            {
                // Both variables are removed again so later tests boot with the defaults.
                Environment.SetEnvironmentVariable("FOOTSIES_STEAM_NAME", null);
                Environment.SetEnvironmentVariable("FOOTSIES_STEAM", null);
            }
        }

        static string OpenOnlineMenu(Game game)
        {
            game.Run("wait 30");
            // Three steps right from index 0 reach the online entry; the returned dump is taken
            // after Enter has opened it.
            for (int i = 0; i < 3; i++) game.Run("key RightArrow", "wait 40");
            return game.Run("key Enter", "wait 20", "show");
        }

        /// <summary>
        /// Sorting by identifier lets tests compare against a fixed array regardless of unlock
        /// order.
        /// </summary>
        static string[] Unlocked() => SteamUserStats.Achievements.Where(a => a.State).Select(a => a.Identifier).OrderBy(s => s).ToArray();

        static int Board(string name)
        {
            // The scores live in a private static dictionary keyed by the Steam id, a slash and
            // the stat name; a stat never posted makes the lookup throw.
            var scores = (Dictionary<string, int>)typeof(SteamUserStats).GetField("bestScores", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return scores[SteamClient.SteamId + "/" + name];
        }

        [Fact]
        public void SteamNameIsTheOnlineNameAndWinsOverTheSavedOne()
        {
            using SteamUser user = new SteamUser();
            using Game game = new Game();
            game.Boot();
            Assert.Contains("OnlineMenu/PlayerNameInputField [input]: \"" + user.name + "\"", OpenOnlineMenu(game));

            NetworkService.Instance.SetOnlinePlayerName("Other");
            game.Restart();
            Assert.Equal(user.name, PlayerPrefs.GetString(NetworkService.SAVE_ONLINE_NAME, ""));
        }

        [Fact]
        public void TutorialAndArcadeAchievementsReachSteam()
        {
            using SteamUser user = new SteamUser();
            using Game game = new Game();
            game.Boot();
            GameManager gm = GameManager.Instance;
            gm.UnlockAchievement(AchievementType.ACH_TUTORIAL);
            gm.LoadArcadeMode();
            gm.arcadeLostCount = 1;
            // With index 5 and one loss, advancing unlocks the clear achievement but not the
            // perfect one; with zero losses the same step adds perfect.
            gm.arcadeModeIndex = 5;
            gm.AdvanceArcadeMode();
            Assert.Equal(new[] { "ACH_ARCADE_CLEAR", "ACH_TUTORIAL" }, Unlocked());

            gm.arcadeLostCount = 0;
            gm.arcadeModeIndex = 5;
            gm.AdvanceArcadeMode();
            Assert.Contains("ACH_ARCADE_PERFECT", Unlocked());
        }

        [Fact]
        public void OnlineResultsCountInSteamStatsAndLeaderboards()
        {
            using SteamUser user = new SteamUser();
            using Game game = new Game();
            game.Boot();
            GameManager gm = GameManager.Instance;
            gm.LoadOnlineVsScene(BattleMode.OnlineVsJoin);
            // In OnlineVsJoin the call with true counts a match but no win, while the OnlineVsHost
            // tests count a win for the same argument, so the result depends on the loaded mode as
            // well.
            gm.SendStatGameWonOnline(true);
            Assert.Equal((1, 0), (SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_NUM), SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_WIN)));
            Assert.Empty(Unlocked());

            gm.SendStatGameWonOnline(false);
            Assert.Equal((2, 1), (SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_NUM), SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_WIN)));
            // The second call must show the same counts in four places: Steam stats, GameManager
            // fields, PlayerPrefs and the leaderboard best scores.
            Assert.Equal((2, 1), (gm.onlineMatchNum, gm.onlineMatchWins));
            Assert.Equal((2, 1), (PlayerPrefs.GetInt(GameManager.SAVE_ONLINE_MATCH_NUM, 0), PlayerPrefs.GetInt(GameManager.SAVE_ONLINE_MATCH_WINS, 0)));
            Assert.Equal((2, 1), (Board(SteamManager.STAT_ONLINE_MATCH_NUM), Board(SteamManager.STAT_ONLINE_MATCH_WIN)));
            // The online achievement appears only after the second result, not after the first.
            Assert.Equal(new[] { "ACH_ONLINE_WARRIOR" }, Unlocked());
        }

        [Fact]
        public void SteamStatsReplaceTheSavedCountsAtStart()
        {
            using SteamUser user = new SteamUser();
            // The first game is disposed before the second boots, so the second starts with no
            // saved counts and can only get them from the shared Steam user.
            using (Game first = new Game())
            {
                first.Boot();
                GameManager.Instance.LoadOnlineVsScene(BattleMode.OnlineVsHost);
                GameManager.Instance.SendStatGameWonOnline(true);
            }

            // Another machine: nothing saved, the counts come from the user's Steam stats, which the
            // new client reads back.
            using Game game = new Game();
            game.Boot();
            Assert.Equal((1, 1), (GameManager.Instance.onlineMatchNum, GameManager.Instance.onlineMatchWins));
            Assert.Equal(1, PlayerPrefs.GetInt(GameManager.SAVE_ONLINE_MATCH_WINS, 0));
            Assert.Contains("OnlineMenu/TotalWinsText: \"1\"", OpenOnlineMenu(game));

            // A new run of the game (another process) reads them back as well.
            string eos = Path.Combine(Path.GetTempPath(), "footsies-eos-test-" + Guid.NewGuid().ToString("N"));
            using (OnlineTests.Peer next = new OnlineTests.Peer(eos, user.name))
            {
                // The peer repeats the OpenOnlineMenu key sequence itself, since it runs as a
                // separate process.
                Assert.Contains("OnlineMenu/TotalWinsText: \"1\"", next.Run("wait 30", "key RightArrow", "wait 40", "key RightArrow", "wait 40", "key RightArrow", "wait 40", "key Enter", "wait 20", "show"));
            }
            Directory.Delete(eos, true);
        }

        [Fact]
        public void GameRunsWithSteamOffAndCountsLocally()
        {
            using SteamUser user = new SteamUser(off: true);
            using Game game = new Game();
            game.Boot();
            // With the off switch, Steam never initializes and the online name falls back to the
            // fixed default.
            Assert.False(SteamManager.Instance.isInitialized);
            Assert.Contains("OnlineMenu/PlayerNameInputField [input]: \"FOOTSIES_PLAYER\"", OpenOnlineMenu(game));

            GameManager.Instance.UnlockAchievement(AchievementType.ACH_TUTORIAL);
            GameManager.Instance.LoadOnlineVsScene(BattleMode.OnlineVsHost);
            GameManager.Instance.SendStatGameWonOnline(true);
            // The counts survive the restart from local saves only, while the Steam stat stays at
            // 0 and not even the tutorial achievement is unlocked.
            game.Restart();
            Assert.Equal((1, 1), (GameManager.Instance.onlineMatchNum, GameManager.Instance.onlineMatchWins));
            Assert.Equal(0, SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_NUM));
            Assert.Empty(Unlocked());
        }
    }
}
