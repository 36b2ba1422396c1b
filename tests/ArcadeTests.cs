/*
 * Plays the game end to end through Game's scripted "wait", "key" and "show" commands, checking
 * the arcade ladder, versus-arcade, survival and arcade-survival modes by the active scene index,
 * GameManager's counters, saved PlayerPrefs and the "show" dump of visible UI text. The static
 * properties look up the current BattleCore, its GameState and its AI anew on every read.
 * VersusCPU and StartStage walk the menus into a battle, and Decide forces each round's winner
 * until the result screen. The last test runs a bare GameState with KickAndCancel's raw inputs,
 * restores saved bytes and replays the same frames, checking that cancel and KO statistics are
 * counted once.
 */
using System;
using System.Linq;
using FootsiesPlayer;
using UnityEngine;
using Xunit;

namespace Footsies.Tests
{
    public class ArcadeTests
    {
        /// <summary>
        /// Evaluated on every access, so after a scene change it returns the BattleCore found then,
        /// not one from an earlier scene.
        /// </summary>
        static BattleCore Core => UnityEngine.Object.FindObjectOfType<BattleCore>();
        // The rollback-AI stage plays on its session's GameState.
        static GameState State => Core.online.gs ?? (GameState)Scene.Get(Core, "LocalGameState");
        /// <summary>
        /// Read through Scene.Get by the name "battleAI", so tests can check which AI class the
        /// stage installed.
        /// </summary>
        static object AI => Scene.Get(Core, "battleAI");
        /// <summary>
        /// Compared with GameManager.SceneIndex values cast to int.
        /// </summary>
        static int SceneIndex => EngineHost.activeSceneIndex;

        // Title → VS CPU sub-menu, down to the row (0 VS CPU, 1 VS ARCADE, 2 SURVIVAL, 3 ARCADE
        // SURVIVAL), then the extra keys (e.g. the opponent arrows) and submit.
        static Game VersusCPU(int row, Action prefs = null, params string[] keys)
        {
            Game game = new Game();
            // Runs before Boot, so values written here, such as a saved high score, are already in
            // PlayerPrefs when the game starts.
            prefs?.Invoke();
            game.Boot();
            // The two RightArrows turn the title carousel to VS CPU, as in BattleTests' Battle(2),
            // and each wait lets a menu transition finish before the next key.
            game.Run("wait 30", "key RightArrow", "wait 40", "key RightArrow", "wait 40", "key Enter", "wait 20");
            // Each DownArrow moves one row, so row 0 presses none and row 3 presses three.
            for (int i = 0; i < row; i++) game.Run("key DownArrow", "wait 1");
            foreach (string key in keys) game.Run("key " + key, "wait 10");
            game.Run("key Enter", "wait 5");
            // A menu walk that ends anywhere but the battle fails here, not later inside Decide.
            Assert.Equal((int)GameManager.SceneIndex.Battle, SceneIndex);
            return game;
        }

        // Plays the battle to its result screen: each round the listed side wins (true = P1), the
        // other side being KO'd in the fight by the drills' own RequestHitConfirmDead, asked on
        // every fight frame (a rollback may undo one). Then lets the result screen's input delay pass.
        static void Decide(Game game, params bool[] p1Wins)
        {
            // Captured once, because rounds and their counters are reset inside the same GameState
            // across a match.
            GameState gs = State;
            // The 5000-frame cap ends the loop on a match that never reaches Result, so the
            // assertion below fails instead of the test hanging.
            for (int f = 0; f < 5000 && gs.currentRoundState != GameState.RoundState.Result; f++)
            {
                // The round number picks the winner: with { false, true, false, false } round 2
                // reads p1Wins[1] = true, so fighter2 is KO'd.
                if (gs.currentRoundState == GameState.RoundState.Fight)
                {
                    (p1Wins[gs.roundNumber - 1] ? gs.fighter2 : gs.fighter1).RequestHitConfirmDead();
                }
                Game.Frames(1);
            }
            Assert.Equal(GameState.RoundState.Result, gs.currentRoundState);
            // The array must list exactly the rounds played: { false, true, false, false } is four
            // rounds that P2 takes 3 - 1.
            Assert.Equal(p1Wins.Length, gs.roundNumber);
            game.Run("wait 61");
        }

