// The tests' way into the program: the start's own scene builders and commands, on a fresh save folder.
using System;
using System.IO;
using System.Reflection;
using RenpyLauncher;
using UnityEngine;

// The engine stand-in is one process-wide state: the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class TestHost
    {
        /// <summary>Starts the program from its first scene. Unless firstRun, the launcher boots instead of entering the game.</summary>
        public static string Start(bool firstRun = false, string data = null)
        {
            EngineHost.Reset();
            // Statics a fresh process starts without (the unlock system and the font lookup are made once).
            typeof(UnlockSystem).GetField("s_ActiveInstance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(FontManager).GetField("s_FontLookup", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            UnityPS.PauseManager.Paused = false; // a menu left open pauses the game
            typeof(Renpy).GetField("s_Renpy", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); // preferences, language
            typeof(RenpyScreenManager).GetField("s_Inst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            UnityPS.PauseManager.Paused = false;
            BiosApp.shownAtLeastOnce = false;
            data = data ?? Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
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
            // The login loads the launcher's save on other threads: under load it may take longer in real time.
            for (int i = 0; i < 100 && Find<LauncherMain>() is LauncherMain main && main.ActiveAppId != LauncherAppId.Desktop; i++)
            {
                System.Threading.Thread.Sleep(10);
                Do(i == 0 ? "wait 2" : "wait 0.1");
            }
            return Find<LauncherMain>();
        }

        /// <summary>Boots, launches the game from the desktop to its main menu, starts a new game and waits for its first line.</summary>
        public static RenpyWindowManager ToFirstLine()
        {
            ToDesktop();
            Do("submit", "wait 3");
            return NewGame();
        }

        /// <summary>Waits for the main menu, then New Game, a name, OK; waits for the first line.</summary>
        public static RenpyWindowManager NewGame()
        {
            WaitForMainMenu();
            Do("click Navigation1", "type Sam", "click NameInputOk", "wait 3");
            return Find<RenpyWindowManager>();
        }

        /// <summary>Runs frames until the game shows its main menu (its loading and the age notice wait partly on other threads, in real time).</summary>
        public static void WaitForMainMenu()
        {
            for (int i = 0; i < 200 && !(RenpyScreenManager.Instance && RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.MainMenu)); i++)
            {
                Do("wait 0.1");
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
