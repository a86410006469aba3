// The tests' way into the program: the start's own scene builders and commands, on a fresh save folder.
using System;
using System.IO;
using RenpyLauncher;
using UnityEngine;

namespace Tests
{
    public static class TestHost
    {
        /// <summary>Starts the program from its first scene. Unless firstRun, the launcher boots instead of entering the game.</summary>
        public static string Start(bool firstRun = false)
        {
            EngineHost.Reset();
            string data = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            if (!firstRun)
                File.WriteAllText(Path.Combine(data, "save_interaction.sav"), "");
            Environment.SetEnvironmentVariable("GAME_DATA", data);
            Example.Scenes.Register();
            Example.Scenes.Start();
            return data;
        }

        public static void Do(params string[] commands)
        {
            foreach (string command in commands)
                Example.Program.Command(command);
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

        /// <summary>Boots to the launcher's desktop.</summary>
        public static LauncherMain ToDesktop()
        {
            Start();
            Do("wait 8", "submit", "wait 3");
            return Find<LauncherMain>();
        }

        /// <summary>Boots, launches the game from the desktop and waits for its first line.</summary>
        public static RenpyWindowManager ToFirstLine()
        {
            ToDesktop();
            Do("submit", "wait 3");
            return Find<RenpyWindowManager>();
        }
    }
}