        /// <summary>
        /// Three straight rounds end a match 3 - 0, since the result screen follows the third win.
        /// </summary>
        static readonly bool[] Win = { true, true, true };
        static readonly bool[] Lose = { false, false, false };

        [Fact]
        public void ArcadeFromTheMenuShowsTheIntroFightsLosesContinuesAndWinsToTheNextStage()
        {
            using Game game = new Game();
            game.Boot();
            // With the carousel unturned, Enter on the title starts the arcade, and the dump
            // reports scene 8, the intro screen checked as BattleIntro below.
            string intro = game.Run("wait 30", "key Enter", "wait 20", "show");
            Assert.Contains("scene 8", intro);
            Assert.Contains("BattleIntro/textP2: \"SPAMMER\"", intro);
            Assert.Contains("BattleIntro/imageP2 <spriteSpammer>", intro);
            Assert.Contains("BattleIntro/textRound: \"ROUND 1\"", intro);
            Assert.Contains("BattleIntro/textTimeNow: \"00:00:00\"", intro);
            Assert.Contains("BattleIntro/textTimeBest: \"99:99:99\"", intro);
            // Submit counts only after two seconds.
            game.Run("key Enter", "wait 2");
            // That first Enter came inside the delay and was ignored, so the intro is still
            // showing.
            Assert.Equal((int)GameManager.SceneIndex.BattleIntro, SceneIndex);
            game.Run("wait 100", "key Enter", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Battle, SceneIndex);
            Assert.IsType<ArcadeSpammerAI>(AI);

            // P1 stands still and the Spammer wins the match in a real fight; the clock ran
            // (P1 was KO'd, so it kept running after each KO).
            GameState gs = State;
            for (int f = 0; f < 6000 && gs.currentRoundState != GameState.RoundState.Result; f++) Game.Frames(1);
            // Only the Spammer acts, so P2 takes all three rounds.
            Assert.Equal(3u, gs.fighter2RoundWon);
            Assert.Equal(1, GameManager.Instance.arcadeLostCount);
            float time = GameManager.Instance.timeAttackTime;
            Assert.True(time > 10f);
            string result = game.Run("wait 61", "show");
            Assert.Contains("ResultP1/resultText: \"2P WIN\\n0 - 3\"", result);
            Assert.Contains("ResultP1/rematchButton/Label: \"CONTINUE\"", result);
            // Unchanged across the 61-frame wait, so the clock is stopped on the result screen.
            Assert.Equal(time, GameManager.Instance.timeAttackTime);

            // CONTINUE: the same stage again, from 0 - 0.
            game.Run("key Enter", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Battle, SceneIndex);
            // Read on the GameState captured before CONTINUE, so that object is reset in place,
            // and arcadeModeIndex 0 shows the stage did not advance.
            Assert.Equal(0u, gs.fighter2RoundWon);
            Assert.Equal(0, GameManager.Instance.arcadeModeIndex);

            Decide(game, Win);
            Assert.Contains("ResultP1/rematchButton/Label: \"NEXT\"", game.Run("show"));
            // A won match leaves the loss count where the earlier defeat put it.
            Assert.Equal(1, GameManager.Instance.arcadeLostCount);
            string next = game.Run("key Enter", "wait 2", "show");
            Assert.Contains("scene 8", next);
            Assert.Contains("BattleIntro/textP2: \"BLOCKER\"", next);
            Assert.Contains("BattleIntro/textRound: \"ROUND 2\"", next);
            // The clock is carried into the next stage's intro instead of showing zero.
            Assert.DoesNotContain("BattleIntro/textTimeNow: \"00:00:00\"", next);
        }

        // From an intro screen, submit after two seconds into the stage's battle.
        static void StartStage(Game game)
        {
            game.Run("wait 121", "key Enter", "wait 2");
            // Fails if the intro did not yet accept the submit.
            Assert.Equal((int)GameManager.SceneIndex.Battle, SceneIndex);
        }

