/*
 * Checks the battle input words of InputManager: a tap pressed and released between reads still
 * shows up in GetBattleInputBuffers, ClearBattleInputBuffers drops such a latched tap, and a
 * rebound key outlives an engine reset and drives player one's word. Each test builds the
 * component on a new GameObject inside a Game, which starts from a fresh prefs file with every key
 * released.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Footsies.Tests
{
    public class InputManagerTests
    {
        static InputManager Create()
        {
            InputManager input = new GameObject("Input").AddComponent<InputManager>();
            // One frame is stepped after AddComponent so the new component has run once before any
            // key is pressed.
            Game.Frames(1);
            return input;
        }

        [Fact]
        public void BattleWordsLatchTapsBetweenReadsAndClearDropsThem()
        {
            using Game game = new Game();
            InputManager input = Create();

            Keyboard.current.SetKey(Key.D, true);
            Keyboard.current.SetKey(Key.Enter, true);
            Game.Frames(1);
            Keyboard.current.SetKey(Key.D, false);
            Keyboard.current.SetKey(Key.Enter, false);
            // Both keys are already released two frames before the read, so the words hold them
            // only because taps are latched until read.
            Game.Frames(2);
            ulong[] words = input.GetBattleInputBuffers();
            Assert.Equal(InputManager.INPUT_RIGHT, words[0]);
            Assert.Equal(InputManager.INPUT_ATTACK, words[1]);

            Keyboard.current.SetKey(Key.A, true);
            Game.Frames(1);
            Keyboard.current.SetKey(Key.A, false);
            Game.Frames(1);
            // The A tap is still latched here, so the zero word shows the clear dropped it rather
            // than a read.
            input.ClearBattleInputBuffers();
            Assert.Equal(0ul, input.GetBattleInputBuffers()[0]);
        }

        [Fact]
        public void ReboundKeyIsSavedAndDrivesTheBattleWord()
        {
            using Game game = new Game();
            Create().SetCommandKey(InputManager.Command.p1Left, Key.J);

            // After the reset a second InputManager is created; J coming back from it shows the
            // binding was saved to prefs, not held by the first instance.
            EngineHost.Reset();
            InputManager input = Create();
            Assert.Equal(Key.J, input.GetCommandKey(InputManager.Command.p1Left));
            Keyboard.current.SetKey(Key.J, true);
            Game.Frames(1);
            Assert.Equal(InputManager.INPUT_LEFT, input.GetBattleInputBuffers()[0]);

            input.SetDefaultCommandKey();
            Assert.Equal(Key.A, input.GetCommandKey(InputManager.Command.p1Left));
        }
    }
}
