using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Platform;
using FootsiesGGPO;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Footsies.Tests
{
    /// <summary>
    /// The rollback-AI stage (VS ARCADE opponent 6; ArcadeTests plays arcade stage 6) through the
    /// player, and the session rules it rests on, run through BattleCoreOnline's own callbacks on
    /// the real GameState.
    /// </summary>
    public class RollbackTests
    {
        // P1 walks in and attacks every fourth half second until done() or about 100 s of play.
        static void Fight(Game game, Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
            {
                Keyboard.current.SetKey(Key.D, i % 4 != 0);
                Keyboard.current.SetKey(Key.Space, i % 4 == 0);
                game.Run("wait 30");
            }
            Keyboard.current.ReleaseAllKeys();
        }

        [Fact]
        public void RollbackerPlaysToTheResultScreenAndARematchStartsAMatchThatStays()
        {
            using Game game = new Game();
            game.Boot();
            // Title → VS CPU → VS ARCADE row, left wraps from SPAMMER to ROLLBACKER, submit.
            game.Run("wait 30", "key RightArrow", "wait 40", "key RightArrow", "wait 40", "key Enter", "wait 20",
                "key DownArrow", "wait 1", "key LeftArrow", "wait 10", "key Enter", "wait 5");
            Assert.Equal((int)GameManager.SceneIndex.Battle, EngineHost.activeSceneIndex);
            Assert.Equal(BattleMode.LocalVsArcadeCPU, GameManager.Instance.battleMode);
            Assert.Equal(5, GameManager.Instance.arcadeModeIndex);

            BattleCore core = UnityEngine.Object.FindObjectOfType<BattleCore>();
            GameState gs = core.online.gs;
            Fight(game, () => gs.currentRoundState == GameState.RoundState.Result);
            Assert.True(gs.isMatchEnd);
            Assert.Same(gs, core.online.gs);
            // Every step was accepted: the AI's late input kept the session inside its prediction window.
            Assert.Equal(core.online.ngs.runFrame, gs.frameNumber);
            Assert.Equal(string.Empty, core.online.ngs.status);
            string winner = gs.fighter1RoundWon > gs.fighter2RoundWon ? "1P" : "2P";
            Assert.Contains($"ResultP1/resultText: \"{winner} WIN\\n{gs.fighter1RoundWon} - {gs.fighter2RoundWon}\"", game.Run("wait 70", "show"));

            // REMATCH: the new match stays while the AI's late inputs roll the session back (the
            // old session would load its saved Result state again).
            Assert.DoesNotContain("ResultP1", game.Run("key Enter", "wait 120", "show"));
            gs = core.online.gs;
            Assert.Equal(1, gs.roundNumber);
            Assert.NotEqual(GameState.RoundState.Result, gs.currentRoundState);
            Assert.Equal(core.online.ngs.runFrame, gs.frameNumber);

            // Leaving the battle closes the session.
            GameManager.Instance.LoadTitleScene();
            game.Run("wait 2");
            Assert.Null(GGPO.Instance.GetLastConfirmedSaveFrame());
        }

        // Scripted inputs that change every few frames (left 1, right 2, attack 4).
        static ulong P1(int frame) { return new ulong[] { 2, 2, 6, 0, 2, 1, 4, 2 }[frame / 7 % 8]; }
        static ulong AI(int frame) { return new ulong[] { 1, 1, 4, 0, 2, 5, 1, 6, 0, 4, 2 }[frame / 5 % 11]; }

        // The straight run: a fresh GameState stepped once per frame with the given inputs, and
        // its bytes after every frame (index 0 before the first).
        static List<byte[]> Straight(int frames, Func<int, ulong> p1, Func<int, ulong> p2)
        {
            GameState gs = new GameState();
            gs.InitRound();
            List<byte[]> states = new List<byte[]> { GameState.ToBytes(gs) };
            for (int f = 0; f < frames; f++)
            {
                gs.Update(new[] { p1(f), p2(f) }, 0);
                states.Add(GameState.ToBytes(gs));
            }
            return states;
        }

        static GGPOPlayer Local(int num)
        {
            return new GGPOPlayer { player_num = num, type = GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL };
        }

        [Fact]
        public void RollbackAISessionMatchesAStraightRunAndStaysInsideThePredictionWindow()
        {
            using Game game = new Game();
            game.Boot();
            BattleCoreOnline online = new BattleCoreOnline();
            GameState gs = new GameState();
            online.Init(gs, new NonGameState());
            online.InitRollbackAISession(new List<GGPOPlayer> { Local(0), Local(1) });

            // As BattleCore steps it: Idle, then the step with the AI's current input, which the
            // session files 8 frames back.
            const int steps = 600;
            for (int r = 0; r < steps; r++)
            {
                online.Idle(1);
                Assert.Equal(GGPOErrorCode.GGPO_OK, online.RunFrameRollbackAI(new[] { P1(r), AI(r) }));
            }
            Assert.Same(gs, online.gs);
            Assert.Equal(steps, gs.frameNumber);
            // The first poll told the game the session runs, after both players were recorded.
            Assert.All(online.ngs.players, p => Assert.Equal(PlayerConnectState.Running, p.state));

            // Frame j got the AI input of step j + 8; the last 8 frames still run on the prediction
            // (the last input received, the one of the final step).
            List<byte[]> straight = Straight(steps, P1, j => AI(Math.Min(j + 8, steps - 1)));
            Assert.Equal(straight[steps], GameState.ToBytes(gs));
            // Without the rollbacks the late inputs would not show: the run on what was predicted
            // at the time (each step repeating the input known then) is a different fight.
            Assert.NotEqual(straight[steps], Straight(steps, P1, j => j < 8 ? 0 : AI(j))[steps]);

            // The confirmed save went through the save callback: the state of that frame with its
            // Fletcher-32; loading it through FromBytes gives back the same bytes.
            Sync.SavedFrame confirmed = GGPO.Instance.GetLastConfirmedSaveFrame();
            Assert.Equal(steps - 9, confirmed.frame);
            Assert.Equal(straight[confirmed.frame], confirmed.buffer);
            Assert.Equal(Helper.CalcFletcher32(confirmed.buffer), confirmed.checksum);
            GameState loaded = new GameState();
            loaded.InitRound();
            GameState.FromBytes(loaded, confirmed.buffer);
            Assert.Equal(confirmed.buffer, GameState.ToBytes(loaded));
            online.EndSession();

            // A player whose input does not come in holds the game under 10 frames ahead of the
            // last confirmed frame; its late input frees the next step.
            online.Init(new GameState(), new NonGameState());
            online.InitRollbackAISession(new List<GGPOPlayer> { Local(0), Local(1) });
            online.Idle(1);
            for (int f = 0; f < 10; f++)
            {
                Assert.Equal(GGPOErrorCode.GGPO_OK, GGPO.Instance.AddLocalInput(0, 2));
                Assert.Equal(GGPOErrorCode.GGPO_OK, GGPO.Instance.SynchronizeInput(new ulong[2], out _));
                Assert.Equal(GGPOErrorCode.GGPO_OK, GGPO.Instance.AdvanceFrame());
            }
            Assert.Equal(GGPOErrorCode.GGPO_ERRORCODE_PREDICTION_THRESHOLD, GGPO.Instance.AddLocalInput(0, 2));
            // Frame 10 needs frame 1 confirmed (9 behind, as the rollback AI runs); frame 0 is not enough.
            for (int f = 0; f < 2; f++)
            {
                Assert.Equal(GGPOErrorCode.GGPO_OK, GGPO.Instance.AddRemoteInput(1, new GameInput(f, 1)));
                online.Idle(1);
                Assert.Equal(f == 0 ? GGPOErrorCode.GGPO_ERRORCODE_PREDICTION_THRESHOLD : GGPOErrorCode.GGPO_OK, GGPO.Instance.AddLocalInput(0, 2));
            }
            online.EndSession();
        }

        [Fact]
        public void SpectatorReplaysTheHostsMatchFromFrameZeroOverTheStandInP2P()
        {
            WithSides(sides =>
            {
                Side host = sides[0], spectator = sides[1];
                // The host plays both players from the keyboard and has one spectator.
                host.Act();
                host.online.InitSession(new List<GGPOPlayer> { Local(0), Local(1),
                    new GGPOPlayer { player_num = 2, type = GGPOPlayerType.GGPO_PLAYERTYPE_SPECTATOR, userId = spectator.id } });
                spectator.Act();
                spectator.online.InitSpectator(host.id);

                Key[][] keys = { new[] { Key.A, Key.D, Key.Space }, new[] { Key.LeftArrow, Key.RightArrow, Key.Enter } };
                List<byte[]> hostStates = new List<byte[]> { GameState.ToBytes(host.online.gs) };
                List<byte[]> spectatorStates = new List<byte[]> { GameState.ToBytes(spectator.online.gs) };
                for (int r = 0; r < 400; r++)
                {
                    if (r < 300)
                    {
                        for (int b = 0; b < 3; b++)
                        {
                            Keyboard.current.SetKey(keys[0][b], (P1(r) & (1ul << b)) != 0);
                            Keyboard.current.SetKey(keys[1][b], (AI(r) & (1ul << b)) != 0);
                        }
                        Game.Frames(1);
                        host.Act();
                        host.online.Idle(1);
                        Assert.Equal(GGPOErrorCode.GGPO_OK, host.online.RunFrame());
                        hostStates.Add(GameState.ToBytes(host.online.gs));
                    }
                    else
                    {
                        host.Act();
                        host.online.Idle(1);
                    }
                    Thread.Sleep(1);
                    spectator.Act();
                    spectator.online.Idle(1);
                    if (spectator.online.RunFrame() == GGPOErrorCode.GGPO_OK)
                    {
                        spectatorStates.Add(GameState.ToBytes(spectator.online.gs));
                    }
                }
                Keyboard.current.ReleaseAllKeys();
                // The spectator ran every frame the host ran, from the first on, with the same
                // result, so it received both players' inputs in order from frame 0 (and the one
                // frame of input the host's delay had already confirmed).
                Assert.Equal(hostStates.Count + (int)GameManager.Instance.onlineInputDelay, spectatorStates.Count);
                Assert.Equal(hostStates, spectatorStates.Take(hostStates.Count));
            }, "Host", "Spectator");
        }

        [Fact]
        public void TwoPeersOverTheStandInP2PRollBackToTheStraightRunOfTheirDelayedInputs()
        {
            WithSides(sides =>
            {
                const int delay = 2;
                GameManager.Instance.onlineInputDelay = delay;
                // Each side plays its own player on the P1 keys (its only local controller).
                sides[0].Act();
                sides[0].online.InitSession(new List<GGPOPlayer> { Local(0), new GGPOPlayer { player_num = 1, type = GGPOPlayerType.GGPO_PLAYERTYPE_REMOTE, userId = sides[1].id } });
                sides[1].Act();
                sides[1].online.InitSession(new List<GGPOPlayer> { new GGPOPlayer { player_num = 0, type = GGPOPlayerType.GGPO_PLAYERTYPE_REMOTE, userId = sides[0].id }, Local(1) });
                Func<int, ulong>[] scripts = { P1, AI };
                Dictionary<int, ulong>[] given = { new Dictionary<int, ulong>(), new Dictionary<int, ulong>() };
                Key[] keys = { Key.A, Key.D, Key.Space };
                int hostRollback = 0;
                const int frames = 300;
                for (int r = 0; r < 600; r++)
                {
                    for (int p = 0; p < 2; p++)
                    {
                        GameState gs = sides[p].online.gs;
                        int frame = gs.frameNumber;
                        // The joiner skips every third step early on, so the host runs ahead on
                        // predictions and rolls back when the late inputs come in.
                        bool step = frame < frames && !(p == 1 && r < 90 && r % 3 == 0);
                        for (int b = 0; b < 3; b++)
                        {
                            Keyboard.current.SetKey(keys[b], step && (scripts[p](frame) & (1ul << b)) != 0);
                        }
                        Game.Frames(1);
                        sides[p].Act();
                        sides[p].online.Idle(1);
                        if (step && sides[p].online.RunFrame() == GGPOErrorCode.GGPO_OK)
                        {
                            given[p][frame + delay] = scripts[p](frame);
                        }
                        GGPO.Instance.GetNetworkStats(1 - p, out GGPONetworkStats stats);
                        hostRollback = p == 0 ? Math.Max(hostRollback, stats.rollback_frames) : hostRollback;
                    }
                    Thread.Sleep(1);
                }
                Keyboard.current.ReleaseAllKeys();

                Assert.True(hostRollback > 0);
                // Both sides end on the straight run of the inputs their sessions took, each input
                // on the frame 2 after the one it was given at (the first two frames have none).
                List<byte[]> straight = Straight(frames, f => given[0].GetValueOrDefault(f), f => given[1].GetValueOrDefault(f));
                Assert.All(sides, side => Assert.Equal(straight[frames], GameState.ToBytes(side.online.gs)));
            }, "Host", "Join");
        }

        // One EOS identity in this process: its own platform and user, EOSManager and GGPO, and the
        // battle's session code. Act() makes it the one the game's singletons answer with.
        sealed class Side
        {
            public readonly PlatformInterface platform = PlatformInterface.Create(new Options());
            public readonly ProductUserId id;
            public readonly BattleCoreOnline online = new BattleCoreOnline();
            readonly EOSManager eos;
            readonly GGPO ggpo;

            public Side(string name)
            {
                ProductUserId user = null;
                ConnectInterface connect = platform.GetConnectInterface();
                connect.CreateDeviceId(new CreateDeviceIdOptions(), null, null);
                connect.Login(new Epic.OnlineServices.Connect.LoginOptions
                {
                    Credentials = new Epic.OnlineServices.Connect.Credentials { Type = ExternalCredentialType.DeviceidAccessToken },
                    UserLoginInfo = new UserLoginInfo { DisplayName = name },
                }, null, info => user = info.LocalUserId);
                platform.Tick();
                id = user;
                GameObject go = new GameObject(name);
                eos = go.AddComponent<EOSManager>();
                eos.enabled = false;
                ggpo = go.AddComponent<GGPO>();
                typeof(EOSManager).GetField("_p2pInterface", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(eos, platform.GetP2PInterface());
                typeof(EOSManager).GetProperty("myUserId").SetValue(eos, id);
                online.Init(new GameState(), new NonGameState());
            }

            public void Act()
            {
                typeof(Singleton<EOSManager>).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, eos);
                typeof(Singleton<GGPO>).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ggpo);
            }
        }

        // A build index with no scene: only the boot scene's managers run and read the keyboard.
        const int EmptyScene = 99;

        // Runs body with one Side per name, on a fresh EOS folder and the empty start scene, and
        // closes them after.
        static void WithSides(Action<Side[]> body, params string[] names)
        {
            string previousDir = Environment.GetEnvironmentVariable("FOOTSIES_EOS_DIR");
            string eosDir = Path.Combine(Path.GetTempPath(), "footsies-rollback-eos-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("FOOTSIES_EOS_DIR", eosDir);
            using Game game = new Game();
            game.Boot(EmptyScene);
            PlatformInterface.Initialize(new InitializeOptions());
            Side[] sides = names.Select(name => new Side(name)).ToArray();
            try
            {
                body(sides);
            }
            finally
            {
                Keyboard.current.ReleaseAllKeys();
                foreach (Side side in sides)
                {
                    side.Act();
                    side.online.EndSession();
                    side.platform.Release();
                }
                Environment.SetEnvironmentVariable("FOOTSIES_EOS_DIR", previousDir);
                Directory.Delete(eosDir, true);
            }
        }
    }
}
