/*
 * Boots the game through the test host, drives it with scripted key presses and waits, and checks
 * what the start-up, the main menu carousel and the options show afterwards. Each test owns a
 * disposable Game, so engine state and saved options start fresh per test, while Restart keeps
 * what was saved. The menu is asserted through the text dump from "show" and through GameManager
 * fields.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Footsies.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartUpShowsLoadingThenTheTitleWithTheSavedOptions()
        {
            using Game game = new Game();
            // Each option is moved once before the restart, so the assertions below prove that the
            // changed values were saved and loaded again rather than left in memory.
            game.Boot();
            GameManager.Instance.ChangeColorPaletteNum(false);
            GameManager.Instance.ChangeHitEffectNum(false);
            GameManager.Instance.SetButtonCheck(true);
            GameManager.Instance.SetOptionVsync(false);

            game.Restart();
            // Right after the restart the loading text is up; only after a few more waits does the
            // title with the arcade entry appear.
            Assert.Contains("GameManager/loadingText: \"LOADING", game.Run("wait 1", "show"));
            Assert.Contains("MainMenu/menuSpriteImage <menuSpriteArcade>", game.Run("wait 5", "show"));
            // Start-up must land on scene 1 without ever loading scene 2.
            Assert.Equal(1, EngineHost.activeSceneIndex);
            Assert.DoesNotContain(2, EngineHost.LoadedScenes);
            // Both option wrap-arounds reached the far end and came back after the restart.
            Assert.Equal(GameManager.colorPaletteMax, GameManager.Instance.colorPaletteNum);
            Assert.Equal(-1, GameManager.Instance.hitEffectNum);
            Assert.True(GameManager.Instance.isButtonCheck);
            Assert.False(GameManager.Instance.isOptionVsyncOn);
            // The saved vsync flag must also reach the engine setting, not only the GameManager
            // field.
            Assert.Equal(0, QualitySettings.vSyncCount);
        }

        [Fact]
        public void CarouselWrapsBothWaysThroughTheEightEntries()
        {
            using Game game = new Game();
            game.Boot();
            game.Run("wait 30");
            // From index 0, one step left lands on the exit entry, so the carousel wraps from the
            // first entry to the last.
            Assert.Contains("<menuSpriteVsExit>", game.Run("key LeftArrow", "wait 40", "show"));
            Assert.Contains("<menuSpriteArcade>", game.Run("key RightArrow", "wait 40", "show"));
            // Eight steps with D from arcade must come back to index 0, which also shows that D
            // moves like RightArrow.
            for (int i = 0; i < 8; i++) game.Run("key D", "wait 40");
            Assert.Contains("MainMenu/menuSpriteImage <menuSpriteArcade>", game.Run("show"));
            Assert.Equal(0, GameManager.Instance.mainMenuSelectIndex);
        }

        [Fact]
        public void MenuIgnoresInputWhileASubMenuIsOpen()
        {
            using Game game = new Game();
            game.Boot();
            game.Run("wait 30");
            // Six steps right from index 0 reach entry 6, which Enter opens as the options
            // sub-menu.
            for (int i = 0; i < 6; i++) game.Run("key RightArrow", "wait 40");
            game.Run("key Enter", "wait 20");
            Assert.Contains("OptionController/", game.Run("show"));
            // While the sub-menu is open the arrow press must leave the index at 6; after Escape
            // the same press moves it to 7.
            game.Run("key RightArrow", "wait 40");
            Assert.Equal(6, GameManager.Instance.mainMenuSelectIndex);
            game.Run("key Escape", "wait 30", "key RightArrow", "wait 40");
            Assert.Equal(7, GameManager.Instance.mainMenuSelectIndex);

            // A title scene whose mobile options controller is left unassigned still takes input.
            game.Restart();
            // Title is a non-public static scene builder, so it is looked up by reflection and
            // rebuilt inside a replacement registration for scene 1.
            MethodInfo title = typeof(FootsiesPlayer.Scenes).GetMethod("Title", BindingFlags.NonPublic | BindingFlags.Static);
            EngineHost.RegisterScene(1, () =>
            {
                title.Invoke(null, null);
                MainMenuController mainMenu = EngineHost.AllObjects.First(g => g.name == "MainMenu").GetComponent<MainMenuController>();
                // The field is cleared after the scene is built, before the menu handles any
                // input.
                FootsiesPlayer.Scene.Set(mainMenu, "optionControllerMobile", null);
            });
            game.Run("wait 30");
            int index = GameManager.Instance.mainMenuSelectIndex;
            game.Run("key RightArrow", "wait 40");
            // The modulo keeps the check valid even if the saved index was 7 and wraps to 0.
            Assert.Equal((index + 1) % 8, GameManager.Instance.mainMenuSelectIndex);
        }

        [Fact]
        public void ExitQuitsThePlayer()
        {
            using Game game = new Game();
            game.Boot();
            // One step left from the first entry reaches exit, and Enter on it must set the
            // player's quit flag within two waits.
            game.Run("wait 30", "key LeftArrow", "wait 40", "key Enter", "wait 2");
            Assert.True(game.player.isQuit);
        }
    }
}
