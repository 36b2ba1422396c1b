using System;
using System.IO;
using FootsiesPlayer;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Footsies.Tests
{
    /// <summary>
    /// Runs the game through the player as a user would: fresh prefs file, game time stepping
    /// 1/60 s a frame without waiting for the real clock.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public readonly string prefsPath = Path.Combine(Path.GetTempPath(), "footsies-test-" + Guid.NewGuid().ToString("N") + ".txt");
        readonly StringWriter output = new StringWriter();
        public Player player { get; private set; }

        public Game()
        {
            Environment.SetEnvironmentVariable("FOOTSIES_PREFS", prefsPath);
            EngineHost.pacing = false;
            Time.captureFramerate = 60;
            Keyboard.current.ReleaseAllKeys();
            EngineHost.Reset();
        }

        // Boots the player (scene 0, then the start scene if given), as `dotnet run --project player` does.
        public Game Boot(int startScene = -1)
        {
            player = new Player(output);
            player.Boot(startScene);
            return this;
        }

        // Runs player commands and returns what they printed.
        public string Run(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            foreach (string line in lines) player.Execute(line);
            return output.ToString();
        }

        // Restarts the game on the same prefs file.
        public void Restart()
        {
            player.Quit();
            Keyboard.current.ReleaseAllKeys();
            Boot();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.RunFrame();
        }

        public void Dispose()
        {
            player?.Quit();
            EngineHost.Reset();
            Keyboard.current.ReleaseAllKeys();
            Gamepad.SetConnectedCount(0);
            File.Delete(prefsPath);
        }

        // The run's Steam users (and those of the player processes it starts) keep their stats in
        // a folder of the run's own, not in the home folder.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void SteamDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "footsies-steam-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("FOOTSIES_STEAM_DIR", dir);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
        }
    }
}
