// Stand-in for the Unity engine's static services (UnityEngine.Time, Application, PlayerPrefs, Debug, Random, SerializeField, CreateAssetMenu): real clock, prefs in a file, log to standard error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    // Set by EngineHost.RunFrame from the real clock.
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        // Above 0, game time steps 1/captureFramerate per frame whatever the real time (Unity's capture mode).
        public static int captureFramerate { get; set; }
        public static float realtimeSinceStartup => (float)EngineHost.clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        /// <summary>
        /// This starts at 60 here, while in Unity it starts at -1, the platform default.
        /// </summary>
        public static int targetFrameRate { get; set; } = 60;

        public static bool isEditor => false;

        public static void Quit()
        {
            EngineHost.quitRequested = true;
        }

        public static void OpenURL(string url)
        {
            // This only writes the URL to the log and opens nothing, unlike Unity, which hands it
            // to the system's browser or handler.
            Debug.Log("Application.OpenURL: " + url);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message?.ToString() ?? "Null");

        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));

        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + (message?.ToString() ?? "Null"));

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + (message?.ToString() ?? "Null"));
    }

    public static class Random
    {
        static System.Random rng = new System.Random();

        public static void InitState(int seed)
        {
            // This uses System.Random, not Unity's own generator, so a given seed yields other
            // numbers than it would in Unity.
            rng = new System.Random(seed);
        }

        public static float value => (float)(rng.Next() / (double)(int.MaxValue - 1));

        // max exclusive; when max < min the result lies in (max, min], as in Unity.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            return minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : rng.Next(maxExclusive + 1, minInclusive + 1);
        }

        // Both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
    }

    // Kept in a file (env FOOTSIES_PREFS, default ~/.footsies/playerprefs.txt), one "key\ttype\tvalue"
    // line per entry with \\, \t, \n, \r escaped; written through on every change.
    public static class PlayerPrefs
    {
        static Dictionary<string, (string type, string value)> prefs;
        static string path;

        static Dictionary<string, (string type, string value)> Prefs
        {
            get
            {
                if (prefs == null) Load();
                return prefs;
            }
        }

        internal static void Reload()
        {
            prefs = null;
        }

        static void Load()
        {
            path = Environment.GetEnvironmentVariable("FOOTSIES_PREFS");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".footsies", "playerprefs.txt");
            }
            prefs = new Dictionary<string, (string, string)>();
            try
            {
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length == 3) prefs[Unescape(parts[0])] = (parts[1], Unescape(parts[2]));
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: cannot read " + path + ": " + e.Message);
            }
        }

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            return Prefs.TryGetValue(key, out var e) && e.type == "int" && int.TryParse(e.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        }

        public static float GetFloat(string key) => GetFloat(key, 0f);

        public static float GetFloat(string key, float defaultValue)
        {
            return Prefs.TryGetValue(key, out var e) && e.type == "float" && float.TryParse(e.value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        }

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue)
        {
            return Prefs.TryGetValue(key, out var e) && e.type == "string" ? e.value : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, "int", value.ToString(CultureInfo.InvariantCulture));

        public static void SetFloat(string key, float value) => Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture));

        public static void SetString(string key, string value) => Set(key, "string", value ?? "");

        public static bool HasKey(string key) => Prefs.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            if (Prefs.Remove(key)) Save();
        }

        public static void DeleteAll()
        {
            Prefs.Clear();
            Save();
        }

        static void Set(string key, string type, string value)
        {
            Prefs[key] = (type, value);
            Save();
        }

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var pair in Prefs)
            {
                sb.Append(Escape(pair.Key)).Append('\t').Append(pair.Value.type).Append('\t').Append(Escape(pair.Value.value)).Append('\n');
            }
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(dir);
                string tmp = path + "." + Environment.ProcessId + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                File.Move(tmp, path, true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: cannot write " + path + ": " + e.Message);
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }
    }
}