        [Fact]
        public void ArcadeLadderPlaysEachStageAIThenClearsSavesTheBestTimeAndAPerfectClearOpensTheSecretStage()
        {
            using Game game = new Game();
            game.Boot();
            game.Run("wait 5");
            GameManager gm = GameManager.Instance;
            // Starts the ladder directly instead of walking the title menu.
            gm.LoadArcadeMode();
            game.Run("wait 2");
            // Indexed by stage - 1; stage 3 uses the plain BattleAI.
            Type[] ai = { typeof(ArcadeSpammerAI), typeof(ArcadeBlockerAI), typeof(BattleAI), typeof(ArcadeWhiffPunisherAI), typeof(ArcadeOneHitManAI), typeof(ArcadeRollBackerAI) };
            for (int stage = 1; stage <= 6; stage++)
            {
                string intro = game.Run("show");
                // Casting the stage number to ArcadePlayer gives the name the intro shows, so enum
                // values 1 to 6 must match the ladder order.
                Assert.Contains("BattleIntro/textP2: \"" + (ArcadePlayer)stage + "\"", intro);
                Assert.Contains("BattleIntro/textRound: \"ROUND " + stage + "\"", intro);
                StartStage(game);
                Assert.IsType(ai[stage - 1], AI);
                // The AI plays P2 through BattleAI: P2 leaves idle (the Blocker may wait a few seconds).
                int f = 0;
                // Gives P2 up to 1500 frames to leave idle, which the Blocker needs.
                for (; f < 1500 && State.fighter2.currentActionID == Fighter.ACTION_IDLE; f++) Game.Frames(1);
                Assert.True(f < 1500);
                Decide(game, Win);
                game.Run("key Enter", "wait 2");
                // Stages 1 to 5 lead to the next intro and stage 6 to the ending screen.
                Assert.Equal((int)(stage < 6 ? GameManager.SceneIndex.BattleIntro : GameManager.SceneIndex.ArcadeEnd), SceneIndex);
            }

            // Clear (stage 6 through its result screen): best time and clear count saved, then the
            // results, the secret command and the unlocked palette (#2, previewed on this screen only).
            float time = gm.timeAttackTime;
            Assert.True(time > 0f);
            // No earlier best was saved in this run, so this clear's time becomes the best.
            Assert.Equal(time, PlayerPrefs.GetFloat(GameManager.SAVE_TIMEATTACK_BEST));
            Assert.Equal(1, PlayerPrefs.GetInt(GameManager.SAVE_ARCADE_CLEAR_COUNT));
            // The time fields appear only after the 120-frame wait below.
            Assert.DoesNotContain("currentTimeText", game.Run("show"));
            string results = game.Run("wait 120", "show");
            Assert.Contains("ArcadeEnd/titleText: \"ARCADE CLEAR\"", results);
            // Takes the token after the first space of the currentTimeText line, the quoted clock,
            // so the best time can be compared without knowing its value.
            string clock = results.Split('\n').First(l => l.StartsWith("ArcadeEnd/currentTimeText")).Split(' ')[1];
            Assert.Contains("ArcadeEnd/bestTimeText: " + clock, results);
            // Zero, because every stage in this run was won on the first try.
            Assert.Contains("ArcadeEnd/continuesText: \"0\"", results);
            Assert.Contains("MessageBox/messageText: \"[Secret Attack Command]\\nAttack, Attack, Forward, Attack, Attack\"", game.Run("wait 180", "show"));
            // Kept to check that the unlocked palette is only previewed and is restored once this
            // screen is left.
            int palette = gm.colorPaletteNum;
            Assert.Contains("MessageBox/messageText: \"You unlocked color palette #2!", game.Run("wait 60", "key Enter", "wait 2", "show"));
            Assert.Equal(2, gm.colorPaletteNum);

            // Perfect: the secret stage, ROUND ? without times, against the Parry God.
            string secret = game.Run("wait 60", "key Enter", "wait 2", "show");
            Assert.Contains("scene 8", secret);
            Assert.Equal(palette, gm.colorPaletteNum);
            Assert.Contains("BattleIntro/textP2: \"PARRYGOD\"", secret);
            Assert.Contains("BattleIntro/textRound: \"ROUND ?\"", secret);
            Assert.DoesNotContain("textTime", secret);
            StartStage(game);
            Assert.IsType<ArcadeParryGodAI>(AI);
            Decide(game, Win);

            // After it: the thanks screen, then the title on submit.
            string thanks = game.Run("key Enter", "wait 2", "show");
            Assert.Contains("scene 9", thanks);
            Assert.Contains("ArcadeEnd/thankText: \"THANK YOU FOR PLAYING!\"", thanks);
            Assert.DoesNotContain("titleText", thanks);
            // Beating the secret stage does not add a second clear.
            Assert.Equal(1, PlayerPrefs.GetInt(GameManager.SAVE_ARCADE_CLEAR_COUNT));
            game.Run("wait 121", "key Enter", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Title, SceneIndex);
        }

