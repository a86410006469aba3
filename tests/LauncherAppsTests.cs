// The launcher's jobs around the game: hand-over and back, launcher saves, settings, side stories, VM, credits, dialogs.
using RenpyLauncher;
using RenpyParser;
using RenPyParser.Characters;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    [Collection("EngineHost")]
    public class LauncherAppsTests
    {
        [Fact]
        public void GameReturnsToDesktopAndStartsAgain()
        {
            TestHost.ToFirstLine();
            Assert.True(SceneManager.GetSceneByName("DDLCMain").isLoaded);

            TestHost.Find<RenpyMainBase>().ReturnToLauncher(); // what the script's renpy.quit() does
            TestHost.Do("wait 2");
            LauncherMain main = TestHost.Find<LauncherMain>();
            Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId);
            Assert.False(SceneManager.GetSceneByName("DDLCMain").isLoaded);
            Assert.Null(TestHost.Find<RenpyMainBase>());
            Assert.True(main.launcherCamera.activeSelf);

            // The launcher preloads the game again: a second start in the same process reaches the first line. (The
            // mouse started the new game: the first key press takes the input back to the keyboard.)
            TestHost.Do("submit", "submit", "wait 3");
            TestHost.NewGame();
            Assert.Equal("Welcome to the club.", TestHost.Find<RenpyWindowManager>().whatText.text);
        }
    
        [Fact]
        public void LauncherSaveSurvivesRestartAndLifecycleReopensItsAppOnce()
        {
            LauncherMain main = TestHost.ToDesktop();
            string data = Application.persistentDataPath;
            UnlockSystem.Instance.Trigger("sidestory1", null);
            main.ChangeWallpaper("wall", RenPyParser.AssetManagement.ActiveAssetBundles.PerformLoadBundle("gallery_images"), false);
            JukeboxPlayer jukebox = main.JukeboxPlayer;
            bool tracks = jukebox.TrackListInfo.TrackList.Length > 0;
            if (tracks)
                jukebox.AddToCustomPlaylist(jukebox.TrackListInfo.TrackList[0]);
            TestHost.Do("up", "up", "submit", "wait 1"); // open Settings
            Assert.Equal(LauncherAppId.Settings, main.ActiveAppId);
            TestHost.Do("suspend"); // the launcher writes which app is open
            TestHost.Do("cancel", "wait 1"); // closing a windowed app saves the launcher
            Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(data, "save_launcher.sav")));

            TestHost.Start(false, data);
            TestHost.Do("wait 8", "submit", "wait 3");
            main = TestHost.Find<LauncherMain>();
            Assert.Equal(LauncherAppId.Settings, main.ActiveAppId); // the lifecycle file reopened its app
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(data, "save_lifecycle_launcher.sav")));
            Assert.True(UnlockSystem.Instance.HasUnlocked("sidestory1"));
            Assert.True(main.IsCurrentWallpaper("wall", "gallery_images"));
            if (tracks)
                Assert.Single(main.JukeboxPlayer.GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist));

            TestHost.Do("cancel", "wait 1", "wait 1");
            Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId); // once only
            Assert.True(TestHost.Find<DesktopApp>().CustomWallpaper.enabled);
        }
    
        [Fact]
        public void SettingsChangePreferencesSavedOnCloseAndQuitAsks()
        {
            LauncherMain main = TestHost.ToDesktop();
            string data = Application.persistentDataPath;
            UnlockSystem.Instance.Trigger("sidestory1", null);
            TestHost.Do("up", "up", "submit", "wait 1");
            Assert.Equal(LauncherAppId.Settings, main.ActiveAppId);
            var settings = TestHost.Find<SettingsApp>();
            int percent = Mathf.RoundToInt(UnlockSystem.Instance.UnlockedPercentage);
            Assert.True(percent > 0);
            Assert.Equal("Data Collected: " + percent + "%", settings.PercentComplete.text);

            float music = Renpy.Preferences.GetPreference(PreferenceType.MusicVolume);
            TestHost.Do("right", "down", "down", "submit", "down", "submit"); // music up, full screen off, vsync off
            Assert.Equal(music + 0.1f, Renpy.Preferences.GetPreference(PreferenceType.MusicVolume), 3);
            Assert.False(Screen.fullScreen);
            Assert.Equal(0f, Renpy.Preferences.GetPreference(PreferenceType.Fullscreen));
            Assert.Equal(0, QualitySettings.vSyncCount);
            TestHost.Do("down", "down", "right", "submit"); // the language: French, applied
            Assert.Equal(ExtendedSystemLanguage.French, Renpy.CurrentLanguage);

            // The quit dialog: cancel keeps the launcher, confirm quits.
            bool quit = false;
            Application.quitting += () => quit = true;
            TestHost.Do("click SettingsQuit");
            Assert.True(main.IsMessageDialogVisible());
            TestHost.Do("cancel");
            Assert.False(main.IsMessageDialogVisible());
            Assert.Equal(LauncherAppId.Settings, main.ActiveAppId);
            TestHost.Do("click SettingsQuit", "submit");
            Assert.True(quit);

            TestHost.Do("cancel", "wait 1"); // closing saves the preferences
            Renpy.Preferences.SetPreference(PreferenceType.MusicVolume, music);
            TestHost.Start(false, data);
            TestHost.Do("wait 8", "submit", "wait 3");
            Assert.Equal(music + 0.1f, Renpy.Preferences.GetPreference(PreferenceType.MusicVolume), 3);
            Assert.Equal(0f, Renpy.Preferences.GetPreference(PreferenceType.Fullscreen));
            Assert.Equal(ExtendedSystemLanguage.French, Renpy.CurrentLanguage); // the launcher starts in the saved language
            Assert.DoesNotContain(Object.FindObjectsOfType<TMPro.TMP_Text>(), text => text.text.Contains("MISSING")); // with its French lines
            Assert.Matches(@"^\d\d:\d\d$", TestHost.Find<LauncherMain>().GetApp<DesktopApp>(LauncherAppId.Desktop).ClockText.text); // and its clock
            foreach (PreferenceType pref in new[] { PreferenceType.Fullscreen, PreferenceType.VSync }) // the process's defaults again
                Renpy.Preferences.SetPreference(pref, 1f);
            Renpy.Preferences.SetPreference(PreferenceType.MusicVolume, music);
        }
    
        [Fact]
        public void SideStoryStartsGameAtItsLabelAndReturns()
        {
            LauncherMain main = TestHost.ToDesktop();
            TestHost.Do("down", "submit", "wait 1");
            var stories = main.GetApp<SideStoriesApp>(LauncherAppId.SideStories);
            Assert.True(stories.NoContentMessageText.gameObject.activeSelf); // nothing unlocked yet
            TestHost.Do("cancel", "wait 1");

            UnlockSystem.Instance.Trigger("sidestory1", null);
            TestHost.Do("down", "submit", "wait 1");
            Assert.Equal(LauncherAppId.SideStories, main.ActiveAppId);
            Assert.False(stories.NoContentMessageText.gameObject.activeSelf);
            Assert.True(stories.SideStoryInfoComponents[0].Button1.gameObject.activeSelf);
            TestHost.Do("submit"); // the story's button asks first
            Assert.Equal("Begin this Side Story?", main.ConfirmationWindow.Message.text);
            TestHost.Do("submit", "wait 3");
            Assert.Equal(LauncherAppId.DokiDoki, main.ActiveAppId);
            Assert.Equal("A short story from another afternoon.", TestHost.Find<RenpyWindowManager>().whatText.text);
            TestHost.Do("submit", "wait 2"); // its renpy.quit() returns to the launcher
            Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId);
        }

        [Fact]
        public void VMShowsItsLinesAndResetStartsTheGameAfresh()
        {
            LauncherMain main = TestHost.ToDesktop();
            var vm = main.GetApp<VMApp>(LauncherAppId.VM);
            UnlockSystem.Instance.Trigger("sidestory1", null);
            TestHost.Do("down", "submit", "wait 1", "right", "submit", "wait 1"); // the test entry
            Assert.Equal(LauncherAppId.VM, main.ActiveAppId);
            Assert.StartsWith("Initializing...", vm.label.text);
            TestHost.Do("wait 40"); // the glitch text types for up to half a minute
            Assert.Contains("Connection lost", vm.label.text);
            // Cancel closes it (as a click does) back to Side Stories, which stays open.
            TestHost.Do("cancel", "wait 1");
            Assert.Equal(LauncherAppId.SideStories, main.ActiveAppId);
            TestHost.Do("cancel", "wait 1");

            // reset.sh in Files, once the game is complete (its ending completes it): the VM's reset lines, then the game
            // from its start, without the saves and files of the finished one.
            TestHost.Do("click GameButton", "wait 3");
            TestHost.NewGame();
            for (int i = 0; i < 200 && main.ActiveAppId != LauncherAppId.Desktop; i++)
                TestHost.Do(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.PoemGameScreen) ? "click PoemWord1" : "submit");
            string data = Application.persistentDataPath, autosave = System.IO.Path.Combine(data, "save_0.sav");
            TestHost.Start(false, data); // a new start keeps the completion
            TestHost.Do("wait 8", "submit", "wait 3");
            main = TestHost.Find<LauncherMain>();
            vm = main.GetApp<VMApp>(LauncherAppId.VM);
            Assert.True(UnlockSystem.Instance.HasUnlocked("game_complete"));
            Assert.True(System.IO.File.Exists(autosave));
            TestHost.Do("down", "down", "down", "submit", "wait 1", "down", "down", "down", "down", "down", "submit"); // below the characters' folder
            Assert.Equal("Reset VM", main.ConfirmationWindow.Header.text);
            TestHost.Do("submit", "wait 1");
            Assert.Equal(LauncherAppId.VM, main.ActiveAppId);
            Assert.StartsWith("Resetting the virtual machine...", vm.label.text);
            TestHost.Do("wait 8");
            Assert.Equal(LauncherAppId.DokiDoki, main.ActiveAppId);
            Assert.False(System.IO.File.Exists(autosave));
            Assert.False(VirtualFileSystem.Entries.Contains(Characters.GetCharacterFile(Characters.MonikaCharacterName)));
            TestHost.NewGame();
            Assert.Equal("Welcome to the club.", TestHost.Find<RenpyWindowManager>().whatText.text);
        }
    
        [Fact]
        public void ControllerDisconnectedDialogReplacesTheConfirmationWindow()
        {
            LauncherMain main = TestHost.ToDesktop();
            UnlockSystem.Instance.Trigger("sidestory1", null);
            TestHost.Do("controller plug", "wait 1");
            TestHost.Do("down", "submit", "wait 1", "submit"); // on the pad: Side Stories, its story: "Begin this Side Story?"
            Assert.True(main.ConfirmationWindow.gameObject.activeSelf);
            Assert.Equal(RenpyInputModality.Controller, RenpyInputManager.Instance.CurrentInputModality);

            // Unplugged while in use, the launcher says so over the open question.
            TestHost.Do("controller unplug", "wait 1.5");
            LauncherControllerDisconnectedUI dialog = main.ControllerDisconnectedWindow;
            Assert.True(dialog.gameObject.activeSelf);
            Assert.Equal("Controller disconnected.", dialog.Message.text);
            Assert.False(main.ConfirmationWindow.gameObject.activeSelf); // cancelled: the story did not start
            TestHost.Do("submit", "wait 1");
            Assert.False(dialog.gameObject.activeSelf);
            Assert.Equal(LauncherAppId.SideStories, main.ActiveAppId);
        }
    
        [Fact]
        public void CreditsRunToTheirEndAndReturnToTheLauncher()
        {
            LauncherMain main = TestHost.ToDesktop();
            main.GetApp<DesktopApp>(LauncherAppId.Desktop).LaunchDDLCSideStory("credits"); // where the game's ending jumps
            PrecreditsLyrics lyrics = null;
            Assert.True(WaitFor(() => (lyrics = TestHost.Find<PrecreditsLyrics>()) != null && lyrics.lyrics[0].gameObject.activeSelf, 6));
            Lyrics first = lyrics.lyrics[0]; // "show monika_credits_text" steps the lyrics
            Assert.False(lyrics.lyrics[1].gameObject.activeSelf);
            Assert.True(WaitFor(() => lyrics.lyrics[1].gameObject.activeSelf, 3));
            Assert.Equal(0f, first.image.material.GetFloat("_T"), 3); // faded in

            // "credits2": the base credits play their timeline, then stop; "pluscredits_start": the plus credits, whose
            // end returns to the launcher.
            Assert.True(WaitFor(() => TestHost.Find<BaseCreditsManager>()?.canvas.enabled == true, 3));
            Assert.True(WaitFor(() => TestHost.Find<CreditsStarter>() != null, 4));
            Assert.Null(TestHost.Find<BaseCreditsManager>());
            Assert.True(WaitFor(() => main.ActiveAppId == LauncherAppId.Desktop, 6));
            Assert.Null(TestHost.Find<RenpyMainBase>());
        }

        static bool WaitFor(System.Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.25f)
                TestHost.Do("wait 0.25");
            return done();
        }
    }
}
