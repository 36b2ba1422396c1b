/*
 * Drives the title's menus as a user would, through player commands run by Game ("key", "wait",
 * "click", "pads", "show"), and checks the printed "show" text together with the state on
 * GameManager, InputManager, SoundManager and PlayerPrefs. Open and the prefs callback set up the
 * start point; tests that check saving call Restart, which boots again on the same prefs file, and
 * then read the values back. Scene 1 is where the title and its menus stay, and scene 2 is where
 * each started mode's battle runs.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Footsies.Tests
{
    public class MenuTests
    {
        // Boots to the title, turns the carousel to the entry (Arcade 0 .. Exit 7) and confirms it.
        static Game Open(int entry, System.Action prefs = null)
        {
            Game game = new Game();
            // The callback runs after the Game has pointed the prefs at its new file but before
            // Boot, so the booted game reads whatever it sets.
            prefs?.Invoke();
            game.Boot();
            game.Run("wait 30");
            string key = entry <= 4 ? "RightArrow" : "LeftArrow";
            // The carousel wraps, so the shorter way round is taken: entry 4 takes four RightArrow
            // presses, entry 6 takes 8 - 6 = 2 LeftArrow presses, and entry 0 takes none.
            for (int i = 0; i < (entry <= 4 ? entry : 8 - entry); i++) game.Run("key " + key, "wait 40");
            game.Run("key Enter", "wait 20");
            return game;
        }

        /// <summary>
        /// Builds n "key DownArrow", "wait 1" pairs, so Down(2) gives four commands and Down(0)
        /// gives none, which lets row 0 of a menu be chosen with no move.
        /// </summary>
        static string[] Down(int n) => Enumerable.Repeat(new[] { "key DownArrow", "wait 1" }, n).SelectMany(x => x).ToArray();

        [Fact]
        public void OptionsHubOpensMovesAndClosesFromItsExitEntry()
        {
            using Game game = Open(6);
            Assert.Contains("selected: OptionController/OptionGameButton", game.Run("show"));
            Assert.Contains("selected: OptionController/OptionVideoButton", game.Run(Down(1).Append("show").ToArray()));
            // Four more rows past the video entry reach the exit entry, the sixth of the options
            // hub.
            game.Run(Down(4));
            Assert.Contains("selected: OptionController/ExitButton", game.Run("show"));
            Assert.DoesNotContain("OptionController/ExitButton/Label", game.Run("key Enter", "wait 20", "show"));
            // Moving the carousel from the options entry (6) to 7 shows the main menu has the
            // input again once the hub is closed.
            game.Run("key RightArrow", "wait 40");
            Assert.Equal(7, GameManager.Instance.mainMenuSelectIndex);
        }

        [Fact]
        public void GameOptionsToggleEachRowAndAreSavedAcrossARestart()
        {
            using Game game = Open(6);
            // Enter opens the game options from the hub's first entry, and RightArrow changes the
            // first row, hit confirm, to OFF.
            game.Run("key Enter", "wait 20", "key RightArrow", "wait 15");
            // The three passes change, in turn, background text, button check and hit effect,
            // giving the values asserted below.
            foreach (string key in new[] { "LeftArrow", "RightArrow", "LeftArrow" }) game.Run("key DownArrow", "wait 1", "key " + key, "wait 15");
            string shown = game.Run("show");
            Assert.Contains("OptionMenuGame/HitConfirmUIText: \"OFF\"", shown);
            Assert.Contains("OptionMenuGame/BackgroundTextText: \"OFF\"", shown);
            Assert.Contains("OptionMenuGame/ButtonCheckText: \"ON\"", shown);
            Assert.Contains("OptionMenuGame/HitEffectText: \"RANDOM\"", shown);

            // Restart quits and boots on the same prefs file, so the fields below can only hold
            // these values if they were saved.
            game.Restart();
            game.Run("wait 5");
            Assert.False(GameManager.Instance.enableHitConfirmUI);
            Assert.False(GameManager.Instance.enableBackgroundText);
            Assert.True(GameManager.Instance.isButtonCheck);
            // The RANDOM hit effect is kept as -1.
            Assert.Equal(-1, GameManager.Instance.hitEffectNum);
        }

        [Fact]
        public void VideoOptionsChangeResolutionFullScreenVsyncAndAnUnlockedPalette()
        {
            using Game game = Open(6);
            game.Run("key DownArrow", "wait 1", "key Enter", "wait 20");
            Assert.Contains("OptionMenuVideo/ResolutionText: \"1920 x 1080\"", game.Run("show"));
            // LeftArrow steps the resolution down to 1600 x 900; the three rows after it turn full
            // screen on, vsync off and the palette to 1.
            game.Run("key LeftArrow", "wait 35", "key DownArrow", "wait 1", "key RightArrow", "wait 35",
                "key DownArrow", "wait 1", "key RightArrow", "wait 15", "key DownArrow", "wait 1", "key RightArrow", "wait 15");
            string shown = game.Run("show");
            Assert.Contains("OptionMenuVideo/ResolutionText: \"1600 x 900\"", shown);
            Assert.Contains("OptionMenuVideo/FullScreenText: \"ON\"", shown);
            Assert.Contains("OptionMenuVideo/VsyncText: \"OFF\"", shown);
            Assert.Contains("OptionMenuVideo/DarkThemeText: \"1\"", shown);
            // Turning vsync off in the menu reaches the engine's QualitySettings at once, not just
            // the label.
            Assert.Equal(0, QualitySettings.vSyncCount);

            game.Run("key Escape", "wait 20");
            game.Restart();
            game.Run("wait 5");
            Assert.Equal(1, GameManager.Instance.colorPaletteNum);
            Assert.False(GameManager.Instance.isOptionVsyncOn);
            // The screen mode comes back with the restart, as a standalone player keeps it.
            shown = game.Run("wait 30", "key LeftArrow", "wait 40", "key LeftArrow", "wait 40", "key Enter", "wait 20",
                "key DownArrow", "wait 1", "key Enter", "wait 20", "show");
            Assert.Contains("OptionMenuVideo/ResolutionText: \"1600 x 900\"", shown);
            Assert.Contains("OptionMenuVideo/FullScreenText: \"ON\"", shown);
        }

        [Fact]
        public void LockedPalettesShowCrossedAndCloseBackToTheLastUnlockedOne()
        {
            // One arcade clear unlocks palettes 0..2; left from 0 wraps to the locked 11.
            using Game game = Open(6, () => PlayerPrefs.SetInt(GameManager.SAVE_ARCADE_CLEAR_COUNT, 1));
            game.Run("key DownArrow", "wait 1", "key Enter", "wait 20");
            game.Run(Down(3));
            Assert.Contains("OptionMenuVideo/DarkThemeText: \"X11X\"", game.Run("key LeftArrow", "wait 15", "show"));
            Assert.Contains("OptionMenuVideo/DarkThemeText: \"0\"", game.Run("key RightArrow", "wait 15", "show"));
            game.Run("key RightArrow", "wait 15", "key RightArrow", "wait 15");
            Assert.Contains("OptionMenuVideo/DarkThemeText: \"X3X\"", game.Run("key RightArrow", "wait 15", "show"));
            // Escape is pressed while the locked 3 is shown, yet both the live setting and the
            // saved one are 2, the last unlocked palette.
            game.Run("key Escape", "wait 5");
            Assert.Equal(2, GameManager.Instance.colorPaletteNum);
            Assert.Equal(2, PlayerPrefs.GetInt(GameManager.OPTION_COLOR_PALETTE_NUM));
        }

        [Fact]
        public void AudioOptionsStepVolumesSavedAndTheSoundTestPlaysItsClip()
        {
            using Game game = Open(6);
            // The played list is emptied so Last and Count below see only the clips this test
            // plays.
            AudioSource.played.Clear();
            game.Run(Down(2));
            // Enter opens the audio options two entries down the hub; one Left gives music 40%,
            // one Right on the next row gives sound effects 60%, and one Right on the sound test
            // moves it to KNEE and plays its clip.
            game.Run("key Enter", "wait 20", "key LeftArrow", "wait 15", "key DownArrow", "wait 1", "key RightArrow", "wait 15",
                "key DownArrow", "wait 1", "key RightArrow", "wait 15");
            string shown = game.Run("show");
            Assert.Contains("OptionMenuAudio/MusicText: \"40%\"", shown);
            Assert.Contains("OptionMenuAudio/SEText: \"60%\"", shown);
            Assert.Contains("OptionMenuAudio/SoundTestText: \"KNEE\"", shown);
            Assert.Equal("SoundTestKNEE", AudioSource.played.Last());
            // Clicking the sound test button plays the shown clip once more, so KNEE is counted
            // twice.
            game.Run("click SoundTestButton");
            Assert.Equal(2, AudioSource.played.Count(c => c == "SoundTestKNEE"));

            game.Restart();
            game.Run("wait 5");
            // The percentages are kept as fractions, 40% as 0.4 and 60% as 0.6, compared to three
            // decimal places.
            Assert.Equal(0.4f, SoundManager.Instance.bgmVolume, 3);
            Assert.Equal(0.6f, SoundManager.Instance.seVolume, 3);
        }

        [Fact]
        public void OptionValuesWrapOrStopAtTheirEnds()
        {
            // Hit effect wraps RANDOM -> LIKE, the sound test KICK -> BREAK, volume stops at 100%.
            using Game game = Open(6);
            game.Run("key Enter", "wait 20");
            game.Run(Down(3));
            // This first Left reaches RANDOM, so the next one shows the wrap.
            game.Run("key LeftArrow", "wait 15");
            Assert.Contains("OptionMenuGame/HitEffectText: \"LIKE\"", game.Run("key LeftArrow", "wait 15", "show"));
            // Escape closes the game options, and two rows down from the hub's first entry open
            // the audio options.
            game.Run("key Escape", "wait 20", "key DownArrow", "wait 1", "key DownArrow", "wait 1", "key Enter", "wait 20");
            // Seven steps up from the starting music volume pass 100%, and the value stays there.
            for (int i = 0; i < 7; i++) game.Run("key RightArrow", "wait 15");
            Assert.Contains("OptionMenuAudio/MusicText: \"100%\"", game.Run("show"));
            game.Run(Down(2));
            Assert.Contains("OptionMenuAudio/SoundTestText: \"BREAK\"", game.Run("key LeftArrow", "wait 15", "show"));
        }

        [Fact]
        public void KeyConfigCapturesTheNextKeyResetsAndTheSavedKeyDrivesTheBattle()
        {
            using Game game = Open(6);
            // The fourth hub entry opens the key config; Enter on its first row, P1 left, starts a
            // capture shown as an empty bracket.
            game.Run(Down(3));
            game.Run("key Enter", "wait 20", "key Enter", "wait 10");
            Assert.Contains("KeyConfig/P1LeftText: \"[          ]\"", game.Run("show"));
            Assert.Contains("KeyConfig/P1LeftText: \"J\"", game.Run("key J", "wait 15", "show"));
            // RightArrow moves from the P1 left row to the P2 left row before its capture takes K.
            game.Run("key RightArrow", "wait 1", "key Enter", "wait 10", "key K", "wait 15");
            Assert.Contains("KeyConfig/P2LeftText: \"K\"", game.Run("show"));

            game.Restart();
            game.Run("wait 5");
            InputManager input = InputManager.Instance;
            Assert.Equal(Key.J, input.GetCommandKey(InputManager.Command.p1Left));
            // K, saved for P2 left, held one frame sets INPUT_LEFT in the second word, the one for
            // player two.
            Keyboard.current.SetKey(Key.K, true);
            Game.Frames(1);
            Keyboard.current.SetKey(Key.K, false);
            Assert.Equal(InputManager.INPUT_LEFT, input.GetBattleInputBuffers()[1]);

            // Reset to default from the menu.
            game.Run("wait 30", "key LeftArrow", "wait 40", "key LeftArrow", "wait 40", "key Enter", "wait 20");
            // The third row down from P1 left is the reset row; Enter on it restores the default
            // keys.
            game.Run(Down(3));
            game.Run("key Enter", "wait 20");
            game.Run(Down(3));
            string shown = game.Run("key Enter", "wait 5", "show");
            Assert.Contains("KeyConfig/P1LeftText: \"A\"", shown);
            Assert.Contains("KeyConfig/P2LeftText: \"LeftArrow\"", shown);
            // The reset is saved at once: the prefs hold the Key value of A under P1 left.
            Assert.Equal((int)Key.A, PlayerPrefs.GetInt("KEYCONFIG_P1_LEFT"));
        }

        [Fact]
        public void KeyCaptureCancelKeepsTheBindingAndOnlyCommandRowsCapture()
        {
            using Game game = Open(6);
            game.Run(Down(3));
            // Escape during the capture cancels it, leaving A on P1 left and that row selected.
            game.Run("key Enter", "wait 20", "key Enter", "wait 10", "key Escape", "wait 15");
            string shown = game.Run("show");
            Assert.Contains("KeyConfig/P1LeftText: \"A\"", shown);
            Assert.Contains("selected: KeyConfig/P1LeftButton", shown);
            // Cancel during the capture did not close the menu; the next one does.
            Assert.DoesNotContain("KeyConfig/", game.Run("key Escape", "wait 5", "show"));
        }

        [Fact]
        public void TrainingMenuShowsTheHighScoresAndEachEntryStartsItsMode()
        {
            // The modes are listed in the training menu's row order, so row i must start modes[i].
            BattleMode[] modes = { BattleMode.LocalVsFreeTraining, BattleMode.LocalVsHitConfirm, BattleMode.LocalVsWhiffPunish, BattleMode.LocalVsParry, BattleMode.LocalVsTutorial };
            using Game game = new Game();
            // The scores are saved before Boot so the training menu must read them from prefs.
            PlayerPrefs.SetInt(GameManager.SAVE_HIGHSCORE_HITCONFIRM, 3);
            PlayerPrefs.SetInt(GameManager.SAVE_HIGHSCORE_WHIFFPUNISH, 5);
            PlayerPrefs.SetInt(GameManager.SAVE_HIGHSCORE_PARRY, 7);
            game.Boot();
            game.Run("wait 30");
            // Four RightArrow presses turn the carousel to the training entry.
            for (int i = 0; i < 4; i++) game.Run("key RightArrow", "wait 40");
            for (int row = 0; row < modes.Length; row++)
            {
                // Every pass presses only Enter to reopen the training menu, so the title must
                // come back with the carousel still on that entry.
                string shown = game.Run("key Enter", "wait 20", "show");
                Assert.Contains("TrainingMenu/HitConfirmScore: \"3\"", shown);
                Assert.Contains("TrainingMenu/WhiffPunishScore: \"5\"", shown);
                Assert.Contains("TrainingMenu/ParryScore: \"7\"", shown);
                game.Run(Down(row));
                game.Run("key Enter", "wait 1");
                Assert.Equal(2, EngineHost.activeSceneIndex);
                Assert.Equal(modes[row], GameManager.Instance.battleMode);
                // Loading the title and waiting ten frames brings back the main menu for the next
                // row.
                GameManager.Instance.LoadTitleScene();
                game.Run("wait 10");
            }
        }

        [Fact]
        public void TitleLogoShowsTurboAndSwitchesOnEachClick()
        {
            using Game game = new Game();
            game.Boot();
            // Each click on the logo switches between the turbo and normal images.
            Assert.Contains("Logo <LogoTurbo>", game.Run("wait 30", "show"));
            Assert.Contains("Logo <LogoNormal>", game.Run("click Logo", "show"));
            Assert.Contains("Logo <LogoTurbo>", game.Run("click Logo", "show"));
        }

        [Fact]
        public void TrainingMenuVideoLinkOpensTheTutorialVideo()
        {
            using Game game = Open(4);
            System.IO.TextWriter stderr = System.Console.Error;
            System.IO.StringWriter log = new System.IO.StringWriter();
            // The engine prints the OpenURL call to standard error, so that stream is redirected
            // into a StringWriter to be checked; finally restores it even if the click throws.
            System.Console.SetError(log);
            try
            {
                game.Run("click TutorialVideoButton", "wait 1");
            }
            finally
            {
                System.Console.SetError(stderr);
            }
            Assert.Contains("Application.OpenURL: https://youtu.be/7LNmRAD_evk", log.ToString());
            // Opening the video leaves the game on the title scene.
            Assert.Equal(1, EngineHost.activeSceneIndex);
        }

        [Fact]
        public void PadsAloneMoveTheTrainingMenuUpAndDownAndStartADrill()
        {
            using Game game = new Game();
            game.Boot();
            // Two pads are connected and the menus are driven by pad 1 alone, with no keyboard
            // key.
            game.Run("pads 2", "wait 30");
            for (int i = 0; i < 4; i++) game.Run("key pad1/dpad/right", "wait 40");
            // The south button opens the training menu, then one step down on the stick and one on
            // the dpad move two rows, so the stick up back to the hit confirm row shows both
            // inputs move the selection.
            game.Run("key pad1/buttonSouth", "wait 20", "key pad1/leftStick/down", "wait 1", "key pad1/dpad/down", "wait 1");
            Assert.Contains("selected: TrainingMenu/HitConfirmButton", game.Run("key pad1/leftStick/up", "wait 1", "show"));
            game.Run("key pad1/buttonSouth", "wait 1");
            Assert.Equal(2, EngineHost.activeSceneIndex);
            Assert.Equal(BattleMode.LocalVsHitConfirm, GameManager.Instance.battleMode);
        }

        [Fact]
        public void VersusCPUMenuShowsScoresPicksArcadeOpponentsByNameAndStartsEachMode()
        {
            using Game game = new Game();
            PlayerPrefs.SetInt(GameManager.SAVE_HIGHSCORE_SURVIVAL, 4);
            PlayerPrefs.SetInt(GameManager.SAVE_HIGHSCORE_ARCADE_SURVIVAL, 9);
            game.Boot();
            // Two RightArrow presses turn the carousel to the VS CPU entry.
            game.Run("wait 30", "key RightArrow", "wait 40", "key RightArrow", "wait 40");
            string shown = game.Run("key Enter", "wait 20", "show");
            Assert.Contains("VersusCPUMenu/SurvivalScoreText: \"4\"", shown);
            Assert.Contains("VersusCPUMenu/ArcadeSurvivalScoreText: \"9\"", shown);
            Assert.Contains("VersusCPUMenu/VersusArcadeText: \"SPAMMER\"", shown);
            // Left from the first opponent wraps to the sixth, right from it back to the first.
            game.Run("key DownArrow", "wait 1");
            Assert.Contains("VersusCPUMenu/VersusArcadeText: \"ROLLBACKER\"", game.Run("key LeftArrow", "wait 10", "show"));
            game.Run("key RightArrow", "wait 10");
            Assert.Contains("VersusCPUMenu/VersusArcadeText: \"BLOCKER\"", game.Run("key RightArrow", "wait 10", "show"));
            // Enter on the arcade row with BLOCKER shown starts the arcade CPU mode with opponent
            // index 1.
            game.Run("key Enter", "wait 1");
            Assert.Equal(2, EngineHost.activeSceneIndex);
            Assert.Equal(BattleMode.LocalVsArcadeCPU, GameManager.Instance.battleMode);
            Assert.Equal(1, GameManager.Instance.arcadeModeIndex);

            // The modes follow the VS CPU menu's row order; row 1 was started above, so the loop
            // takes 0, 2 and 3.
            BattleMode[] modes = { BattleMode.LocalVsCPU, BattleMode.LocalVsArcadeCPU, BattleMode.Survival, BattleMode.ArcadeSurvival };
            foreach (int row in new[] { 0, 2, 3 })
            {
                GameManager.Instance.LoadTitleScene();
                // Enter from the title reopens the VS CPU menu because the carousel is still on
                // its entry.
                game.Run("wait 10", "key Enter", "wait 20");
                game.Run(Down(row));
                game.Run("key Enter", "wait 1");
                Assert.Equal(2, EngineHost.activeSceneIndex);
                Assert.Equal(modes[row], GameManager.Instance.battleMode);
            }
        }

        [Fact]
        public void ButtonCheckReadiesEachPlayerOnAOneSecondHoldAndStartsTheLocalBattle()
        {
            using Game check = Open(1, () => PlayerPrefs.SetInt(GameManager.OPTION_BUTTONCHECK_ON, 1));
            Assert.Contains("ButtonCheck/readyTextP1: \"HOLD\\nATTACK\"", check.Run("show"));
            // With 60 frames a second, a 50-frame hold of Space, player one's attack, falls short
            // of one second and readies no one.
            string shown = check.Run("key Space 50", "show");
            Assert.DoesNotContain("READY!", shown);
            // A 65-frame hold passes one second and readies player one only; Enter, player two's
            // attack, held as long readies player two.
            shown = check.Run("key Space 65", "show");
            Assert.Contains("ButtonCheck/readyTextP1: \"READY!\"", shown);
            Assert.Contains("ButtonCheck/readyTextP2: \"HOLD\\nATTACK\"", shown);
            Assert.Contains("ButtonCheck/readyTextP2: \"READY!\"", check.Run("key Enter 65", "show"));
            // With both players ready, the local battle loads within 70 frames.
            check.Run("wait 70");
            Assert.Equal(2, EngineHost.activeSceneIndex);
            Assert.Equal(BattleMode.LocalVsPlayer, GameManager.Instance.battleMode);
        }

        [Fact]
        public void ButtonCheckCancelClosesBackToTheMainMenu()
        {
            using Game game = Open(1, () => PlayerPrefs.SetInt(GameManager.OPTION_BUTTONCHECK_ON, 1));
            // Escape closes the button check screen without a battle.
            Assert.DoesNotContain("ButtonCheck/", game.Run("key Escape", "wait 20", "show"));
            // The carousel moves from VS PLAYER (1) to 2, showing the main menu took the input
            // back on the title scene.
            game.Run("key RightArrow", "wait 40");
            Assert.Equal(1, EngineHost.activeSceneIndex);
            Assert.Equal(2, GameManager.Instance.mainMenuSelectIndex);
        }

        [Fact]
        public void ModesAssignConnectedPadsFirstAndPadAssignReportsFailureOnCancel()
        {
            using Game game = Open(0);
            // With no pad connected, Arcade asks for no pad assignment and goes straight to the
            // battle intro.
            Assert.False(InputManager.Instance.shouldAssignPad);
            Assert.Equal(BattleMode.Arcade, GameManager.Instance.battleMode);
            Assert.Equal((int)GameManager.SceneIndex.BattleIntro, EngineHost.activeSceneIndex);

            // VS PLAYER with the button check off goes straight to the local battle.
            GameManager.Instance.LoadTitleScene();
            // One RightArrow reaches VS PLAYER, which starts the battle at once since the button
            // check is off.
            game.Run("wait 10", "key RightArrow", "wait 40", "key Enter", "wait 1");
            Assert.Equal(2, EngineHost.activeSceneIndex);
            Assert.Equal(BattleMode.LocalVsPlayer, GameManager.Instance.battleMode);

            // One pad for VS PLAYER's two: the pad screen waits, and the pad's cancel stays on the main menu.
            GameManager.Instance.LoadTitleScene();
            // One pad pressing south on VS PLAYER opens the pad screen, which waits for a second
            // controller.
            Assert.Contains("PadAssign/messageText: \"CONNECT TWO CONTROLLERS\"", game.Run("pads 1", "wait 10", "key pad1/buttonSouth", "wait 5", "show"));
            // The pad's east button closes the pad screen and leaves the game on the title with no
            // pad assigned.
            Assert.DoesNotContain("PadAssign/", game.Run("key pad1/buttonEast", "wait 5", "show"));
            Assert.Equal(1, EngineHost.activeSceneIndex);
            Assert.False(InputManager.Instance.isPadAssigned);

            // Two pads: both icons, the pad screen assigns them, then the battle, where pad 2 moves player 2.
            string shown = game.Run("pads 2", "wait 20", "show");
            Assert.Contains("MainMenu/Controller2P <controller>", shown);
            // With two pads connected, south on VS PLAYER lets the pad screen assign both, and the
            // battle loads within 40 frames.
            game.Run("key pad1/buttonSouth", "wait 40");
            Assert.Equal(2, EngineHost.activeSceneIndex);
            Assert.True(InputManager.Instance.isPadAssigned);
            // The battle's BattleCore is found among all live objects to reach player two's
            // fighter.
            Fighter p2 = EngineHost.AllObjects.Select(g => g.GetComponent<BattleCore>()).First(c => c != null).fighter2;
            int x = p2.positionX;
            game.Run("key pad2/dpad/left 10");
            // Holding pad 2's dpad left for ten frames moves player two 500 position units a
            // frame, 10 × 500 = 5000 in all.
            Assert.Equal(x - 10 * 500, p2.positionX);
        }
    }
}