        [Fact]
        public void AClearWithAContinueKeepsAFasterBestTimeAndEndsOnTheTitleWithoutThePaletteOnceAllAreUnlocked()
        {
            using Game game = new Game();
            // Written before Boot: a best of 1.5 seconds, faster than any real run, and a clear
            // count already at colorPaletteMax.
            PlayerPrefs.SetFloat(GameManager.SAVE_TIMEATTACK_BEST, 1.5f);
            PlayerPrefs.SetInt(GameManager.SAVE_ARCADE_CLEAR_COUNT, GameManager.colorPaletteMax);
            PlayerPrefs.Save();
            game.Boot();
            game.Run("wait 5");
            GameManager gm = GameManager.Instance;
            gm.LoadArcadeMode();
            StartStage(game);
            // P2 takes rounds 1, 3 and 4, a 1 - 3 loss that counts as one continue.
            Decide(game, false, true, false, false);
            Assert.Equal(1, gm.arcadeLostCount);
            game.Run("key Enter", "wait 2");
            // Jumping to index 5 and advancing once reaches the ending as a clear without fighting
            // the other stages.
            gm.arcadeModeIndex = 5;
            gm.AdvanceArcadeMode();
            game.Run("wait 2");
            Assert.Equal((int)GameManager.SceneIndex.ArcadeEnd, SceneIndex);
            Assert.True(gm.timeAttackTime > 1.5f);
            // The slower time leaves the saved best at 1.5.
            Assert.Equal(1.5f, PlayerPrefs.GetFloat(GameManager.SAVE_TIMEATTACK_BEST));
            Assert.Equal(GameManager.colorPaletteMax + 1, PlayerPrefs.GetInt(GameManager.SAVE_ARCADE_CLEAR_COUNT));
            string results = game.Run("wait 120", "show");
            // 1.5 seconds appears as 00:01:50: minutes, seconds and hundredths.
            Assert.Contains("ArcadeEnd/bestTimeText: \"00:01:50\"", results);
            Assert.Contains("ArcadeEnd/continuesText: \"1\"", results);
            // The secret command, then no palette left to unlock and no secret stage: the title.
            game.Run("wait 180", "wait 60", "key Enter", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Title, SceneIndex);
        }

        [Fact]
        public void VersusArcadePlaysTheChosenOpponentAndRematchesWithoutAdvancing()
        {
            using Game game = VersusCPU(1, null, "RightArrow", "RightArrow", "RightArrow");
            GameManager gm = GameManager.Instance;
            Assert.True(gm.isVsArcadeCPU);
            Assert.Equal(3, gm.arcadeModeIndex);
            Assert.IsType<ArcadeWhiffPunisherAI>(AI);
            Decide(game, Win);
            Assert.Contains("ResultP1/rematchButton/Label: \"REMATCH\"", game.Run("show"));
            game.Run("key Enter", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Battle, SceneIndex);
            // REMATCH restarts the same opponent from 0 - 0 without moving arcadeModeIndex.
            Assert.Equal(0u, State.fighter1RoundWon);
            Assert.Equal(3, gm.arcadeModeIndex);
            Assert.IsType<ArcadeWhiffPunisherAI>(AI);
            Decide(game, Lose);
            // RightArrow moves from REMATCH to the title button before Enter.
            game.Run("key RightArrow", "wait 2", "key Enter", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Title, SceneIndex);
        }

