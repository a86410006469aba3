// Saves, pauses and window, unlocks and screen effects of the running game, from the start.
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using RenpyParser;
using RenPyParser.Characters;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("EngineHost")]
    public class GameStateTests
    {
        const string SavedLine = "I will write down where we are.";

        // From the game's first line on through the sample script (the poem game takes its first words) to a line.
        static RenpyWindowManager ToLine(string text)
        {
            RenpyWindowManager say = TestHost.ToFirstLine();
            for (int i = 0; i < 80 && say.whatText.text != text; i++)
                TestHost.Do(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.PoemGameScreen) ? "click PoemWord1" : "submit");
            Assert.Equal(text, say.whatText.text);
            return say;
        }

        static float Variable(string name)
        {
            Assert.True(Renpy.CurrentContext.TryGetVariableFloat(name, out float value));
            return value;
        }

        static string Data => Environment.GetEnvironmentVariable("GAME_DATA");

        static void Settle(Task task = null)
        {
            for (int i = 0; i < 40 && (Renpy.Saves.Processing || task != null && !task.IsCompleted); i++)
                TestHost.Do("wait 0.1");
        }

        static int SeenLines(RenpyWindowManager say)
        {
            object seen = typeof(RenpyWindowManager).GetField("m_EncounteredDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(say);
            return System.Linq.Enumerable.Count(((RenpyWindowManager.RenpyEncounteredDialog)seen).AllEncountered);
        }

        [Fact]
        public async Task AutosaveAndLifecycleSaveRestoreTheGame()
        {
            RenpyWindowManager say = ToLine(SavedLine);
            Settle();
            // The script kept the character files of its playthrough: each one made, then the first one deleted.
            Assert.True(Renpy.Characters.Exists(Characters.MonikaCharacterName));
            Assert.True(VirtualFileSystem.Entries.Contains(Characters.GetCharacterFile(Characters.MonikaCharacterName)));
            Assert.False(Renpy.Characters.Exists(Characters.SayoriCharacterName));
            string data = Data;
            Assert.True(File.Exists(Path.Combine(data, "save_0.sav")));
            TestHost.Do("submit");
            Assert.Equal("Now the note is out of date.", say.whatText.text);
            Assert.Equal(8f, Variable("notes"));

            Task<bool> load = Renpy.Saves.Load(SaveManager.AutosaveSaveSlot);
            Settle(load);
            TestHost.Do("wait 1");
            Assert.True(await load);
            Assert.Equal(SavedLine, say.whatText.text);
            Assert.Equal("scriptb", Renpy.CurrentLabel);
            Assert.Equal(7f, Variable("notes"));

            // Sent to the background, then started anew: the game resumes at the same line, with its state.
            TestHost.Do("suspend");
            Assert.True(File.Exists(Path.Combine(data, "save_lifecycle.sav")));
            TestHost.Start(false, data);
            TestHost.Do("wait 8", "submit", "wait 3");
            // The login loads the launcher's save on other threads, in real time.
            for (int i = 0; i < 100 && TestHost.Find<RenpyLauncher.LauncherMain>().ActiveAppId != RenpyLauncher.LauncherAppId.Desktop; i++)
            {
                System.Threading.Thread.Sleep(10);
                TestHost.Do("wait 0.1");
            }
            TestHost.Do("submit", "wait 3");
            say = TestHost.Find<RenpyWindowManager>();
            Assert.Equal(SavedLine, say.whatText.text);
            Assert.Equal("Mira", say.whoText.text);
            Assert.Equal(7f, Variable("notes"));
            Assert.True(Renpy.Images.TryGetImage("mira", out _));
            Assert.False(File.Exists(Path.Combine(data, "save_lifecycle.sav")));
            // Persistent data and seen text came back from their own files.
            Assert.Equal(1f, Variable("persistent.playthrough"));
            Assert.True(SeenLines(say) > 4);
        }

        [Fact]
        public void PausesWaitAndTheWindowHidesAndShows()
        {
            RenpyWindowManager say = ToLine("Now the note is out of date.");
            Canvas window = say.GetComponent<Canvas>();
            TestHost.Do("submit");
            Assert.False(window.enabled);
            Assert.Equal(0f, Variable("waited"));
            TestHost.Do("wait 1.2");
            Assert.Equal(1f, Variable("waited"));
            TestHost.Do("wait 2");
            Assert.False(window.enabled);
            Assert.Equal("Now the note is out of date.", say.whatText.text);
            TestHost.Do("submit");
            Assert.True(window.enabled);
            Assert.Equal("The window is back.", say.whatText.text);
        }

        [Fact]
        public async Task SkipAndAutoForwardAdvanceWithoutInput()
        {
            RenpyWindowManager say = ToLine("The window is back.");
            // Back to the autosave: a loaded game has the quick menu, which shows with the window.
            Task<bool> load = Renpy.Saves.Load(SaveManager.AutosaveSaveSlot);
            Settle(load);
            Assert.True(await load);
            TestHost.Do("submit", "submit", "wait 2", "submit");
            Assert.Equal("The window is back.", say.whatText.text);

            TestHost.Do("click Skip");
            Assert.True(say.IsSkipping);
            TestHost.Do("wait 3");
            // Skipping stops at the first line not seen before.
            Assert.Equal("The screen flickered for a moment.", say.whatText.text);
            Assert.False(say.IsSkipping);

            TestHost.Do("click Auto");
            Assert.True(say.IsAuto);
            // Auto-forward moves on by itself.
            TestHost.Do("wait 3");
            Assert.Equal("Time to pack up.", say.whatText.text);
        }

        [Fact]
        public void UnlockLinesCompleteWhenTheirConditionHolds()
        {
            ToLine("Now the note is out of date.");
            Assert.False(UnlockSystem.Instance.HasUnlocked("club_notes"));
            TestHost.Do("submit");
            // The script's "notes" is 8: at least the 7 of the first unlock, short of the 100 of the second.
            Assert.True(UnlockSystem.Instance.HasUnlocked("club_notes"));
            Assert.False(UnlockSystem.Instance.HasUnlocked("club_perfect"));
        }

        [Fact]
        public void AgeNoticeComesBeforeTheFirstStart()
        {
            TestHost.Start(firstRun: true);
            TestHost.Do("wait 2");
            DDLC_Over18 notice = TestHost.Find<DDLC_Over18>();
            Assert.True(notice && notice.isActiveAndEnabled);
            Assert.Null(TestHost.Find<RenpyMainMenuUI>());
            // The game goes on to its main menu once the notice has faded (a thread watches it in real time).
            for (int i = 0; i < 60 && TestHost.Find<RenpyMainMenuUI>() == null; i++)
            {
                TestHost.Do("wait 0.5");
                System.Threading.Thread.Sleep(20);
            }
            Assert.False(notice.isActiveAndEnabled);
            TestHost.NewGame();
            Assert.Equal("Welcome to the club.", TestHost.Find<RenpyWindowManager>().whatText.text);
        }

        [Fact]
        public void ScriptTearsAndInvertsTheScreen()
        {
            ToLine("The window is back.");
            RenpyScreenManager screens = RenpyScreenManager.Instance;
            TestHost.Do("submit");
            Assert.True(screens.IsScreenShowing(RenpyScreenID.TearScreen));
            TestHost.Do("wait 0.8");
            Assert.False(screens.IsScreenShowing(RenpyScreenID.TearScreen));
            Assert.True(screens.IsScreenShowing(RenpyScreenID.InvertScreen));
            TestHost.Do("wait 1.5");
            // The inverted screen ends by itself after its time.
            Assert.False(screens.IsScreenShowing(RenpyScreenID.InvertScreen));
            Assert.Equal("The screen flickered for a moment.", TestHost.Find<RenpyWindowManager>().whatText.text);
        }

        [Fact]
        public void BlackBarsFillAScreenThatIsNot16By9()
        {
            TestHost.ToFirstLine();
            var bars = TestHost.Find<RenpyMainBase>().BlackBarController;
            try
            {
                TestHost.Do("resize 1440 1080");
                Assert.True(bars.TopBar.activeSelf && bars.BottomBar.activeSelf);
                Assert.False(bars.LeftBar.activeSelf);
                Assert.True(bars.TopBar.GetComponent<RectTransform>().sizeDelta.y > 0f);
                TestHost.Do("resize 2560 1080");
                Assert.True(bars.LeftBar.activeSelf && bars.RightBar.activeSelf);
                Assert.False(bars.TopBar.activeSelf);
                Assert.True(bars.LeftBar.GetComponent<RectTransform>().sizeDelta.x > 0f);
                TestHost.Do("resize 1920 1080");
                Assert.False(bars.LeftBar.activeSelf || bars.TopBar.activeSelf);
            }
            finally
            {
                UnityEngine.Screen.SetResolution(1920, 1080, UnityEngine.Screen.fullScreenMode);
            }
        }
    }
}
