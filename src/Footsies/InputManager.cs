using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Footsies
{
    /// <summary>
    /// Reads the keyboard, the pads and the on-screen touch buttons for menus and battle. Holds
    /// the key bindings of both players and the touch button layout, both saved in PlayerPrefs.
    /// Battle input words use bit 1 for left, bit 2 for right and bit 4 for attack, in screen
    /// directions; the fighter turns them into forward and backward by its facing.
    /// </summary>
    public class InputManager : Singleton<InputManager>
    {
        /// <summary>
        /// The six rebindable commands. Key config names them p1Left..p2Attack and the button
        /// display names them LEFT..ATTACK_P2; both names share one value.
        /// </summary>
        public enum Command
        {
            p1Left = 0,
            p1Right = 1,
            p1Attack = 2,
            p2Left = 3,
            p2Right = 4,
            p2Attack = 5,

            LEFT = p1Left,
            RIGHT = p1Right,
            ATTACK = p1Attack,
            LEFT_P2 = p2Left,
            RIGHT_P2 = p2Right,
            ATTACK_P2 = p2Attack,
        }

        /// <summary>
        /// Offset and size steps of one touch button, changed one step at a time by the touch
        /// button config menu. A class, so the menu edits the stored object in place.
        /// </summary>
        public class TouchButtonConfiguration
        {
            /// <summary>
            /// Offsets from the base position in steps of TOUCH_OFFSET_STEP pixels, and the size
            /// change in steps of TOUCH_SIZE_STEP of the base size.
            /// </summary>
            public int offsetX;
            public int offsetY;
            public int size;

            public void SetDefault()
            {
                offsetX = 0;
                offsetY = 0;
                size = 0;
            }
        }

        #region Constants
        public const int PLAYER_NUM = 2;
        public const ulong INPUT_LEFT = 1ul;
        public const ulong INPUT_RIGHT = 2ul;
        public const ulong INPUT_ATTACK = 4ul;

        private const int COMMAND_NUM = 6;
        private const int COMMANDS_PER_PLAYER = 3;

        /// <summary>
        /// Default bindings in Command order: player 1 on A, D and Space, player 2 on the arrow
        /// keys and Enter.
        /// </summary>
        private static readonly Key[] DEFAULT_KEYS = new Key[]
        {
            Key.A, Key.D, Key.Space,
            Key.LeftArrow, Key.RightArrow, Key.Enter,
        };

        private static readonly string[] KEY_SAVE_NAMES = new string[]
        {
            "KEYCONFIG_P1_LEFT", "KEYCONFIG_P1_RIGHT", "KEYCONFIG_P1_ATTACK",
            "KEYCONFIG_P2_LEFT", "KEYCONFIG_P2_RIGHT", "KEYCONFIG_P2_ATTACK",
        };

        /// <summary>
        /// Menu keys that work whatever the bindings are. Submit and cancel also take the bound
        /// keys: either player's attack key submits (KeyConfigController delays after a capture
        /// because a bound key may be submit), and the left and right keys move the menu cursor.
        /// Space and Enter submit (the lobby chat swallows them so they do not submit while
        /// typing). Escape cancels and pauses; PauseController closes on either.
        /// </summary>
        private static readonly Key[] SUBMIT_KEYS = new Key[] { Key.Enter, Key.NumpadEnter, Key.Space };
        private static readonly Key[] CANCEL_KEYS = new Key[] { Key.Escape, Key.Backspace };
        private static readonly Key[] PAUSE_KEYS = new Key[] { Key.Escape };
        private static readonly Key[] UI_LEFT_KEYS = new Key[] { Key.LeftArrow };
        private static readonly Key[] UI_RIGHT_KEYS = new Key[] { Key.RightArrow };

        /// <summary>
        /// Menu left and right fire on the press, then repeat while held: the callers space the
        /// repeats with their own delay timers, and the pause menu toggles flip once per firing.
        /// </summary>
        private const float UI_REPEAT_DELAY = 0.4f;
        private const float UI_REPEAT_INTERVAL = 0.1f;

        private const float TOUCH_OFFSET_STEP = 5f;
        private const float TOUCH_SIZE_STEP = 0.05f;

        private static readonly string[] TOUCH_SAVE_NAMES = new string[] { "TOUCH_LEFT", "TOUCH_RIGHT", "TOUCH_ATTACK" };
        #endregion

        private Key[] commandKeys = new Key[COMMAND_NUM];

        public TouchButtonConfiguration touchButtonConfigLeft { get; private set; } = new TouchButtonConfiguration();
        public TouchButtonConfiguration touchButtonConfigRight { get; private set; } = new TouchButtonConfiguration();
        public TouchButtonConfiguration touchButtonConfigAttack { get; private set; } = new TouchButtonConfiguration();

        private TouchButtonsController touchButtonsP1;
        private TouchButtonsController touchButtonsP2;

        /// <summary>
        /// battleInputBuffers is the array handed to the battle; callers write into it in place.
        /// latchedInputs collects every bit seen held on a frame since the last read, so a tap
        /// shorter than one game step still reaches the next step.
        /// </summary>
        private ulong[] battleInputBuffers = new ulong[PLAYER_NUM];
        private ulong[] latchedInputs = new ulong[PLAYER_NUM];
        private int lastBattleReadFrame = -1;

        private int uiRepeatFrame = -1;
        private bool[] uiDirectionFired = new bool[2];
        private float[] uiDirectionNextRepeat = new float[2];

        /// <summary>
        /// A pad is connected and the pads have not been assigned since the title opened.
        /// </summary>
        public bool shouldAssignPad
        {
            get
            {
                if (isPadAssigned)
                {
                    return false;
                }

                for (int i = 0; i < PLAYER_NUM; i++)
                {
                    if (IsPadConnected(i))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool isPadAssigned { get; set; }

        #region Unity Methods
        private void Awake()
        {
            LoadCommandKeys();
            LoadTouchButtonConfig();
        }

        private void Update()
        {
            UpdateUIRepeat();

            // Bits held on a frame that no game step read are kept for the next read.
            if (lastBattleReadFrame != Time.frameCount)
            {
                for (int i = 0; i < PLAYER_NUM; i++)
                {
                    latchedInputs[i] |= GetPlayerInput(i);
                }
            }
        }
        #endregion

        #region Battle Input
        /// <summary>
        /// One word per player: what is held now plus anything held on a frame since the last
        /// read. The same array is returned on every call and the battle writes into it.
        /// </summary>
        public ulong[] GetBattleInputBuffers()
        {
            for (int i = 0; i < PLAYER_NUM; i++)
            {
                battleInputBuffers[i] = latchedInputs[i] | GetPlayerInput(i);
                latchedInputs[i] = 0;
            }
            lastBattleReadFrame = Time.frameCount;

            return battleInputBuffers;
        }

        /// <summary>
        /// Drops what was latched since the last read. Buttons still held show up again at the
        /// next read, since the word holds the held state. The array already handed out is left
        /// alone: the tutorial clears in the middle of a step while inputs[1] holds the AI input.
        /// </summary>
        public void ClearBattleInputBuffers()
        {
            for (int i = 0; i < PLAYER_NUM; i++)
            {
                latchedInputs[i] = 0;
            }
            lastBattleReadFrame = Time.frameCount;
        }

        private ulong GetPlayerInput(int player)
        {
            ulong input = 0;
            int first = player * COMMANDS_PER_PLAYER;
            if (IsKeyHeldThisFrame(commandKeys[first]))
            {
                input |= INPUT_LEFT;
            }
            if (IsKeyHeldThisFrame(commandKeys[first + 1]))
            {
                input |= INPUT_RIGHT;
            }
            if (IsKeyHeldThisFrame(commandKeys[first + 2]))
            {
                input |= INPUT_ATTACK;
            }

            return input | GetTouchInput(player) | GetPadInput(player);
        }

        private ulong GetTouchInput(int player)
        {
            TouchButtonsController touch = player == 0 ? touchButtonsP1 : touchButtonsP2;
            if (touch == null || !touch.isActiveAndEnabled)
            {
                return 0;
            }

            ulong input = 0;
            if (touch.isPressLeft)
            {
                input |= INPUT_LEFT;
            }
            if (touch.isPressRight)
            {
                input |= INPUT_RIGHT;
            }
            if (touch.isPressAttack)
            {
                input |= INPUT_ATTACK;
            }
            return input;
        }

        /// <summary>
        /// Held state of one command, from its key or the matching touch button or pad control.
        /// </summary>
        public bool IsCommandPressing(Command command)
        {
            int index = (int)command;
            int player = index / COMMANDS_PER_PLAYER;
            ulong bit = 1ul << (index % COMMANDS_PER_PLAYER);

            return IsKeyHeldThisFrame(commandKeys[index]) || ((GetTouchInput(player) | GetPadInput(player)) & bit) != 0;
        }
        #endregion

        #region UI Input
        public bool IsSubmitPressed()
        {
            return WasAnyPressed(SUBMIT_KEYS)
                || WasKeyPressedThisFrame(commandKeys[(int)Command.p1Attack])
                || WasKeyPressedThisFrame(commandKeys[(int)Command.p2Attack])
                || WasAnyPadPressed(pad => pad.buttonSouth);
        }

        public bool IsCancelPressed()
        {
            // A focused input field takes Backspace for deleting; Escape still cancels.
            GameObject selected = UnityEngine.EventSystems.EventSystem.current == null ? null : UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            UnityEngine.UI.InputField field = selected == null ? null : selected.GetComponent<UnityEngine.UI.InputField>();
            return (field != null && field.isFocused ? WasKeyPressedThisFrame(Key.Escape) : WasAnyPressed(CANCEL_KEYS)) || WasAnyPadPressed(pad => pad.buttonEast);
        }

        public bool IsPausePressed()
        {
            return WasAnyPressed(PAUSE_KEYS) || WasAnyPadPressed(pad => pad.startButton);
        }

        public bool IsUILeftPressed()
        {
            UpdateUIRepeat();
            return uiDirectionFired[0];
        }

        public bool IsUIRightPressed()
        {
            UpdateUIRepeat();
            return uiDirectionFired[1];
        }

        /// <summary>
        /// Runs once per frame, from Update or from the first query, whichever comes first, so
        /// every caller in a frame sees the same answer.
        /// </summary>
        private void UpdateUIRepeat()
        {
            if (uiRepeatFrame == Time.frameCount)
            {
                return;
            }
            uiRepeatFrame = Time.frameCount;

            float now = Time.realtimeSinceStartup;
            for (int dir = 0; dir < 2; dir++)
            {
                Key[] fixedKeys = dir == 0 ? UI_LEFT_KEYS : UI_RIGHT_KEYS;
                Key p1Key = commandKeys[dir == 0 ? (int)Command.p1Left : (int)Command.p1Right];
                Key p2Key = commandKeys[dir == 0 ? (int)Command.p2Left : (int)Command.p2Right];
                Func<Gamepad, ButtonControl> padDpad = dir == 0 ? pad => pad.dpad.left : pad => pad.dpad.right;
                Func<Gamepad, ButtonControl> padStick = dir == 0 ? pad => pad.leftStick.left : pad => pad.leftStick.right;

                bool pressed = WasAnyPressed(fixedKeys) || WasKeyPressedThisFrame(p1Key) || WasKeyPressedThisFrame(p2Key) || WasAnyPadPressed(padDpad) || WasAnyPadPressed(padStick);
                bool held = IsAnyPressed(fixedKeys) || IsKeyPressed(p1Key) || IsKeyPressed(p2Key) || IsAnyPadPressed(padDpad) || IsAnyPadPressed(padStick);

                uiDirectionFired[dir] = false;
                if (pressed)
                {
                    uiDirectionFired[dir] = true;
                    uiDirectionNextRepeat[dir] = now + UI_REPEAT_DELAY;
                }
                else if (held && now >= uiDirectionNextRepeat[dir])
                {
                    uiDirectionFired[dir] = true;
                    uiDirectionNextRepeat[dir] = now + UI_REPEAT_INTERVAL;
                }
            }
        }
        #endregion

        #region Keyboard
        /// <summary>
        /// A key that went down this frame counts as held even if it was already released again,
        /// so a tap shorter than one frame still reaches the battle.
        /// </summary>
        private static bool IsKeyHeldThisFrame(Key key)
        {
            return IsKeyPressed(key) || WasKeyPressedThisFrame(key);
        }

        private static bool IsKeyPressed(Key key)
        {
            return key != Key.None && Keyboard.current != null && Keyboard.current[key].isPressed;
        }

        private static bool WasKeyPressedThisFrame(Key key)
        {
            return key != Key.None && Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;
        }

        private static bool IsAnyPressed(Key[] keys)
        {
            foreach (Key key in keys)
            {
                if (IsKeyPressed(key))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool WasAnyPressed(Key[] keys)
        {
            foreach (Key key in keys)
            {
                if (WasKeyPressedThisFrame(key))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Key Config
        public Key GetCommandKey(Command command)
        {
            return commandKeys[(int)command];
        }

        public void SetCommandKey(Command command, Key key)
        {
            commandKeys[(int)command] = key;
            PlayerPrefs.SetInt(KEY_SAVE_NAMES[(int)command], (int)key);
        }

        public void SetDefaultCommandKey()
        {
            for (int i = 0; i < COMMAND_NUM; i++)
            {
                SetCommandKey((Command)i, DEFAULT_KEYS[i]);
            }
        }

        /// <summary>
        /// A saved value that is no longer a key falls back to the default binding.
        /// </summary>
        private void LoadCommandKeys()
        {
            for (int i = 0; i < COMMAND_NUM; i++)
            {
                int saved = PlayerPrefs.GetInt(KEY_SAVE_NAMES[i], (int)DEFAULT_KEYS[i]);
                bool isKey = saved != (int)Key.None && Enum.IsDefined(typeof(Key), saved);
                commandKeys[i] = isKey ? (Key)saved : DEFAULT_KEYS[i];
            }
        }
        #endregion

        #region Pad
        /// <summary>
        /// Pad slot i is the i-th connected pad and plays for player i: the d-pad or the left
        /// stick moves, the south button attacks and submits, east cancels and start pauses.
        /// </summary>
        public bool IsPadConnected(int index)
        {
            return GetPad(index) != null;
        }

        private static Gamepad GetPad(int index)
        {
            return index >= 0 && index < Gamepad.all.Count ? Gamepad.all[index] : null;
        }

        private static ulong GetPadInput(int player)
        {
            Gamepad pad = GetPad(player);
            if (pad == null)
            {
                return 0;
            }

            ulong input = 0;
            if (IsHeldThisFrame(pad.dpad.left) || IsHeldThisFrame(pad.leftStick.left))
            {
                input |= INPUT_LEFT;
            }
            if (IsHeldThisFrame(pad.dpad.right) || IsHeldThisFrame(pad.leftStick.right))
            {
                input |= INPUT_RIGHT;
            }
            if (IsHeldThisFrame(pad.buttonSouth))
            {
                input |= INPUT_ATTACK;
            }
            return input;
        }

        private static bool IsHeldThisFrame(ButtonControl control)
        {
            return control.isPressed || control.wasPressedThisFrame;
        }

        private static bool IsAnyPadPressed(Func<Gamepad, ButtonControl> control)
        {
            for (int i = 0; i < PLAYER_NUM; i++)
            {
                if (GetPad(i) != null && control(GetPad(i)).isPressed)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool WasAnyPadPressed(Func<Gamepad, ButtonControl> control)
        {
            for (int i = 0; i < PLAYER_NUM; i++)
            {
                if (GetPad(i) != null && control(GetPad(i)).wasPressedThisFrame)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Touch
        /// <summary>
        /// The battle's on-screen buttons feed the battle input of player 1 and player 2. Either
        /// may be null.
        /// </summary>
        public void RegisterTouchDetectors(TouchButtonsController p1, TouchButtonsController p2)
        {
            touchButtonsP1 = p1;
            touchButtonsP2 = p2;
        }

        public void UnregisterTouchDetectors()
        {
            touchButtonsP1 = null;
            touchButtonsP2 = null;
        }

        /// <summary>
        /// Places and sizes the three buttons: base position plus offset steps, base size times
        /// the size step. The height keeps the button's current aspect ratio.
        /// </summary>
        public void ApplyTouchButtonsConfig(GameObject left, GameObject right, GameObject attack, TouchButtonsBaseConfig baseConfig)
        {
            if (baseConfig == null)
            {
                return;
            }

            ApplyTouchButton(left, baseConfig.leftButtonBasePos, baseConfig.leftRightButtonBaseSize, touchButtonConfigLeft);
            ApplyTouchButton(right, baseConfig.rightButtonBasePos, baseConfig.leftRightButtonBaseSize, touchButtonConfigRight);
            ApplyTouchButton(attack, baseConfig.attackButtonBasePos, baseConfig.attackButtonBaseSize, touchButtonConfigAttack);
        }

        private void ApplyTouchButton(GameObject button, Vector2 basePos, float baseSize, TouchButtonConfiguration config)
        {
            if (button == null)
            {
                return;
            }

            RectTransform rectTransform = button.GetComponent<RectTransform>();
            if (rectTransform == null)
            {
                return;
            }

            rectTransform.anchoredPosition = new Vector2(basePos.x + config.offsetX * TOUCH_OFFSET_STEP, basePos.y + config.offsetY * TOUCH_OFFSET_STEP);

            Vector2 currentSize = rectTransform.sizeDelta;
            float aspect = currentSize.x > 0f ? currentSize.y / currentSize.x : 1f;
            float width = baseSize * (1f + config.size * TOUCH_SIZE_STEP);
            rectTransform.sizeDelta = new Vector2(width, width * aspect);
        }

        public void SaveTouchButtonConfig()
        {
            TouchButtonConfiguration[] configs = GetTouchButtonConfigs();
            for (int i = 0; i < configs.Length; i++)
            {
                PlayerPrefs.SetInt(TOUCH_SAVE_NAMES[i] + "_OFFSET_X", configs[i].offsetX);
                PlayerPrefs.SetInt(TOUCH_SAVE_NAMES[i] + "_OFFSET_Y", configs[i].offsetY);
                PlayerPrefs.SetInt(TOUCH_SAVE_NAMES[i] + "_SIZE", configs[i].size);
            }
        }

        /// <summary>
        /// Resets the live objects in place, so references held by the config menu stay valid.
        /// </summary>
        public void SetDefaultTouchButtonConfig()
        {
            foreach (TouchButtonConfiguration config in GetTouchButtonConfigs())
            {
                config.SetDefault();
            }
        }

        private void LoadTouchButtonConfig()
        {
            TouchButtonConfiguration[] configs = GetTouchButtonConfigs();
            for (int i = 0; i < configs.Length; i++)
            {
                configs[i].offsetX = PlayerPrefs.GetInt(TOUCH_SAVE_NAMES[i] + "_OFFSET_X", 0);
                configs[i].offsetY = PlayerPrefs.GetInt(TOUCH_SAVE_NAMES[i] + "_OFFSET_Y", 0);
                configs[i].size = PlayerPrefs.GetInt(TOUCH_SAVE_NAMES[i] + "_SIZE", 0);
            }
        }

        private TouchButtonConfiguration[] GetTouchButtonConfigs()
        {
            return new TouchButtonConfiguration[] { touchButtonConfigLeft, touchButtonConfigRight, touchButtonConfigAttack };
        }
        #endregion
    }
}
