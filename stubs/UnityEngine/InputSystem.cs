// Stand-in for Unity's Input System (UnityEngine.InputSystem Keyboard/Key/Gamepad, .Controls KeyControl/ButtonControl/DpadControl/StickControl, .Utilities ReadOnlyArray): a keyboard and gamepads whose control states the host sets between frames; the host also connects and disconnects the gamepads.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // Values as the Input System's Key enum (allKeys[i] is the key (Key)(i + 1)).
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public class InputDevice
    {
        public string name { get; protected set; }
    }

    public class Keyboard : InputDevice
    {
        const int KeyCount = (int)Key.OEM5;

        static readonly Keyboard instance = new Keyboard();

        readonly KeyControl[] keys = new KeyControl[KeyCount];

        Keyboard()
        {
            name = "Keyboard";
            for (int i = 0; i < KeyCount; i++)
            {
                keys[i] = new KeyControl((Key)(i + 1));
            }
        }

        /// <summary>
        /// This gives the same keyboard every time and is never null, while Unity's
        /// Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current => instance;

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);

        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || (int)key > KeyCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }
                return keys[(int)key - 1];
            }
        }

        /// <summary>
        /// Host side: presses or releases a key. The change shows at the next frame's BeginFrame;
        /// a press and release before that frame both show as edges in it.
        /// </summary>
        public void SetKey(Key key, bool pressed)
        {
            this[key].Set(pressed);
        }

        /// <summary>Host side: releases every key (takes effect at the next frame).</summary>
        public void ReleaseAllKeys()
        {
            foreach (var k in keys)
            {
                k.Set(false);
            }
        }

        /// <summary>Called by the engine at the start of each frame: takes the host's key changes.</summary>
        internal static void BeginFrame()
        {
            foreach (var k in instance.keys)
            {
                k.Advance();
            }
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
    }

    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> connected = new List<Gamepad>();

        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();

        Gamepad()
        {
            // Every pad gets the fixed name Gamepad, whereas Unity takes a device's name from its
            // layout and keeps names unique across devices.
            name = "Gamepad";
        }

        /// <summary>The connected gamepads, in the order they were connected.</summary>
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(connected.ToArray());

        /// <summary>
        /// Host side: connects new gamepads or disconnects the last connected ones until count
        /// are connected.
        /// </summary>
        public static void SetConnectedCount(int count)
        {
            while (connected.Count < count)
            {
                connected.Add(new Gamepad());
            }
            while (connected.Count > Math.Max(count, 0))
            {
                connected.RemoveAt(connected.Count - 1);
            }
        }

        /// <summary>
        /// Host side: presses or releases the control at an Input System path ("dpad/left",
        /// "leftStick/up", "buttonSouth", "buttonEast", "start"); shows at the next frame as a key does.
        /// </summary>
        public void SetControl(string path, bool pressed)
        {
            ButtonControl control = path.ToLowerInvariant() switch
            {
                "dpad/left" => dpad.left,
                "dpad/right" => dpad.right,
                "dpad/up" => dpad.up,
                "dpad/down" => dpad.down,
                "leftstick/left" => leftStick.left,
                "leftstick/right" => leftStick.right,
                "leftstick/up" => leftStick.up,
                "leftstick/down" => leftStick.down,
                "buttonsouth" => buttonSouth,
                "buttoneast" => buttonEast,
                "start" => startButton,
                _ => throw new ArgumentException("no gamepad control " + path, nameof(path)),
            };
            control.Set(pressed);
        }

        /// <summary>Called by the engine at the start of each frame: takes the host's control changes.</summary>
        internal static void BeginFrame()
        {
            foreach (Gamepad pad in connected)
            {
                foreach (ButtonControl control in new[] { pad.dpad.left, pad.dpad.right, pad.dpad.up, pad.dpad.down, pad.leftStick.left, pad.leftStick.right, pad.leftStick.up, pad.leftStick.down, pad.buttonSouth, pad.buttonEast, pad.startButton })
                {
                    control.Advance();
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        // Level set by the host, and whether it went down/up since the last frame began.
        bool hostPressed;
        bool hostWentDown;
        bool hostWentUp;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool pressed)
        {
            if (pressed && !hostPressed)
            {
                hostWentDown = true;
            }
            else if (!pressed && hostPressed)
            {
                hostWentUp = true;
            }
            hostPressed = pressed;
        }

        internal void Advance()
        {
            wasPressedThisFrame = hostWentDown;
            wasReleasedThisFrame = hostWentUp;
            isPressed = hostPressed;
            hostWentDown = false;
            hostWentUp = false;
        }
    }

    // The d-pad and the stick as the buttons of their directions (a stick direction is pressed
    // past its press point).
    public class DpadControl
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
    }

    public class StickControl
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
        }

        public Key keyCode { get; }

        /// <summary>
        /// The enum name goes into the path as it stands, as in Key:/Keyboard/Digit1, whereas
        /// Unity's path uses the control's own name, such as /Keyboard/1 or /Keyboard/a.
        /// </summary>
        public override string ToString() => "Key:/Keyboard/" + keyCode;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public int Count => array == null ? 0 : array.Length;

        public TValue this[int index] => array[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return array[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