        [Fact]
        public void SurvivalCountsRoundsAcrossMatchesRaisesTheHighScoreAndEndsOnItsEndScreen()
        {
            using Game game = VersusCPU(2, () =>
            {
                // A saved survival high score of 2, below the 3 rounds the first match will win.
                PlayerPrefs.SetInt(GameManager.SAVE_HIGHSCORE_SURVIVAL, 2);
                PlayerPrefs.Save();
            });
            GameManager gm = GameManager.Instance;
            Assert.True(gm.isSurvival);
            Assert.IsType<BattleAI>(AI);
            Decide(game, Win);
            Assert.Equal(3, gm.statPlayer1.roundWon);
            // Raised as soon as the round count passes the saved score, before the run ends.
            Assert.Equal(3, PlayerPrefs.GetInt(GameManager.SAVE_HIGHSCORE_SURVIVAL));
            Assert.Contains("ResultP1/rematchButton/Label: \"REMATCH\"", game.Run("show"));
            float time = gm.timeAttackTime;
            Assert.True(time > 0f);

            // The next match keeps the count and the clock; the run ends with its first lost match.
            game.Run("key Enter", "wait 2");
            // One more round won and then three lost: 3 + 1 = 4 rounds in all, and the lost match
            // ends the run.
            Decide(game, true, false, false, false);
            Assert.Equal(4, gm.statPlayer1.roundWon);
            Assert.True(gm.timeAttackTime > time);
            Assert.Contains("ResultP1/rematchButton/Label: \"NEXT\"", game.Run("show"));
            string end = game.Run("key Enter", "wait 2", "show");
            Assert.Contains("scene 9", end);
            Assert.Contains("ArcadeEnd/titleText: \"SURVIVAL\"", end);
            Assert.Contains("ArcadeEnd/survivalScoreText: \"4\"", end);
            Assert.Contains("ArcadeEnd/survivalHighScoreText: \"4\"", end);
            Assert.Contains("ArcadeEnd/currentTimeText", end);
            Assert.DoesNotContain("continuesText", end);
            game.Run("wait 121", "key Enter", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Title, SceneIndex);
            Assert.Equal(4, PlayerPrefs.GetInt(GameManager.SAVE_HIGHSCORE_SURVIVAL));
        }

        [Fact]
        public void ArcadeSurvivalChangesTheAIWithEachRoundWonWrapsAfterStageFiveAndKeepsAHigherHighScore()
        {
            using Game game = VersusCPU(3, () =>
            {
                // A saved arcade-survival high score of 9, above anything this run reaches.
                PlayerPrefs.SetInt(GameManager.SAVE_HIGHSCORE_ARCADE_SURVIVAL, 9);
                PlayerPrefs.Save();
            });
            GameManager gm = GameManager.Instance;
            Assert.True(gm.isArcadeSurvival);
            Assert.IsType<ArcadeSpammerAI>(AI);
            Decide(game, Win);
            // Stage 4 after three round wins, swapped in the middle of the match.
            Assert.Equal(3, gm.arcadeModeIndex);
            Assert.IsType<ArcadeWhiffPunisherAI>(AI);
            game.Run("key Enter", "wait 2");
            // Two more rounds won: index 3 goes to 4, then wraps to 0 after the fifth stage, so
            // only indexes 0 to 4 occur.
            Decide(game, true, false, true, false, false);
            Assert.Equal(0, gm.arcadeModeIndex);
            Assert.IsType<ArcadeSpammerAI>(AI);
            string end = game.Run("key Enter", "wait 2", "show");
            Assert.Contains("ArcadeEnd/titleText: \"ARCADE SURVIVAL\"", end);
            Assert.Contains("ArcadeEnd/survivalScoreText: \"5\"", end);
            Assert.Contains("ArcadeEnd/survivalHighScoreText: \"9\"", end);
            // The run scores 5, below the saved 9, so the stored high score is unchanged.
            Assert.Equal(9, PlayerPrefs.GetInt(GameManager.SAVE_HIGHSCORE_ARCADE_SURVIVAL));
        }

