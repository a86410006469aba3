// The start (example/): from the launcher's desktop into the sample script's first line, with scripted input.
using System;
using System.IO;
using RenpyLauncher;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("EngineHost")]
    public class StartTests
    {
        [Fact]
        public void DesktopLaunchesGameToItsFirstLine()
        {
            EngineHost.Reset();
            string data = Path.Combine(Path.GetTempPath(), "start-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            // Not a first run, so the launcher boots to the desktop instead of going straight into the game.
            File.WriteAllText(Path.Combine(data, "save_interaction.sav"), "");
            Environment.SetEnvironmentVariable("GAME_DATA", data);

            Example.Scenes.Register();
            Example.Scenes.Start();
            Example.Program.Command("wait 8");
            Example.Program.Command("submit");
            Example.Program.Command("wait 3");
            Assert.Equal(LauncherAppId.Desktop, UnityEngine.Object.FindObjectOfType<LauncherMain>().ActiveAppId);

            Example.Program.Command("submit");
            Example.Program.Command("wait 3");
            RenpyWindowManager say = UnityEngine.Object.FindObjectOfType<RenpyWindowManager>();
            Assert.Equal("Welcome to the club.", say.whatText.text);
            Assert.Equal("Mira", say.whoText.text);
        }
    }
}
