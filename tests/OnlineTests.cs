using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Footsies.Tests
{
    /// <summary>
    /// VS ONLINE through the EOS stand-in: the jobs one process can show run in this process
    /// (a fresh shared EOS folder per test); the matches run two or three player processes on one
    /// folder.
    /// </summary>
    public class OnlineTests
    {
        // Title → VS ONLINE (fourth carousel entry), which logs in.
        static readonly string[] ToOnlineMenu = { "wait 30", "key RightArrow", "wait 30", "key RightArrow", "wait 30", "key RightArrow", "wait 30", "key Enter" };

        // Online menu → CREATE LOBBY; rulesSteps presses Right on the RULES row; then CREATE.
        static string[] CreateLobby(int rulesSteps)
        {
            List<string> lines = new List<string> { "click CreateLobby", "wait 30", "key DownArrow", "wait 3", "key DownArrow", "wait 3" };
            for (int i = 0; i < rulesSteps; i++) lines.AddRange(new[] { "key RightArrow", "wait 10" });
            lines.AddRange(new[] { "key DownArrow", "wait 3", "key DownArrow", "wait 3", "key Enter" });
            return lines.ToArray();
        }

        static string LobbyId(string show)
        {
            return Regex.Match(show, "LobbyIDText: \"(\\w+)\"").Groups[1].Value;
        }

        // ------------------------------------------------------------------
        // One process: the game in this test, on a fresh EOS folder, paced in real time like the
        // player (the lobby service polls and EOSManager waits on the real clock).
        // ------------------------------------------------------------------

        sealed class OnlineGame : IDisposable
        {
            public readonly Game game = new Game();
            readonly string eos = NewEosDir();

            // Boots on the title and opens VS ONLINE (unless open is false: then the next Enter does).
            public OnlineGame(string steamName = "Al", bool open = true)
            {
                Environment.SetEnvironmentVariable("FOOTSIES_EOS_DIR", eos);
                Environment.SetEnvironmentVariable("FOOTSIES_STEAM_NAME", steamName);
                game.Boot();
                UnityEngine.EngineHost.pacing = true;
                game.Run(ToOnlineMenu[..^1]);
                if (open) game.Run("key Enter");
            }

            public string Run(params string[] lines) => game.Run(lines);

            // A lobby of this player's own, with the RULES row stepped right rulesSteps times.
            public string Create(int rulesSteps = 0, params string[] more)
            {
                game.Run("wait 60");
                game.Run(CreateLobby(rulesSteps));
                game.Run(more);
                return game.Run("wait 90", "show");
            }

            public void Dispose()
            {
                game.Dispose();
                Environment.SetEnvironmentVariable("FOOTSIES_EOS_DIR", null);
                Environment.SetEnvironmentVariable("FOOTSIES_STEAM_NAME", null);
                UnityEngine.EngineHost.pacing = false;
                try { Directory.Delete(eos, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void VsOnlineLogsInAndTheNameFieldSavesAFilteredShortName()
        {
            using OnlineGame online = new OnlineGame("Al", false);
            Assert.Contains("MessageMenu/messageText: \"Logging in...\"", online.Run("key Enter", "show"));
            string menu = online.Run("wait 60", "show");
            Assert.DoesNotContain("Logging in", menu);
            Assert.Contains("OnlineMenu/PlayerNameInputField [input]: \"Al\"", menu);
            Assert.True(NetworkService.Instance.isLoggedIn);

            // PLAYER NAME focuses the field with its text selected: typing replaces it, Backspace
            // deletes in the field (the menu stays), the edit ends with Enter.
            online.Run("click PlayerNameButton", "type Alx", "key Backspace", "type SEXbertoLongSurname12", "key Enter", "wait 5");
            Assert.Equal("AlbertoLongSurn", NetworkService.Instance.onlinePlayerName);
            Assert.Equal("AlbertoLongSurn", UnityEngine.PlayerPrefs.GetString(NetworkService.SAVE_ONLINE_NAME, ""));
            // Escape takes an edit back (and closes the menu).
            online.Run("click PlayerNameButton", "type Zed", "key Escape", "wait 5");
            Assert.Equal("AlbertoLongSurn", NetworkService.Instance.onlinePlayerName);
            online.Run("wait 40", "key Enter");
            string lobby = online.Create();
            Assert.Contains("OnlineLobby/Member1/TextParent/PlayerName: \"AlbertoLongSurn\"", lobby);
        }

        [Fact]
        public void CreatedLobbyShowsItsIdHostRulesAndOwnPanelWithChatOff()
        {
            using OnlineGame online = new OnlineGame("Al");
            // MAX MEMBERS 2 → 4, RULES NONE → FT3, CHAT ON → OFF.
            online.Run("wait 60", "key DownArrow", "wait 5", "key Enter", "wait 30", "key DownArrow", "wait 3",
                "key RightArrow", "wait 10", "key RightArrow", "wait 10", "key DownArrow", "wait 3",
                "key RightArrow", "wait 10", "key RightArrow", "wait 10", "key RightArrow", "wait 10", "key DownArrow", "wait 3",
                "key RightArrow", "wait 10", "key DownArrow", "wait 3", "key Enter");
            Assert.Contains("MessageMenu/messageText: \"Creating lobby...\"", online.Run("wait 2", "show"));
            string lobby = online.Run("wait 90", "show");
            Assert.StartsWith("scene 7", lobby);
            string id = LobbyId(lobby);
            Assert.Matches("^[0-9A-F]{7}$", id);
            Assert.Contains("OnlineLobby/LobbyHostText: \"Al\"", lobby);
            Assert.Contains("OnlineLobby/RulesText: \"FT3\"", lobby);
            Assert.Contains("OnlineLobby/Member1/TextParent/PingLabel: \"PRESS ENTER\"", lobby);
            Assert.Contains("OnlineLobby/Member1/TextParent/HostMember: \"[Windows]\"", lobby);
            Assert.Contains("OnlineLobby/ChatInputField/Placeholder: \"DISABLED\"", lobby);
            Assert.Contains("**<Al>\u00A0entered\"", lobby);
            Assert.Equal(4u, EOSManager.Instance.currentLobby.MaxMembers);
            Assert.Equal(id, EOSManager.Instance.GetShortLobbyId());

            // HIDE masks the id, SHOW brings it back.
            Assert.Contains("OnlineLobby/LobbyIDText: \"******\"", online.Run("click HideButton", "wait 1", "show"));
            Assert.Contains("OnlineLobby/LobbyIDText: \"" + id + "\"", online.Run("click HideButton", "wait 1", "show"));
        }

        [Fact]
        public void JoinByIdFocusesAnEmptyFieldAndReportsAnUnknownId()
        {
            using OnlineGame online = new OnlineGame();
            online.Run("wait 60", "click JoinLobby", "wait 2");
            Assert.Contains("selected: OnlineMenu/JoinLobbyInputField", online.Run("show"));
            online.Run("type 0000000");
            Assert.Contains("MessageMenu/messageText: \"Finding lobby...\"", online.Run("key Enter", "show"));
            string failed = online.Run("wait 60", "show");
            Assert.Contains("MessageMenu/messageText: \"Cannot find lobby\"", failed);
            Assert.StartsWith("scene 1", failed);
            Assert.False(EOSManager.Instance.isLobbyValid);
        }

        [Fact]
        public void QuickMatchWithNoWaitingLobbyCreatesATwoSeatPublicLobby()
        {
            using OnlineGame online = new OnlineGame();
            online.Run("wait 60");
            Assert.Contains("MessageMenu/messageText: \"Finding available lobby...\"", online.Run("key Enter", "show"));
            string lobby = online.Run("wait 120", "show");
            Assert.StartsWith("scene 7", lobby);
            Assert.Contains("OnlineLobby/Member1/TextParent/PlayerName: \"Al\"", lobby);
            Assert.Equal(2u, EOSManager.Instance.currentLobby.MaxMembers);
            Assert.Equal("PUBLIC", EOSManager.Instance.currentLobby.GetData(LobbyDefine.DATA_LOBBY_TYPE));
        }

        [Fact]
        public void HostTakesAStandbySeatMovesToSpectateAndLeavesToTheTitle()
        {
            using OnlineGame online = new OnlineGame();
            online.Create();
            // Enter on the own panel: the player menu, whose MOVE reads STANDBY.
            Assert.Contains("PlayerControlMenu/MoveButton/MoveText: \"STANDBY\"", online.Run("key Enter", "wait 15", "show"));
            string seated = online.Run("key Enter", "wait 40", "show");
            Assert.Contains("OnlineLobby/Standby1Panel/TextParent/PlayerName: \"Al\"", seated);
            Assert.Contains("OnlineLobby/Standby1StatusText: \"STANDBY\"", seated);

            // On a seat Enter opens the ready menu: no READY without an opponent, the input delay
            // stays within 0..9.
            string ready = online.Run("key Enter", "wait 15", "show");
            Assert.Contains("ReadyControlMenu/ReadyButton/ReadyText: \"---\"", ready);
            online.Run("key DownArrow", "wait 3", "key LeftArrow", "wait 15", "key LeftArrow", "wait 15");
            Assert.Equal(0u, GameManager.Instance.onlineInputDelay);
            for (int i = 0; i < 11; i++) online.Run("key RightArrow", "wait 15");
            Assert.Contains("ReadyControlMenu/InputDelayButton/InputDelayText: \"9\"", online.Run("show"));

            // MOVE on the ready menu asks to spectate: the seat empties.
            string spectating = online.Run("key DownArrow", "wait 3", "key Enter", "wait 40", "show");
            Assert.DoesNotContain("Standby1Panel/TextParent/PlayerName", spectating);
            Assert.DoesNotContain("ReadyControlMenu", spectating);

            // LEAVE (the last entry of the player menu) goes back to the title and out of the lobby.
            online.Run("key Enter", "wait 15", "key DownArrow", "wait 3", "key DownArrow", "wait 3", "key DownArrow", "wait 3");
            Assert.StartsWith("scene 1", online.Run("key Enter", "wait 60", "show"));
            Assert.False(EOSManager.Instance.isLobbyValid);
        }

        [Fact]
        public void LobbyChatKeepsTheOrderOfQuickMessagesAndDropsBannedWords()
        {
            using OnlineGame online = new OnlineGame();
            online.Create();
            // Enter on the empty focused field is swallowed: no member menu, nothing sent.
            string empty = online.Run("click ChatInputField", "key Enter", "wait 5", "show");
            Assert.DoesNotContain("PlayerControlMenu", empty);
            Assert.Contains("selected: OnlineLobby/ChatInputField", empty);
            online.Run("click ChatInputField", "type one", "key Enter", "type twoSEX", "key Enter", "type three", "key Enter");
            string chat = online.Run("wait 90", "show");
            Assert.Contains("\\n[Al]one\\n[Al]two\\n[Al]three\"", chat);
        }

        // ------------------------------------------------------------------
        // Two player processes on one EOS folder.
        // ------------------------------------------------------------------

        /// <summary>
        /// One `dotnet Player.dll` process (built beside this test assembly) with its own prefs
        /// file and Steam name and the shared EOS folder. Run sends commands and returns what they
        /// printed; an unknown command ends each batch, as its echo marks the end of the output.
        /// </summary>
        internal sealed class Peer : IDisposable
        {
            readonly Process process;
            readonly string prefs = Path.Combine(Path.GetTempPath(), "footsies-online-" + Guid.NewGuid().ToString("N") + ".txt");
            readonly BlockingQueue lines = new BlockingQueue();
            int batch;
            bool disposed;

            public Peer(string eosDir, string name)
            {
                ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\"")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WorkingDirectory = AppContext.BaseDirectory,
                };
                info.Environment["FOOTSIES_EOS_DIR"] = eosDir;
                info.Environment["FOOTSIES_PREFS"] = prefs;
                info.Environment["FOOTSIES_STEAM_NAME"] = name;
                process = Process.Start(info);
                process.OutputDataReceived += (s, e) => lines.Add(e.Data);
                process.ErrorDataReceived += (s, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public void Send(params string[] commands)
            {
                foreach (string command in commands) process.StandardInput.WriteLine(command);
                process.StandardInput.WriteLine("end" + ++batch);
                process.StandardInput.Flush();
            }

            // The output of the last Send, up to its end marker (at most 60 s).
            public string Read()
            {
                StringBuilder text = new StringBuilder();
                DateTime limit = DateTime.UtcNow.AddSeconds(60);
                while (true)
                {
                    string line = lines.Take(limit);
                    if (line == null) throw new TimeoutException("player process gave no answer:\n" + text);
                    if (line.EndsWith("end" + batch)) return text.ToString();
                    text.AppendLine(line);
                }
            }

            public string Run(params string[] commands)
            {
                Send(commands);
                return Read();
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                try
                {
                    process.StandardInput.WriteLine("quit");
                    process.StandardInput.Close();
                    if (!process.WaitForExit(10000)) process.Kill(true);
                }
                catch (Exception)
                {
                    if (!process.HasExited) process.Kill(true);
                }
                process.Dispose();
                File.Delete(prefs);
            }
        }

        sealed class BlockingQueue
        {
            readonly Queue<string> queue = new Queue<string>();

            public void Add(string line)
            {
                lock (queue)
                {
                    queue.Enqueue(line);
                    Monitor.PulseAll(queue);
                }
            }

            public string Take(DateTime limit)
            {
                lock (queue)
                {
                    while (queue.Count == 0)
                    {
                        TimeSpan left = limit - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero) return null;
                        Monitor.Wait(queue, left);
                    }
                    return queue.Dequeue() ?? "";
                }
            }
        }

        // Both processes run the same commands at the same time; returns (a's output, b's output).
        static (string, string) Both(Peer a, Peer b, params string[] commands)
        {
            a.Send(commands);
            b.Send(commands);
            return (a.Read(), b.Read());
        }

        static string NewEosDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "footsies-eos-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string[] All(Peer[] peers, params string[] commands)
        {
            foreach (Peer peer in peers) peer.Send(commands);
            return peers.Select(p => p.Read()).ToArray();
        }

        [Fact]
        public void AFoundLobbyWithASpectatorSurvivesAPlayerQuittingMidBattleAndTheHostKicks()
        {
            string eos = NewEosDir();
            try
            {
                using Peer alice = new Peer(eos, "Alice");
                using Peer bob = new Peer(eos, "Bob");
                using Peer carol = new Peer(eos, "Carol");
                Peer[] all = { alice, bob, carol };
                All(all, ToOnlineMenu);
                All(all, "wait 60");

                // Alice: a three-seat lobby. Bob finds it in the list and joins; Carol joins by id.
                string id = LobbyId(alice.Run("click CreateLobby", "wait 30", "key DownArrow", "wait 3", "key RightArrow", "wait 10",
                    "key DownArrow", "wait 3", "key DownArrow", "wait 3", "key DownArrow", "wait 3", "key Enter", "wait 90", "show"));
                alice.Send("wait 60");
                string found = bob.Run("click FindLobbyButton", "wait 30", "show");
                alice.Read();
                Assert.Contains("FindLobbyMenu/TitleText: \"AVAILABLE LOBBY[1]\"", found);
                Assert.Contains("FindLobbyMenu/JoinLobby1Text: \"JOIN Alice (1/3) \"", found);
                Assert.Contains("FindLobbyMenu/JoinLobby2Text: \"---\"", found);
                bob.Send("click JoinLobby1Button");
                bob.Read();
                All(new[] { alice, bob }, "wait 90");
                carol.Run("click JoinLobbyInputField", "type " + id, "key Enter", "wait 10");
                string[] screens = All(all, "wait 120", "show");
                Assert.All(screens, screen => Assert.Contains("OnlineLobby/Member3/TextParent/PlayerName: \"Carol\"", screen));
                Assert.Contains("**<Bob>\u00A0entered\\n**<Carol>\u00A0entered\"", screens[2]);

                // Alice and Bob sit and get ready; Carol stays off the seats and watches.
                alice.Run("key Enter", "wait 15", "key Enter", "wait 60");
                bob.Run("key Enter", "wait 15", "key Enter");
                All(all, "wait 90");
                alice.Send("click Member1");
                bob.Send("click Member2");
                alice.Read();
                bob.Read();
                All(all, "wait 20");
                All(all, "key Enter", "wait 60");
                screens = All(all, "wait 240", "show");
                Assert.All(screens, screen => Assert.StartsWith("scene 2", screen));

                // F7 opens the battle chat; Bob's line comes back through the lobby.
                bob.Run("key F7", "wait 5", "click ChatInputField", "type gg", "key Enter");
                screens = All(all, "wait 60", "show");
                Assert.Contains("ChatWindow/ChatText: \"", screens[1]);
                Assert.Contains("**Battle\u00A0begins\\n[Bob]gg\"", screens[1]);

                // Bob quits: the battle ends as disconnected for Alice, and Carol's spectator
                // session times out; both are back in the lobby.
                bob.Dispose();
                screens = All(new[] { alice, carol }, "wait 720", "show");
                Assert.All(screens, screen =>
                {
                    Assert.StartsWith("scene 7", screen);
                    Assert.Contains("[Bob]gg\\n**<Bob>\u00A0disconnected\\n**Battle\u00A0ended\"", screen);
                    Assert.DoesNotContain("PlayerName: \"Bob\"", screen);
                });

                // The host kicks Carol (her panel, then KICK): Carol is back on the title.
                Assert.Contains("PlayerControlMenu/KickButton/KickText: \"KICK (Carol)\"", alice.Run("click Member2", "wait 15", "show"));
                alice.Send("key DownArrow", "wait 3", "key Enter", "wait 60");
                carol.Send("wait 60", "show");
                alice.Read();
                Assert.StartsWith("scene 1", carol.Read());
                Assert.DoesNotContain("PlayerName: \"Carol\"", alice.Run("wait 30", "show"));
            }
            finally
            {
                Directory.Delete(eos, true);
            }
        }

        [Fact]
        public void QuickMatchJoinsTheLobbyAnotherPlayerIsWaitingIn()
        {
            string eos = NewEosDir();
            try
            {
                using Peer alice = new Peer(eos, "Alice");
                using Peer bob = new Peer(eos, "Bob");
                Both(alice, bob, ToOnlineMenu);
                Both(alice, bob, "wait 60");
                alice.Send("key Enter", "wait 90");
                bob.Send("wait 90");
                alice.Read();
                bob.Read();
                bob.Send("key Enter", "wait 2", "show");
                alice.Send("wait 2");
                Assert.Contains("MessageMenu/messageText: \"Finding available lobby...\"", bob.Read());
                alice.Read();
                (string a, string b) = Both(alice, bob, "wait 150", "show");
                Assert.Equal(LobbyId(a), LobbyId(b));
                foreach (string screen in new[] { a, b })
                {
                    Assert.StartsWith("scene 7", screen);
                    Assert.Contains("OnlineLobby/Member2/TextParent/PlayerName: \"Bob\"", screen);
                    Assert.Contains("OnlineLobby/LobbyHostText: \"Alice\"", screen);
                }
            }
            finally
            {
                Directory.Delete(eos, true);
            }
        }

        [Fact]
        public void TwoProcessesPlayAFirstToOneMatchAndComeBackToTheLobby()
        {
            string eos = NewEosDir();
            try
            {
                using Peer alice = new Peer(eos, "Alice");
                using Peer bob = new Peer(eos, "Bob");
                Both(alice, bob, ToOnlineMenu);
                Both(alice, bob, "wait 60");

                // Alice creates a first-to-1 lobby; Bob joins it by its id.
                string lobby = alice.Run(CreateLobby(1).Concat(new[] { "wait 90", "show" }).ToArray());
                Assert.Contains("scene 7", lobby);
                Assert.Contains("OnlineLobby/RulesText: \"FT1\"", lobby);
                string id = LobbyId(lobby);
                Assert.Equal(7, id.Length);
                // Alice waits 20 s for a command, longer than the service's heartbeat timeout.
                Thread.Sleep(20000);
                bob.Run("click JoinLobbyInputField", "type " + id, "key Enter", "wait 10");
                (string a, string b) = Both(alice, bob, "wait 150", "show");
                foreach (string screen in new[] { a, b })
                {
                    Assert.Contains("scene 7", screen);
                    Assert.Contains("OnlineLobby/Member1/TextParent/PlayerName: \"Alice\"", screen);
                    Assert.Contains("OnlineLobby/Member2/TextParent/PlayerName: \"Bob\"", screen);
                    Assert.Contains("OnlineLobby/LobbyHostText: \"Alice\"", screen);
                    Assert.Contains("LobbyIDText: \"" + id + "\"", screen);
                }

                // Alice and then Bob take a standby seat (Enter opens their own panel's menu,
                // Enter on STANDBY asks the host); the host fills slot 1, then slot 2.
                alice.Run("key Enter", "wait 15", "key Enter", "wait 60");
                bob.Run("key Enter", "wait 15", "key Enter");
                (a, b) = Both(alice, bob, "wait 90", "show");
                foreach (string screen in new[] { a, b })
                {
                    Assert.Contains("Standby1Panel/TextParent/PlayerName: \"Alice\"", screen);
                    Assert.Contains("Standby2Panel/TextParent/PlayerName: \"Bob\"", screen);
                    Assert.Contains("OnlineLobby/Standby2StatusText: \"STANDBY\"", screen);
                }

                // Enter on the own seat opens the ready menu, Escape closes it. An Enter typed after
                // a pause opens it again: its frame takes a frame's time, not the pause, so the
                // same press does not ready.
                Both(alice, bob, "key Enter", "wait 15", "key Escape", "wait 30");
                Thread.Sleep(1000);
                (a, b) = Both(alice, bob, "key Enter", "wait 15", "show");
                Assert.Contains("ReadyControlMenu/ReadyButton/ReadyText: \"READY\"", a);
                Assert.Contains("ReadyControlMenu/ReadyButton/ReadyText: \"READY\"", b);
                Both(alice, bob, "key Escape", "wait 30");

                // Chat from the member and then from the host reaches both in that order.
                bob.Run("click ChatInputField", "type hello", "key Enter", "wait 30");
                alice.Run("click ChatInputField", "type hi bob", "key Enter");
                (a, b) = Both(alice, bob, "wait 60", "show");
                foreach (string screen in new[] { a, b })
                {
                    Assert.Matches("ChatText: \".*\\[Bob\\]hello\\\\n\\[Alice\\]hi\u00A0bob\"", screen);
                }

                // Both ready (Enter on the own panel opens READY); the countdown starts the battle.
                alice.Send("click Member1");
                bob.Send("click Member2");
                alice.Read();
                bob.Read();
                (a, b) = Both(alice, bob, "wait 20", "show");
                Assert.Contains("ReadyControlMenu/ReadyButton/ReadyText: \"READY\"", a);
                Assert.Contains("ReadyControlMenu/ReadyButton/ReadyText: \"READY\"", b);
                (a, b) = Both(alice, bob, "key Enter", "wait 60", "show");
                Assert.Contains("OnlineLobby/Standby1StatusText: \"READY\"", b);
                Assert.Contains("OnlineLobby/Standby2StatusText: \"READY\"", a);
                (a, b) = Both(alice, bob, "wait 240", "show");
                Assert.StartsWith("scene 2", a);
                Assert.StartsWith("scene 2", b);

                // Alice (player 1) walks in and cancels a hit into a special until she has won.
                for (int i = 0; i < 12 && !a.StartsWith("scene 7"); i++)
                {
                    alice.Send("key D 30", "key Space 1", "wait 10", "key Space 30", "wait 60", "show");
                    bob.Send("wait 131");
                    a = alice.Read();
                    bob.Read();
                }
                (a, b) = Both(alice, bob, "wait 120", "show");
                foreach (string screen in new[] { a, b })
                {
                    Assert.StartsWith("scene 7", screen);
                    // Alice's total wins went up; first-to-1 reached, so the host emptied Bob's seat.
                    Assert.Contains("OnlineLobby/Member1/TextParent/WinText: \"1\"", screen);
                    Assert.Contains("OnlineLobby/Member2/TextParent/WinText: \"0\"", screen);
                    Assert.Contains("Standby1Panel/TextParent/WinText: \"1\"", screen);
                    Assert.DoesNotContain("Standby2Panel/TextParent/PlayerName", screen);
                    Assert.Matches("ChatText: \".*\\*\\*Battle\u00A0begins\\\\n\\*\\*Battle\u00A0ended\"", screen);
                }

                // Bob sits again and both get ready; Bob quits during the countdown, which is
                // dropped, so Alice's lobby takes her chat again.
                bob.Run("key Enter", "wait 15", "key Enter");
                Both(alice, bob, "wait 90");
                alice.Send("click Member1");
                bob.Send("click Member2");
                alice.Read();
                bob.Read();
                Both(alice, bob, "wait 20");
                (a, b) = Both(alice, bob, "key Enter", "wait 60", "show");
                Assert.Contains("OnlineLobby/Standby1StatusText: \"READY\"", a);
                Assert.Contains("OnlineLobby/Standby2StatusText: \"READY\"", a);
                bob.Dispose();
                Assert.Contains("\\n[Alice]hi\"", alice.Run("wait 240", "click ChatInputField", "type hi", "key Enter", "wait 60", "show"));
            }
            finally
            {
                Directory.Delete(eos, true);
            }
        }
    }
}