        // P1 walks in, kicks when close and presses attack again once the kick connects: on a
        // guarding P2 that is a cancel on block, on a standing one a hit-confirmed special KO.
        static void KickAndCancel(GameState gs, bool guard)
        {
            // Phase 0 walks in, 1 waits for the kick to connect, 2 presses again, and 3 ends the
            // loop.
            int phase = 0;
            // Also stops at a KO, which the unguarded case reaches after the second press.
            for (int f = 0; f < 400 && phase < 3 && gs.currentRoundState != GameState.RoundState.KO; f++)
            {
                ulong p1 = 0;
                if (phase == 0 && gs.currentRoundState == GameState.RoundState.Fight)
                {
                    // Further than 12000 position units away P1 sends input 2 and keeps walking;
                    // once closer it sends 4 on this one frame and moves on to wait for contact.
                    p1 = gs.fighter2.positionX - gs.fighter1.positionX > 12000 ? 2ul : 4ul;
                    if (p1 == 4ul) phase = 1;
                }
                else if (phase == 1 && gs.fighter1.isAttackContacted) phase = 2;
                else if (phase == 2)
                {
                    // The second press goes out on the frame after contact is seen.
                    p1 = 4ul;
                    phase = 3;
                }
                // P2 sends 2 on every frame when guarding and nothing otherwise.
                gs.Update(new ulong[] { p1, guard ? 2ul : 0ul }, 0);
            }
        }

        [Fact]
        public void TheSimulationReportsCancelsOnBlockAndHitConfirmedKOsOnceEvenWhenARollbackReplaysThem()
        {
            using Game game = new Game();
            game.Boot();
            game.Run("wait 5");
            // Held from GameManager, because the asserts show the bare GameState below adds its
            // statistics to this object.
            BattleStat stat = GameManager.Instance.statPlayer1;
            // Built apart from any battle scene from the first fighter's data, so only these
            // direct Update calls move it.
            GameState gs = new GameState(GameManager.Instance.fighterDataList[0]);
            gs.InitRound();
            int contacts = 0;
            gs.damageHandler = (fighter, position, result) => contacts++;
            // Snapshot taken right after InitRound, the point the rollback returns to.
            byte[] start = GameState.ToBytes(gs);
            KickAndCancel(gs, true);
            Assert.Equal(Fighter.ACTION_N_SPECIAL, gs.fighter1.currentActionID);
            Assert.Equal(1, stat.cancelOnBlockCount);
            Assert.Equal(1, contacts);
            // A rollback to the round start replays the same frames: nothing is counted again.
            GameState.FromBytes(gs, start);
            KickAndCancel(gs, true);
            Assert.Equal(Fighter.ACTION_N_SPECIAL, gs.fighter1.currentActionID);
            Assert.Equal(1, stat.cancelOnBlockCount);
            Assert.Equal(1, contacts);

            // A fresh round for the unguarded case, on the same statistics object.
            gs.InitRound();
            KickAndCancel(gs, false);
            // Empty frames let the round state reach KO after the special lands.
            for (int f = 0; f < 5; f++) gs.Update(new ulong[2], 0);
            Assert.Equal(GameState.RoundState.KO, gs.currentRoundState);
            Assert.Equal(new[] { 1, 0 }, stat.winReasonCount);
            // One entry, equal to the hit-confirm frame the special was cancelled on.
            Assert.Equal(new[] { gs.fighter1.currentHitConfirmFrame }, stat.cancelFrameList);
            Assert.Equal(1, stat.roundWon);
        }
    }
}
