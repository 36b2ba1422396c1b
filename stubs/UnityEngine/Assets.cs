// Stand-in for Unity assets and platform state (UnityEngine.Sprite, Texture, Texture2D, Material, AudioClip, Canvas, Screen, QualitySettings, Cursor, GUIUtility, legacy Input): named placeholders and plain settable state; the screen mode is kept in the PlayerPrefs file.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        // Coordinates outside the texture repeat, as with Unity's default wrap mode.
        int Index(int x, int y)
        {
            x = ((x % width) + width) % width;
            y = ((y % height) + height) % height;
            return y * width + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[Index(x, y)] = color;
        }

        public Color GetPixel(int x, int y) => pixels[Index(x, y)];

        // Pixels are kept on the CPU side only, so there is nothing to upload.
        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Unity's Sprite has no public constructor, so real sprites come only from Sprite.Create
        /// or loaded assets.
        /// </summary>
        public Sprite()
        {
        }

        public Sprite(string name)
        {
            this.name = name;
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// This holds the pivot exactly as it was passed to Create. Unity's Sprite.pivot reports
        /// the pivot in pixels within rect, even though Create takes it as a normalized value.
        /// </summary>
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite(texture != null ? texture.name : "") { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public Material()
        {
        }

        public Material(string name)
        {
            this.name = name;
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;

        public void SetInt(string name, int value)
        {
            ints[name] = value;
        }

        public int GetInt(string name) => ints.TryGetValue(name, out var i) ? i : 0;
    }

    public sealed class AudioClip : Object
    {
        public AudioClip()
        {
        }

        public AudioClip(string name)
        {
            this.name = name;
        }
    }

    public sealed class Canvas : Behaviour
    {
    }

    public sealed class Screen
    {
        // The monitor this stand-in reports.
        static readonly Resolution desktop = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        // Kept in the PlayerPrefs file under keys of its own, as a standalone player starts in the mode
        // it last had.
        const string widthKey = "Screenmanager Resolution Width", heightKey = "Screenmanager Resolution Height", fullScreenKey = "Screenmanager Fullscreen mode";

        public static int width => PlayerPrefs.GetInt(widthKey, desktop.width);
        public static int height => PlayerPrefs.GetInt(heightKey, desktop.height);
        public static bool fullScreen
        {
            get => PlayerPrefs.GetInt(fullScreenKey, 0) == 1;
            set => PlayerPrefs.SetInt(fullScreenKey, value ? 1 : 0);
        }

        // As in Unity: the monitor's mode when windowed, the game's mode when full screen.
        public static Resolution currentResolution =>
            fullScreen ? new Resolution { width = width, height = height, refreshRate = desktop.refreshRate } : desktop;

        // The monitor's modes, smallest first, as Unity lists them.
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1366, height = 768, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            desktop,
        };

        /// <summary>
        /// The new size and mode are stored and reported at once here, while Unity applies the
        /// switch only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            PlayerPrefs.SetInt(widthKey, width);
            PlayerPrefs.SetInt(heightKey, height);
            fullScreen = fullscreen;
        }
    }

    public sealed class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public class GUIUtility
    {
        /// <summary>
        /// This is a string kept inside this process that starts empty. Unity reads and writes the
        /// system clipboard, so text copied in other programs never shows up here.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Unity's legacy input: reads the same keyboard as the Input System.</summary>
    public class Input
    {
        /// <summary>
        /// This is settable here for the host to feed in, while Unity's Input.mousePosition is
        /// read-only and follows the real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        // Text being composed by an IME; empty unless the host sets it.
        public static string compositionString { get; set; } = "";

        public static bool GetKey(KeyCode key) => Control(key)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame ?? false;
        public static bool GetKeyUp(KeyCode key) => Control(key)?.wasReleasedThisFrame ?? false;

        static KeyControl Control(KeyCode code)
        {
            Key key = ToKey(code);
            return key == Key.None ? null : Keyboard.current[key];
        }

        static Key ToKey(KeyCode code)
        {
            if (code >= KeyCode.A && code <= KeyCode.Z)
            {
                return Key.A + (code - KeyCode.A);
            }
            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9)
            {
                return Key.Digit1 + (code - KeyCode.Alpha1);
            }
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9)
            {
                return Key.Numpad0 + (code - KeyCode.Keypad0);
            }
            if (code >= KeyCode.F1 && code <= KeyCode.F12)
            {
                return Key.F1 + (code - KeyCode.F1);
            }
            switch (code)
            {
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Pause: return Key.Pause;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.KeypadPeriod: return Key.NumpadPeriod;
                case KeyCode.KeypadDivide: return Key.NumpadDivide;
                case KeyCode.KeypadMultiply: return Key.NumpadMultiply;
                case KeyCode.KeypadMinus: return Key.NumpadMinus;
                case KeyCode.KeypadPlus: return Key.NumpadPlus;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.KeypadEquals: return Key.NumpadEquals;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.Numlock: return Key.NumLock;
                case KeyCode.CapsLock: return Key.CapsLock;
                case KeyCode.ScrollLock: return Key.ScrollLock;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightAlt: return Key.RightAlt;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                default: return Key.None;
            }
        }
    }
}
