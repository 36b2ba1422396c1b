/*
 * Has two groups of tests. The first boots the game and plays through the keyboard, using Game.Run
 * scripts and Keyboard.current.SetKey for keys held across commands, and checks fighter positions
 * and actions, GameManager flags and the "show" text of the versus, CPU, training, pause and HUD
 * screens. The second drives a bare GameState with input bitmasks through Step, frame by frame, to
 * check movement, hits, guards, parries, shields, round counting and that a saved state replays
 * identically. The FighterData it needs is loaded once and shared by these tests.
 */
using System.Collections.Generic;
using System.Linq;
using FootsiesPlayer;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Footsies.Tests
{
    public class BattleTests
    {
        /// <summary>
        /// InputManager's bits, ORed together when several are held at once, such as L | R.
        /// </summary>
        const ulong L = InputManager.INPUT_LEFT, R = InputManager.INPUT_RIGHT, A = InputManager.INPUT_ATTACK;
        /// <summary>
        /// Loaded lazily by Fight and reused by later tests, including the fresh GameState in
        /// ASavedStateLoadsBackAndResumesIdentically.
        /// </summary>
        static FighterData data;

        #region Through the player

        // Boots to the title, turns the carousel to the entry (VS PLAYER 1, VS CPU 2, TRAINING 4),
        // confirms it and then the sub-menu's first row if there is one; waits out the intro.
        static Game Battle(int entry)
        {
            Game game = new Game().Boot();
            game.Run("wait 30");
            // Each RightArrow turns the carousel by one entry, with 40 frames for the turn to
            // finish.
            for (int i = 0; i < entry; i++) game.Run("key RightArrow", "wait 40");
            game.Run("key Enter", "wait 20");
            if (entry != 1) game.Run("key Enter", "wait 1");
            // Scene 2 is the battle in every mode these tests enter.
            Assert.Equal(2, EngineHost.activeSceneIndex);
            // Waits out the round intro so every test starts in Fight.
            game.Run("wait 35");
            Assert.Equal(GameState.RoundState.Fight, State().currentRoundState);
            return game;
        }

        /// <summary>
        /// Searches all live objects for the first BattleCore; First throws when there is none.
        /// </summary>
        static BattleCore Core() => EngineHost.AllObjects.Select(g => g.GetComponent<BattleCore>()).First(c => c != null);
        /// <summary>
        /// Reads the battle's GameState through Scene.Get by the name "LocalGameState".
        /// </summary>
        static GameState State() => (GameState)Scene.Get(Core(), "LocalGameState");
        static Fighter P1 => Core().fighter1;
        static Fighter P2 => Core().fighter2;

        // Player 1 walks in from the round start and lands Kick, then the second press (Back Kick): a KO.
        static readonly string[] KO = { "key D 40", "key Space 2", "wait 8", "key Space 2", "wait 12" };
        // Player 2 does the same from its side.
        static readonly string[] KOByP2 = { "key LeftArrow 40", "key Enter 2", "wait 8", "key Enter 2", "wait 12" };
        // From a KO to the next round's fight: KO, End and Intro.
        const string NextRound = "wait 160";

        [Fact]
        public void VersusPlayerKeysDriveBothFightersToADecidedMatchAndRematch()
        {
            using Game game = Battle(1);
            int x = P1.positionX;
            game.Run("key D 10");
            // Walking moves 500 position units a frame: 10 frames of D gives 5000.
            Assert.Equal(x + 10 * 500, P1.positionX);
            // Two D taps one frame apart make a forward dash.
            game.Run("wait 1", "key D", "wait 2", "key D", "wait 1");
            Assert.Equal(Fighter.ACTION_DASH_FORWARD, P1.currentActionID);
            game.Run("wait 20", "key D 14");

            // Kick into player 2 holding back (RightArrow): guarded, one shield gone.
            Keyboard.current.SetKey(Key.RightArrow, true);
            game.Run("key Space", "wait 6");
            Keyboard.current.SetKey(Key.RightArrow, false);
            Assert.Equal(Fighter.ACTION_GUARD, P2.currentActionID);
            // A guard costs one of the three shields a fighter starts a round with.
            Assert.Equal(2, P2.guardHealth);
            game.Run("wait 30", "key D 6");

            // Kick into a forward press (LeftArrow) just before it lands: parried, the kicker staggers.
            game.Run("key Space", "wait 2", "key LeftArrow", "wait 3");
            Assert.True(P2.isParry);
            Assert.Equal(Fighter.ACTION_DAMAGE, P1.currentActionID);

            // Player 2 kicks player 1 (Enter), then lands the second press: KO, round to player 2.
            game.Run("wait 60");
            game.Run(KOByP2);
            Assert.Equal(GameState.RoundState.KO, State().currentRoundState);
            Assert.Equal(Fighter.ACTION_DEAD, P1.currentActionID);
            Assert.Equal(1u, Core().fighter2RoundWon);

            // Each KO is preceded by NextRound so that the next round's fight has started, making
            // the match 3 - 1.
            for (int round = 0; round < 3; round++) game.Run(KO.Prepend(NextRound).ToArray());
            Assert.Equal(3u, Core().fighter1RoundWon);
            // An attack mashed as the result screen opens (Enter) does not choose for a second.
            while (State().currentRoundState != GameState.RoundState.Result) game.Run("wait 1");
            game.Run("key Enter", "wait 70");
            string shown = game.Run("show");
            Assert.Contains("ResultP1/resultText: \"1P WIN\\n3 - 1\"", shown);
            Assert.Contains("ResultP1/rematchButton/Label: \"REMATCH\"", shown);
            Assert.Contains("ResultP1/titleButton/Label: \"TITLE\"", shown);

            // Enter (also player 2's attack) submits the selected REMATCH: a fresh match in the scene.
            shown = game.Run("key Enter", "wait 2", "show");
            // The result panel is gone and the round counters restart from 0 in the same scene.
            Assert.DoesNotContain("ResultP1", shown);
            Assert.Equal(0u, Core().fighter1RoundWon);
            Assert.Equal(GameState.RoundState.Intro, State().currentRoundState);
            Assert.Equal(2, EngineHost.activeSceneIndex);
        }

        [Fact]
        public void HudCountsWonMatchesAndTheResultTitleChoiceLeavesForTheTitle()
        {
            using Game game = Battle(1);
            // NextRound follows each KO so the next one starts in a fight; 0 - 3 ends the match.
            for (int round = 0; round < 3; round++) game.Run(KOByP2.Append(NextRound).ToArray());
            string shown = game.Run("wait 120", "show");
            Assert.Contains("ResultP1/resultText: \"2P WIN\\n0 - 3\"", shown);
            Assert.Contains("MainBattleWindow/WinCountP2/Ones <1>", shown);
            Assert.Contains("MainBattleWindow/WinCountP1/Ones <0>", shown);

            // RightArrow moves to the title button; scene 1 is the title.
            game.Run("key RightArrow", "wait 2", "key Enter", "wait 5");
            Assert.Equal(1, EngineHost.activeSceneIndex);
        }

        [Fact]
        public void VersusCPUMovesPlayerTwoAndWinsARoundAgainstAnIdlePlayer()
        {
            // Seeds UnityEngine.Random so any draws from it repeat from run to run.
            Random.InitState(7);
            using Game game = Battle(2);
            Assert.Equal(BattleMode.LocalVsCPU, GameManager.Instance.battleMode);
            int x = P2.positionX;
            game.Run("wait 60");
            Assert.NotEqual(x, P2.positionX);
            // Gives the CPU up to 40 × 30 = 1200 frames to win a round.
            for (int i = 0; i < 40 && Core().fighter2RoundWon == 0; i++) game.Run("wait 30");
            Assert.Equal(1u, Core().fighter2RoundWon);
        }

        [Fact]
        public void FreeTrainingOptionsPanelSetsWhoControlsPlayerTwoAndHowTheDummyDefends()
        {
            using Game game = Battle(4);
            Assert.Equal(BattleMode.LocalVsFreeTraining, GameManager.Instance.battleMode);
            // P2 CONTROL starts OFF: player 2's keys do nothing.
            int x = P2.positionX;
            game.Run("key LeftArrow 10");
            Assert.Equal(x, P2.positionX);

            // Pause, TRAINING OPTIONS; Right on P2 CONTROL gives PLAYER, then player 2's keys walk it.
            string shown = game.Run("key Escape", "wait 20", "key DownArrow", "wait 1", "key DownArrow", "wait 1", "key Enter", "wait 20", "show");
            Assert.Contains("TrainingOptions/P2ControlButton/P2ControlText: \"OFF\"", shown);
            Assert.Contains("TrainingOptions/P2ControlButton/P2ControlText: \"PLAYER\"", game.Run("key RightArrow", "wait 10", "show"));
            // The first Escape closes the options panel, the second the pause menu.
            game.Run("key Escape", "wait 20", "key Escape", "wait 5");
            Assert.False(GameManager.Instance.isBattlePausing);
            game.Run("key LeftArrow 10");
            // Player 2's LeftArrow now walks it 10 × 500 units toward player 1.
            Assert.Equal(x - 10 * 500, P2.positionX);

            // CPU with auto block ON, infinite P2 shields and KICK as recovery: the dummy guards
            // without losing a shield and kicks once its block stun ends.
            string[] options = { "key Escape", "wait 20", "key DownArrow", "wait 1", "key DownArrow", "wait 1", "key Enter", "wait 20",
                "key RightArrow", "wait 10", "key DownArrow", "wait 1", "key DownArrow", "wait 1", "key RightArrow", "wait 10",
                "key DownArrow", "wait 1", "key RightArrow", "wait 10", "key DownArrow", "wait 1", "key RightArrow", "wait 10" };
            shown = game.Run(options.Append("show").ToArray());
            Assert.Contains("TrainingOptions/P2ControlButton/P2ControlText: \"CPU\"", shown);
            Assert.Contains("TrainingOptions/Shields2Button/Shields2Text: \"INFINITE\"", shown);
            Assert.Contains("TrainingOptions/AutoBlockButton/AutoBlockText: \"ON\"", shown);
            Assert.Contains("TrainingOptions/RecoveryActionButton/RecoveryActionText: \"KICK\"", shown);
            // The dummy stands at its spot until an attack comes.
            x = P2.positionX;
            game.Run("key Escape", "wait 20", "key Escape", "wait 60");
            // With auto block and no attack coming, the CPU dummy does not move.
            Assert.Equal(x, P2.positionX);
            game.Run("key D 100", "key Space", "wait 6");
            Assert.Equal(Fighter.ACTION_GUARD, P2.currentActionID);
            // The count stays at 4 after the guard, so infinite shields are never spent.
            Assert.Equal(4, P2.guardHealth);
            game.Run("wait 20");
            // The dummy's recovery action appears as the kick, ACTION_N_ATTACK.
            Assert.Equal(Fighter.ACTION_N_ATTACK, P2.currentActionID);

            // P2 SHIELDS one more step wraps INFINITE to 0: the next guard breaks.
            game.Run("wait 40", "key Escape", "wait 20", "key DownArrow", "wait 1", "key DownArrow", "wait 1", "key Enter", "wait 20",
                "key DownArrow", "wait 1", "key DownArrow", "wait 1", "key RightArrow", "wait 10", "key Escape", "wait 20", "key Escape", "wait 5");
            Assert.Equal(0, GameManager.Instance.trainingOptions.shield2Num);
            game.Run("key D 20", "key Space", "wait 6");
            Assert.Equal(Fighter.ACTION_GUARD_BREAK, P2.currentActionID);
        }

        [Fact]
        public void SecretCommandPerformsTheSecretAttackAndTheDummyDoesItAsItsRecoveryAction()
        {
            using Game game = Battle(4);
            var started = new List<Fighter>();
            // Records each fighter the handler reports starting the secret attack.
            Core().secretAttackHandler += started.Add;

            // Attack, Attack, Forward, Attack, Attack: the first press's kick turns into the secret attack.
            game.Run("key Space", "wait 1", "key Space", "wait 1", "key D", "wait 1", "key Space", "wait 1", "key Space");
            Assert.Equal(Fighter.ACTION_SECRET_ATTACK, P1.currentActionID);
            game.Run("wait 45");
            // Raised once, for player 1 only, during the 45 frames.
            Assert.Equal(new[] { P1 }, started);

            // P2 CONTROL CPU, RECOVERY ACTION SECRET: after a kick's hit stun the dummy kicks, and its
            // fourth press, after that kick met player 1, still goes to the secret attack.
            string[] options = { "key Escape", "wait 20", "key DownArrow", "wait 1", "key DownArrow", "wait 1", "key Enter", "wait 20",
                "key RightArrow", "wait 10", "key RightArrow", "wait 10" };
            options = options.Concat(Enumerable.Repeat(new[] { "key DownArrow", "wait 1" }, 4).SelectMany(k => k))
                .Concat(Enumerable.Repeat(new[] { "key RightArrow", "wait 10" }, 7).SelectMany(k => k)).ToArray();
            Assert.Contains("TrainingOptions/RecoveryActionButton/RecoveryActionText: \"SECRET\"", game.Run(options.Append("show").ToArray()));
            game.Run("key Escape", "wait 20", "key Escape", "wait 5", "key D 30", "key Space", "wait 20");
            // Gives the dummy up to 30 more frames to reach the secret attack.
            for (int i = 0; i < 30 && P2.currentActionID != Fighter.ACTION_SECRET_ATTACK; i++) game.Run("wait 1");
            Assert.Equal(Fighter.ACTION_SECRET_ATTACK, P2.currentActionID);
            // The handler fired twice, in order, once per fighter.
            Assert.Equal(new[] { P1, P2 }, started);
        }

        [Fact]
        public void PauseMenuFreezesTheFightOpensTheCommandListTogglesAndExitsOnConfirmation()
        {
            using Game game = Battle(1);
            string shown = game.Run("key Escape", "wait 20", "show");
            Assert.Contains("PauseMenu/Panel/HitboxButton/Label: \"HITBOX        <OFF>\"", shown);
            Assert.Contains("selected: PauseMenu/Panel/ResumeButton", shown);
            int x = P1.positionX;
            game.Run("key D 10");
            // While paused the held D does not move player 1.
            Assert.Equal(x, P1.positionX);

            // One DownArrow from RESUME is COMMAND LIST.
            shown = game.Run("key DownArrow", "wait 1", "key Enter", "wait 20", "show");
            Assert.Contains("CommandList/Moves/Kick/Label: \"KICK\"", shown);
            Assert.Contains("CommandList/textOnHit: \"-2\"", shown);
            Assert.DoesNotContain("PauseMenu/Panel", shown);
            // Escape from the command list returns to the pause panel.
            Assert.Contains("PauseMenu/Panel/", game.Run("key Escape", "wait 20", "show"));

            // The three rows below COMMAND LIST, each turned ON by one DownArrow and one
            // RightArrow.
            foreach (string row in new[] { "HitboxButton/Label: \"HITBOX        <ON>\"", "FrameAdvButton/Label: \"FRAME ADV     <ON>\"", "InputButton/Label: \"INPUT         <ON>\"" })
            {
                Assert.Contains("PauseMenu/Panel/" + row, game.Run("key DownArrow", "wait 1", "key RightArrow", "wait 2", "show"));
            }
            Assert.True(GameManager.Instance.isEnableHitbox && GameManager.Instance.isEnableFrameAdv && GameManager.Instance.isEnableInputDisplay);

            // RESUME closes the menu and the fight goes on.
            game.Run("key UpArrow", "wait 1", "key UpArrow", "wait 1", "key UpArrow", "wait 1", "key UpArrow", "wait 1", "key Enter", "wait 5");
            Assert.False(GameManager.Instance.isBattlePausing);
            game.Run("key D 10");
            Assert.Equal(x + 10 * 500, P1.positionX);

            // EXIT asks first; moving away cancels the question; the second press goes to the title.
            game.Run(new[] { "key Escape", "wait 20" }.Concat(Enumerable.Repeat(new[] { "key DownArrow", "wait 1" }, 5).SelectMany(k => k)).ToArray());
            Assert.Contains("PauseMenu/Panel/ExitButton/Label: \"EXIT     <ARE YOU SURE?>\"", game.Run("key Enter", "wait 2", "show"));
            // Leaving the EXIT row resets its question, so the next Enter asks again instead of
            // leaving.
            Assert.Contains("PauseMenu/Panel/ExitButton/Label: \"EXIT\"", game.Run("key UpArrow", "wait 2", "key DownArrow", "wait 2", "show"));
            game.Run("key Enter", "wait 2", "key Enter", "wait 5");
            Assert.Equal(1, EngineHost.activeSceneIndex);
        }

        [Fact]
        public void FrameAdvantageAndParryReadoutsFollowTheExchange()
        {
            using Game game = Battle(1);
            // With the frame-advantage display off no parry readout is shown.
            Assert.DoesNotContain("ParryTextP1:", game.Run("key LeftArrow", "wait 1", "show"));
            // Three DownArrows reach FRAME ADV, and RightArrow turns it on before both menus
            // close.
            game.Run("key Escape", "wait 20", "key DownArrow", "wait 1", "key DownArrow", "wait 1", "key DownArrow", "wait 1",
                "key RightArrow", "wait 2", "key Escape", "wait 20", "wait 30");

            // Player 2's forward press opens its parry window and starts the recovery count.
            string shown = game.Run("key LeftArrow", "wait 1", "show");
            // Player 2's parry readout shows a parry count of 1 to 8 and a recovery count, each
            // followed by a bracketed sign.
            Assert.Matches("ParryTextP2: \"[1-8]\\[-+\\]PARRY\\\\n[0-9]+\\[-+\\]RECOV\"", shown);
            Assert.Contains("ParryTextP1: \"PARRY[]0\\nRECOV[]0\"", shown);

            // A kick that hits: player 2 recovers first, as the command list's KICK on-hit -2 says.
            shown = game.Run("wait 40", "key D 40", "key Space", "wait 8", "show");
            Assert.Contains("FrameAdvP1: \"-2\"", shown);
            Assert.Contains("FrameAdvP2: \"+2\"", shown);

            // A guarded kick leaves the kicker behind (on-block -2).
            game.Run("wait 40", "key D 5");
            Keyboard.current.SetKey(Key.RightArrow, true);
            game.Run("key Space", "wait 8");
            Keyboard.current.SetKey(Key.RightArrow, false);
            shown = game.Run("show");
            Assert.Contains("FrameAdvP1: \"-2\"", shown);
            Assert.Contains("FrameAdvP2: \"+2\"", shown);
        }

        [Fact]
        public void HitBannerShowsAHitsKindAndAGuardBreakForASecondUnlessBackgroundTextIsOff()
        {
            using Game game = Battle(1);
            // A kick into a standing player 2, then four kicks it guards (RightArrow from each press):
            // the fourth breaks the guard.
            string[] exchanges = { "key D 40", "key Space 2", "wait 6", "show", "wait 60" };
            string[] guarded = { "key Space", "key RightArrow 8", "show", "wait 30", "key D 12" };
            // The guarded exchange is repeated four times; with three shields, the fourth guard
            // breaks.
            exchanges = exchanges.Concat(Enumerable.Repeat(guarded, 4).SelectMany(k => k)).ToArray();

            string shown = game.Run(exchanges);
            Assert.Equal(Fighter.ACTION_GUARD_BREAK, P2.currentActionID);
            // Only two banners appear across all the shows, the hit and the break, so the guarded
            // kicks before the break show none.
            Assert.Equal(new[] { "spriteFootsies", "spriteBreak" }, shown.Split('\n').Where(l => l.Contains("HitInfo")).Select(l => l.Split('<', '>')[1]));
            // Twenty frames later the banner has gone.
            Assert.DoesNotContain("HitInfo", game.Run("wait 20", "show"));

            // Options -> Game sets Background text OFF: the same exchanges show no banner.
            GameManager.Instance.SetBackgroundText(false);
            // The extra 60 frames let player 2 recover from the guard break before the same
            // exchanges run again.
            shown = game.Run(exchanges.Prepend("wait 60").ToArray());
            Assert.Equal(Fighter.ACTION_GUARD_BREAK, P2.currentActionID);
            Assert.DoesNotContain("HitInfo", shown);
        }

        #endregion

        #region The simulation's rules

        static GameState Fight()
        {
            // Loaded only on the first call, then shared.
            data ??= FighterDataLoader.LoadDefault();
            GameState gs = new GameState(data);
            gs.InitRound();
            // Steps past the intro frames so the state is in Fight.
            Step(gs, 0, 0, GameState.INTRO_FRAME + 1);
            Assert.Equal(GameState.RoundState.Fight, gs.currentRoundState);
            return gs;
        }

        static void Step(GameState gs, ulong p1, ulong p2, int frames = 1)
        {
            // Feeds the same input pair on every frame.
            for (int i = 0; i < frames; i++) gs.Update(new[] { p1, p2 }, 0);
        }

        // Player 1 kicks (player 2 holding p2 from the press) and the kick lands on its 6th frame.
        static void Kick(GameState gs, ulong p2)
        {
            Step(gs, A, p2);
            Step(gs, 0, p2, 5);
        }

        [Fact]
        public void HeldAndTappedInputsMakeWalksDashesKneeAndChargeSpecials()
        {
            GameState gs = Fight();
            Fighter f = gs.fighter1;
            (ulong input, int frames, int action)[] script =
            {
                (R, 1, Fighter.ACTION_WALK_FORWARD), (L, 1, Fighter.ACTION_WALK_BACKWARD), (L | R, 1, Fighter.ACTION_IDLE),
                (0, 12, Fighter.ACTION_IDLE), (R, 1, Fighter.ACTION_WALK_FORWARD), (0, 1, Fighter.ACTION_IDLE), (R, 1, Fighter.ACTION_DASH_FORWARD),
                (0, 30, Fighter.ACTION_IDLE), (L, 1, Fighter.ACTION_WALK_BACKWARD), (0, 1, Fighter.ACTION_IDLE), (L, 1, Fighter.ACTION_DASH_BACKWARD),
                (0, 30, Fighter.ACTION_IDLE), (A, 1, Fighter.ACTION_N_ATTACK), (0, 30, Fighter.ACTION_IDLE), (R | A, 1, Fighter.ACTION_B_ATTACK),
                // A one-second hold: Kick first, then the release makes Back Kick, or Uppercut with a direction.
                (0, 30, Fighter.ACTION_IDLE), (A, 60, Fighter.ACTION_IDLE), (0, 1, Fighter.ACTION_N_SPECIAL),
                (0, 50, Fighter.ACTION_IDLE), (A, 60, Fighter.ACTION_IDLE), (L, 1, Fighter.ACTION_B_SPECIAL),
                (0, 50, Fighter.ACTION_IDLE), (A, 59, Fighter.ACTION_IDLE), (0, 1, Fighter.ACTION_IDLE),
            };
            // Each entry holds its input for its frame count and then checks the action: R,
            // release one frame, R makes a dash, and A held 59 frames then released stays IDLE,
            // one frame short of the 60-frame hold that turns the release into a special.
            foreach (var (input, frames, action) in script)
            {
                Step(gs, input, 0, frames);
                Assert.Equal(action, f.currentActionID);
            }
        }

        [Fact]
        public void AKickHitsIsGuardedOrIsParriedByWhatTheDefenderHolds()
        {
            GameState hit = Fight();
            // Forty frames of walking bring player 1 into kick range.
            Step(hit, R, 0, 40);
            Kick(hit, 0);
            Step(hit, 0, 0);
            Assert.Equal(Fighter.ACTION_DAMAGE, hit.fighter2.currentActionID);
            // The damage action's frame count read on the frame after the kick lands.
            Assert.Equal(16, hit.fighter2.currentActionFrameCount);
            Assert.False(hit.fighter2.isDead);

            GameState guard = Fight();
            Step(guard, R, 0, 40);
            // Player 2 holds R, its back direction, from the press on.
            Kick(guard, R);
            Step(guard, 0, R);
            Assert.Equal(Fighter.ACTION_GUARD, guard.fighter2.currentActionID);
            Assert.Equal(2, guard.fighter2.guardHealth);

            // Forward (left for player 2) three frames before the kick lands: parry.
            GameState parry = Fight();
            Step(parry, R, 0, 40);
            // The press starts the kick, and two empty frames follow before player 2's forward
            // press.
            Step(parry, A, 0);
            Step(parry, 0, 0, 2);
            Step(parry, 0, L);
            Assert.True(parry.fighter2.parryOnFrame > 0);
            // Three frames later the kick lands inside the parry window.
            Step(parry, 0, 0, 3);
            Assert.True(parry.fighter2.isParry);
            Assert.Equal(Fighter.ACTION_DAMAGE, parry.fighter1.currentActionID);
            Assert.Equal(45, parry.fighter1.currentActionFrameCount);
            // A parry spends no shield, so all three remain.
            Assert.Equal(3, parry.fighter2.guardHealth);

            // Forward ten frames before: the window has closed and the kick hits.
            GameState early = Fight();
            Step(early, R, 0, 40);
            // Forward, four empty frames, the kick's press and five more frames: the kick lands
            // ten frames after the forward press.
            Step(early, 0, L);
            Step(early, 0, 0, 4);
            Kick(early, 0);
            Step(early, 0, 0);
            Assert.Equal(Fighter.ACTION_DAMAGE, early.fighter2.currentActionID);
        }

        [Fact]
        public void GuardingWithoutShieldsBreaksTheGuardAndTheSecondPressKOs()
        {
            GameState gs = Fight();
            Step(gs, R, 0, 40);
            // Each guarded kick takes one shield, 3 to 2 to 1 to 0; 30 frames let both recover,
            // and 7 frames of walking close the distance again.
            for (int shields = 2; shields >= 0; shields--)
            {
                Kick(gs, R);
                Step(gs, 0, 0, 30);
                Assert.Equal(shields, gs.fighter2.guardHealth);
                Step(gs, R, 0, 7);
            }
            // The fourth kick is guarded with no shield left, and the second press follows at
            // once.
            Kick(gs, R);
            Step(gs, A, 0);
            Step(gs, 0, 0);
            Assert.Equal(Fighter.ACTION_GUARD_BREAK, gs.fighter2.currentActionID);
            Step(gs, 0, 0, 12);
            // The second press's hit on the broken guard ends the round.
            Assert.Equal(GameState.RoundState.KO, gs.currentRoundState);
            Assert.True(gs.fighter2.isDead);
        }

        [Fact]
        public void KOsCountRoundsUntilThreeWinTheMatchAndInitRoundStartsOver()
        {
            GameState gs = Fight();
            for (uint round = 1; round <= 3; round++)
            {
                Step(gs, R, 0, 40);
                Kick(gs, 0);
                // The second press held two frames lands the KO as in the other tests.
                Step(gs, A, 0, 2);
                Step(gs, 0, 0, 12);
                Assert.Equal(GameState.RoundState.KO, gs.currentRoundState);
                Assert.Equal(Fighter.ACTION_DEAD, gs.fighter2.currentActionID);
                Assert.Equal(round, gs.fighter1RoundWon);
                Assert.Equal(0u, gs.fighter2RoundWon);
                // KO and END frames plus two reach the next round's Intro.
                Step(gs, 0, 0, GameState.KO_FRAME + GameState.END_FRAME + 2);
                if (round < 3)
                {
                    // The next round: fresh fighters at their start positions, the wins kept.
                    Assert.Equal(GameState.RoundState.Intro, gs.currentRoundState);
                    // Player 1 starts on the left at -START_POSITION_X.
                    Assert.Equal(-GameState.START_POSITION_X, gs.fighter1.positionX);
                    Assert.False(gs.fighter2.isDead);
                    Step(gs, 0, 0, GameState.INTRO_FRAME + 1);
                }
            }
            // After the third win the match goes to EndWait, not another Intro.
            Assert.Equal(GameState.RoundState.EndWait, gs.currentRoundState);
            Step(gs, 0, 0, GameState.END_WAIT_FRAME + 1);
            Assert.Equal(GameState.RoundState.Result, gs.currentRoundState);
            // Inputs on the result state do not leave it for 300 frames.
            Step(gs, R, A, 300);
            Assert.Equal(GameState.RoundState.Result, gs.currentRoundState);

            // InitRound also clears the match's wins.
            gs.InitRound();
            Assert.Equal(0u, gs.fighter1RoundWon);
            Assert.Equal(GameState.RoundState.Intro, gs.currentRoundState);
        }

        [Fact]
        public void ASavedStateLoadsBackAndResumesIdentically()
        {
            // Each frame's inputs come from its index: P1 walks for 40 frames and then kicks on
            // every ninth; P2 walks while i % 13 < 4 and kicks on every 17th; at i = 18 P1 kicks
            // and P2, with 18 % 13 = 5 and 18 % 17 = 1, sends nothing.
            ulong[][] script = Enumerable.Range(0, 240).Select(i => new[] { i < 40 ? R : i % 9 == 0 ? A : 0, i % 13 < 4 ? R : i % 17 == 0 ? A : 0 }).ToArray();
            GameState gs = Fight();
            foreach (ulong[] inputs in script.Take(100)) gs.Update(inputs, 0);
            // Saved after the first 100 frames.
            byte[] saved = GameState.ToBytes(gs);
            foreach (ulong[] inputs in script.Skip(100)) gs.Update(inputs, 0);
            byte[] end = GameState.ToBytes(gs);

            // Back into the same object, and into a fresh one.
            foreach (GameState target in new[] { gs, new GameState(data) })
            {
                GameState.FromBytes(target, saved);
                // Saving again straight after loading gives the same bytes.
                Assert.Equal(saved, GameState.ToBytes(target));
                foreach (ulong[] inputs in script.Skip(100)) target.Update(inputs, 0);
                // Replaying the remaining 140 frames gives the same bytes as the uninterrupted
                // run.
                Assert.Equal(end, GameState.ToBytes(target));
            }
        }

        #endregion
    }
}
