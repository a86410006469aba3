// The launcher's jobs from the start: boot, bios to desktop, the desktop, mail, files, gallery, jukebox.
using System;
using RenpyLauncher;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs tests of one named collection one after another. This class shares "EngineHost"
    /// with LauncherAppsTests, so no two tests drive the engine at once.
    /// </summary>
    [Collection("EngineHost")]
    public class LauncherTests
    {
        [Fact]
        public void FirstRunGoesStraightIntoTheGame()
        {
            // With firstRun set, the launcher is expected on the DokiDoki app after only one
            // second, so no BIOS, boot or login screen comes first. The asserts that follow check
            // what is in place even on that path: the virtual file system, the unlock table and
            // the text lookup.
            TestHost.Start(firstRun: true);
            TestHost.Do("wait 1");
            Assert.Equal(LauncherAppId.DokiDoki, TestHost.Find<LauncherMain>().ActiveAppId);
            Assert.NotNull(RenpyParser.VirtualFileSystem.Instance);
            Assert.NotNull(UnlockSystem.Instance.GetUnlockInfo("draw_boxes"));
            // The lookup of this key must give back the same English words, so the launcher's text
            // is readable before any language is chosen.
            Assert.Equal("Logging in...", Renpy.Text.GetLocalisedString("Logging in..."));

            TestHost.NewGame();
            Assert.Equal("Welcome to the club.", TestHost.Find<RenpyWindowManager>().whatText.text);
        }

        [Fact]
        public void BiosBootLogAndLoginReachTheDesktop()
        {
            // Without firstRun the boot sequence runs: Bios, then BootUp, then Login, then
            // Desktop. The waits below add up to 1 + 3 + 1 + 3 = 8 seconds before the login
            // submit, the figure Restart uses.
            TestHost.Start();
            TestHost.Do("wait 1");
            LauncherMain main = TestHost.Find<LauncherMain>();
            Assert.Equal(LauncherAppId.Bios, main.ActiveAppId);
            Assert.StartsWith("Club Terminal BIOS 1.0\nMemory test", main.GetApp<BiosApp>(LauncherAppId.Bios).label.text);

            TestHost.Do("wait 3");
            var boot = main.GetApp<BootupApp>(LauncherAppId.BootUp);
            Assert.Equal(LauncherAppId.BootUp, main.ActiveAppId);
            // While the link is still connecting, the last line is "LINK: " plus any run of dots
            // and one spinner character. For example "LINK: ..|" matches. One second later the
            // spinner is gone and the line ends with "...Connection Established".
            Assert.Matches(@"^Loading system files...\nMounting home folder...\nStarting desktop...\nLINK: \.*[\\|/-]$", boot.label.text);
            TestHost.Do("wait 1");
            Assert.EndsWith("\nLINK: ...Connection Established", boot.label.text);

            TestHost.Do("wait 3");
            Assert.Equal(LauncherAppId.Login, main.ActiveAppId);
            TestHost.Do("submit", "wait 3");
            Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId);
            // The flag is static on LauncherMain, so it is read without the instance.
            Assert.True(LauncherMain.ddlcSceneLoaded); // the game scene waits, preloaded
        }

        [Fact]
        public void DesktopOpensEachAppAndCountsBoxes()
        {
            LauncherMain main = TestHost.ToDesktop();
            var desktop = main.GetApp<DesktopApp>(LauncherAppId.Desktop);
            var culture = Renpy.GetCurrentCultureInfo();
            // The clock must use the short time pattern of the launcher's own culture, not of the
            // machine.
            Assert.Equal(DateTime.Now.ToString(culture.DateTimeFormat.ShortTimePattern, culture), desktop.ClockText.text);

            foreach (LauncherAppId id in new[] { LauncherAppId.Mail, LauncherAppId.FileBrowser, LauncherAppId.Gallery, LauncherAppId.Jukebox, LauncherAppId.Settings, LauncherAppId.SideStories })
            {
                // Button names come from the app id plus "Button", so Mail gives "MailButton".
                // FileBrowser is the one exception: its button is "FilesButton".
                TestHost.Do("click " + (id == LauncherAppId.FileBrowser ? "Files" : id.ToString()) + "Button");
                // All six ids are fetched as the WindowedLauncherApp base type, whose Window
                // object shows and hides with the app.
                var app = main.GetApp<WindowedLauncherApp>(id);
                Assert.Equal(id, main.ActiveAppId);
                Assert.True(app.Window.activeSelf); // opened by its start flow
                TestHost.Do("cancel");
                Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId);
                Assert.False(app.Window.activeSelf); // hidden by its close flow
            }

            // Forty-nine drags leave draw_boxes locked and the fiftieth unlocks it, so the unlock
            // threshold is exactly 50 boxes.
            for (int i = 0; i < 49; i++)
                TestHost.Do("drag DesktopArea");
            Assert.False(UnlockSystem.Instance.HasUnlocked("draw_boxes"));
            TestHost.Do("drag DesktopArea");
            Assert.True(UnlockSystem.Instance.HasUnlocked("draw_boxes"));
        }

        [Fact]
        public void MailListsNewestFirstAndOpensOne()
        {
            LauncherMain main = TestHost.ToDesktop();
            var mail = main.GetApp<MailApp>(LauncherAppId.Mail);
            // Counted from the desktop's starting focus, two downs reach Mail. These tests use one
            // down for Side Stories, three for Files, four for Gallery, five for Jukebox, and two
            // ups for Settings.
            TestHost.Do("down", "down", "submit", "wait 1");
            Assert.Equal(LauncherAppId.Mail, main.ActiveAppId);
            MailItemComponent[] items = mail.ContentPanel.GetComponentsInChildren<MailItemComponent>();
            // Rows are in hierarchy order, newest mail first. items[0] starts unread.
            Assert.Equal(new[] { "Poem deadline", "Welcome" }, Array.ConvertAll(items, i => i.SubjectText.text));
            Assert.True(items[0].UnreadIcon.enabled);

            TestHost.Do("submit", "wait 1");
            var reading = mail.ReadingPanel.GetComponentInChildren<ReadingPanelComponent>();
            Assert.StartsWith("Please bring your poem by Friday.\n", reading.BodyText.text);
            // An x of 0 after the one-second wait means the reading panel's slide has finished.
            Assert.Equal(0f, ((RectTransform)mail.ReadingPanel.transform).anchoredPosition.x); // slid in
            // Opening one mail marks only that mail read: the next row keeps its unread icon.
            Assert.True(items[0].Mail.Read);
            Assert.False(items[0].UnreadIcon.enabled);
            Assert.True(items[1].UnreadIcon.enabled);

            TestHost.Do("cancel", "wait 1"); // back to the list
            Assert.Equal(LauncherAppId.Mail, main.ActiveAppId);
            Assert.False(mail.ReadingPanel.activeSelf);
            TestHost.Do("cancel", "wait 1");
            Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId);
            // Visiting the list clears the new-mail dot, which sets the last visit the later check
            // compares against.
            Assert.False(mail.notificationIcon.activeSelf);

            // A mail tied to an unlock appears, with the new-mail dot, once the unlock completes after the last visit.
            for (int i = 0; i < 50; i++)
                TestHost.Do("drag DesktopArea");
            // After the 50-drag unlock, the test calls OnLauncherLoaded itself and then expects
            // the dot. No restart is needed for the new mail to appear.
            main.OnLauncherLoaded();
            Assert.True(mail.notificationIcon.activeInHierarchy); // on the desktop's Mail icon
            TestHost.Do("click MailButton", "wait 1");
            items = mail.ContentPanel.GetComponentsInChildren<MailItemComponent>();
            // The new mail sorts first as the newest. "Poem deadline", now at index 1, stays read.
            Assert.Equal(new[] { "Desktop tools", "Poem deadline", "Welcome" }, Array.ConvertAll(items, i => i.SubjectText.text));
            Assert.False(items[1].UnreadIcon.enabled);

            // Read state and the last visit are saved with the launcher: no dot and the same read mails after a restart.
            TestHost.Do("cancel", "wait 1");
            main = Restart();
            mail = main.GetApp<MailApp>(LauncherAppId.Mail);
            Assert.False(mail.notificationIcon.activeSelf);
            TestHost.Do("click MailButton", "wait 1");
            items = mail.ContentPanel.GetComponentsInChildren<MailItemComponent>();
            // After the restart, "Desktop tools" is still unread because the list was shown but
            // never opened. "Poem deadline" stays read and "Welcome" unread, giving true, false,
            // true.
            Assert.Equal(new[] { true, false, true }, Array.ConvertAll(items, i => i.UnreadIcon.enabled));
        }

        // Starts the program again on the same save folder and boots to the desktop.
        static LauncherMain Restart()
        {
            // Passing the same persistent data path makes the new start read the saves written
            // before. The waits follow the boot timing traced in the BIOS test.
            TestHost.Start(false, Application.persistentDataPath);
            TestHost.Do("wait 8", "submit", "wait 3");
            return TestHost.Find<LauncherMain>();
        }

        [Fact]
        public void FilesBrowseOpenDeleteAndGuardSpecialFiles()
        {
            LauncherMain main = TestHost.ToDesktop();
            var files = main.GetApp<FileBrowserApp>(LauncherAppId.FileBrowser);
            var viewer = main.GetApp<FileViewerApp>(LauncherAppId.FileViewer);
            DesktopConfirmationWindow dialog = main.ConfirmationWindow;
            TestHost.Do("down", "down", "down", "submit", "wait 1");
            // Rows are the buttons' UserData, taken as they stand. The folder row comes ahead of
            // the four files.
            Assert.Equal(new[] { "###club", "later.txt", "notes.txt", "poemwords.txt", "reset.sh" }, Rows(files));

            // reset.sh needs the finished game, later.txt its hour, poemwords.txt counts toward its unlock.
            TestHost.Do("down", "down", "down", "down", "submit");
            // Each refusal is shown in the shared confirmation window, and a submit dismisses it
            // before the next move.
            Assert.Equal("Unable to open reset.sh: Elevated access permissions are required to perform this action.", dialog.Message.text);
            TestHost.Do("submit", "up", "up", "up", "submit");
            Assert.Equal("Unable to open later.txt: Unknown error. Please try again later.", dialog.Message.text);
            TestHost.Do("submit", "down", "down", "submit", "wait 0.5");
            Assert.Equal(LauncherAppId.FileViewer, main.ActiveAppId);
            Assert.Equal("Bring a poem to the next meeting of the club.\n", viewer.TextPanel.text);
            Assert.True(UnlockSystem.Instance.HasUnlocked("poemword_file_open"));

            // Three ups from poemwords.txt return focus to the folder row at index 0.
            TestHost.Do("cancel", "wait 0.5", "up", "up", "up", "submit", "wait 1"); // into the folder
            // Inside the folder, UserData carries the "club/" prefix, and the path bar has a
            // single entry.
            Assert.Equal(new[] { "club/chime.wav", "club/old draft.txt", "club/photo.png" }, Rows(files));
            Assert.Equal(new[] { "club" }, Array.ConvertAll(files.GetComponentsInChildren<FilePathEntry>(), e => e.FolderName.text));
            // Focus starts on the first row, so chime.wav is played. After 0.5 s the progress
            // slider has moved past 0.
            TestHost.Do("submit", "wait 0.5");
            Assert.True(viewer.SoundFilePlayer.isPlaying);
            Assert.True(viewer.SoundFileProgressSlider.value > 0f);
            // Two downs from chime.wav reach photo.png at row 2.
            TestHost.Do("cancel", "wait 0.5", "down", "down", "submit", "wait 0.5");
            Assert.True(viewer.ImagePanel.gameObject.activeSelf);
            Assert.NotNull(viewer.ImagePanel.sprite);

            // Up from photo.png selects "old draft.txt" for the delete.
            TestHost.Do("cancel", "wait 0.5", "up", "click DeleteButton");
            Assert.StartsWith("Are you sure you want to delete this file?", dialog.Message.text);
            TestHost.Do("click ConfirmButton", "wait 1");
            Assert.Equal(new[] { "club/chime.wav", "club/photo.png" }, Rows(files));
            // Deleting hides the entry rather than removing it: GetEntryAt still finds it, with
            // Visible false.
            Assert.False(RenpyParser.VirtualFileSystem.Entries.GetEntryAt("club/old draft.txt").Visible);

            // An entry whose asset has no type opens nothing, and the browser still answers.
            RenpyParser.VirtualFileSystem.Entries.GetEntryAt("club/chime.wav").Asset.Type = FileBrowserEntries.AssetReference.AssetTypes.None;
            // Up lands on chime.wav, whose submit opens nothing. Down then reaches photo.png, and
            // the viewer opening proves the browser still takes input.
            TestHost.Do("up", "submit", "wait 0.5", "down", "submit", "wait 0.5");
            Assert.Equal(LauncherAppId.FileViewer, main.ActiveAppId);
            Assert.True(viewer.ImagePanel.gameObject.activeSelf);
            TestHost.Do("cancel", "wait 0.5");

            TestHost.Do("cancel", "wait 1", "cancel", "wait 1"); // closing saves the entries
            Restart();
            // The hidden flag must outlast the restart, since closing the browser saved the
            // entries.
            Assert.False(RenpyParser.VirtualFileSystem.Entries.GetEntryAt("club/old draft.txt").Visible);
        }

        /// <summary>
        /// Buttons come back in hierarchy order, which is the row order every Rows assertion relies
        /// on.
        /// </summary>
        static string[] Rows(FileBrowserApp files) => Array.ConvertAll(files.GetComponentsInChildren<FileBrowserButton>(), b => b.UserData);

        [Fact]
        public void GalleryPreviewsAndSetsTheWallpaper()
        {
            LauncherMain main = TestHost.ToDesktop();
            var gallery = main.GetApp<GalleryApp>(LauncherAppId.Gallery);
            var desktop = main.GetApp<DesktopApp>(LauncherAppId.Desktop);
            TestHost.Do("down", "down", "down", "down", "submit", "wait 1");
            Assert.Equal(new[] { "Club", "Events" }, Array.ConvertAll(gallery.GetComponentsInChildren<GallerySection>(), g => g.SectionTitle.text));
            SceneThumbnail[] thumbs = gallery.GetComponentsInChildren<SceneThumbnail>();
            // Thumbnails from both sections are listed in one sequence, Club's first.
            Assert.Equal(new[] { "club_room", "boxes", "festival" }, Array.ConvertAll(thumbs, t => t.EntryInfo.EntryId));
            Assert.Equal("festival", thumbs[2].ThumbNailImage.sprite.name);
            // The null-conditional allows a locked thumbnail to have no sprite at all.
            Assert.NotEqual("boxes", thumbs[1].ThumbNailImage.sprite?.name); // locked: its picture stays hidden

            TestHost.Do("submit", "wait 1");
            Assert.True(gallery.PreviewView.activeSelf);
            Assert.False(gallery.FullScreenImage.gameObject.activeInHierarchy); // it shows with its view
            Assert.Equal("The club room after school.", gallery.SceneDescription.text);
            Assert.Equal("[ACQUISITION PROCEDURE] Open the gallery.", gallery.UnlockCondition.text);
            // Right from index 0 lands on "festival" at index 2, passing the locked "boxes".
            TestHost.Do("right", "wait 1"); // next unlocked picture
            Assert.Equal("Ready for the festival.", gallery.SceneDescription.text);
            Assert.False(gallery.UnlockCondition.gameObject.activeSelf);
            TestHost.Do("left", "wait 1");
            Assert.Equal("The club room after school.", gallery.SceneDescription.text);

            // Submit on the preview opens the full-screen view, and submit again returns to the
            // preview.
            TestHost.Do("submit", "wait 1");
            Assert.True(gallery.FullScreen.activeSelf);
            Assert.Equal("club_room", gallery.FullScreenImage.sprite.name);
            TestHost.Do("submit", "wait 1");
            Assert.True(gallery.PreviewView.activeSelf);

            TestHost.Do("press GallerySetWallpaper");
            Assert.Equal("Set as wallpaper?", main.ConfirmationWindow.Message.text);
            // The wallpaper must not change while the question is still open.
            Assert.NotEqual("club_room", desktop.CustomWallpaper.sprite?.name);
            // Submit confirms. The two cancels then leave the preview and the gallery, ending on
            // the desktop.
            TestHost.Do("submit", "wait 0.5", "cancel", "wait 1", "cancel", "wait 1");
            Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId);
            Assert.True(desktop.CustomWallpaper.enabled);
            Assert.Equal("club_room", desktop.CustomWallpaper.sprite.name);
        }

        [Fact]
        public void JukeboxPlaysSkipsKeepsACustomPlaylistAndTheMiniPlayerFollows()
        {
            LauncherMain main = TestHost.ToDesktop();
            var jukebox = main.GetApp<JukeboxApp>(LauncherAppId.Jukebox);
            TestHost.Do("down", "down", "down", "down", "down", "submit", "wait 1");
            Assert.Equal(LauncherAppId.Jukebox, main.ActiveAppId);
            Assert.Equal(new[] { "Club theme", "Walk home" }, Array.ConvertAll(jukebox.PlaylistScrollviews[0].content.GetComponentsInChildren<TrackListingEntry>(), t => t.TrackName.text));

            var info = jukebox.GetComponentInChildren<JukeboxInfoPanelComponent>();
            TestHost.Do("submit", "wait 1");
            Assert.Equal("<b>Club theme</b>\nThe club band", info.CurrentTrackTitle.text);
            Assert.Equal("0:01", info.CurrentTrackProgress.text);
            // One second of play filling more than 0.3 of the bar means the track is shorter than
            // about 1 / 0.3 ≈ 3.3 s. That is why a three-second wait later runs past its end.
            Assert.True(info.CurrentTrackProgressBar.value > 0.3f);
            // The play time is read from a private field by reflection. Renaming that field breaks
            // this line at run time, not at compile time.
            float played = (float)typeof(UnlockSystem).GetField("m_JukeboxTotalPlayTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(UnlockSystem.Instance);
            // The 1 to 2 second range leaves room for frame timing around the one-second wait.
            Assert.InRange(played, 1f, 2f); // counts toward "mixtape"

            TestHost.Do("click SkipForward");
            Assert.Equal("<b>Walk home</b>\nThe club band", info.CurrentTrackTitle.text);
            TestHost.Do("click AddToPlaylistButton", "wait 0.5"); // on the last row
            Assert.Equal(new[] { "Walk home" }, main.JukeboxPlayer.GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist).ConvertAll(t => t.TrackName));
            // The flag true includes inactive objects, because the custom playlist's tab is still
            // hidden here.
            Assert.Equal(new[] { "Walk home" }, Array.ConvertAll(jukebox.PlaylistScrollviews[1].content.GetComponentsInChildren<TrackListingEntry>(true), t => t.TrackName.text));

            TestHost.Do("click Loop");
            Assert.True(main.JukeboxPlayer.LoopCurrentTrack);
            TestHost.Do("right", "up", "right", "submit", "wait 0.5"); // by keyboard: the last highlighted row, the first, its add button
            Assert.Equal(new[] { "Walk home", "Club theme" }, main.JukeboxPlayer.GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist).ConvertAll(t => t.TrackName));
            TestHost.Do("left", "up", "submit"); // the loop toggle, the custom playlist's tab
            Assert.True(jukebox.PlayListParents[1].activeSelf);
            Assert.False(jukebox.PlayListParents[0].activeSelf);
            // Two rights from the tab reach the first row, "Walk home", and then its remove
            // button, leaving only "Club theme".
            TestHost.Do("right", "right", "submit", "wait 0.5"); // its first row, its remove button
            Assert.Equal(new[] { "Club theme" }, main.JukeboxPlayer.GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist).ConvertAll(t => t.TrackName));
            TestHost.Do("click AllSongsToggle");
            Assert.True(jukebox.PlayListParents[0].activeSelf);
            // Called directly, SwitchPlaylists flips from all songs to the custom tab. After the
            // flip, the Loop toggle's up neighbour must be the other tab's toggle.
            jukebox.SwitchPlaylists(); // to the custom playlist: up from the player reaches the other tab
            Assert.True(jukebox.PlayListParents[1].activeSelf);
            Assert.Same(jukebox.AllSongsToggle, info.Loop.navigation.selectOnUp);
            // Loop was turned on while "Walk home" played, so after the three-second wait the mini
            // player still shows that track.
            TestHost.Do("cancel", "wait 3"); // past the track's end: it plays again
            Assert.Equal(LauncherAppId.Desktop, main.ActiveAppId);
            var mini = TestHost.Find<MiniPlayer>();
            Assert.True(mini.gameObject.activeInHierarchy);
            Assert.Equal("Walk home", mini.CurrentTrackTitle.text);
            Assert.True(mini.LoopToggle.isOn);

            main = Restart(); // closing the jukebox saved the custom playlist
            Assert.Equal(new[] { "Club theme" }, main.JukeboxPlayer.GetPlaylist(JukeboxPlayer.Playlist.CustomPlaylist).ConvertAll(t => t.TrackName));

            // The playing track removed from the custom playlist, which is then empty: skipping leaves the player stopped.
            main.JukeboxPlayer.Play(0, JukeboxPlayer.Playlist.CustomPlaylist);
            main.JukeboxPlayer.RemoveFromCustomPlaylist(0);
            // With the list emptied, skipping has no next track to play.
            main.JukeboxPlayer.SkipForward();
            Assert.Equal(JukeboxPlayer.PlayerState.Stopped, main.JukeboxPlayer.GetPlayerState());
        }

        [Fact]
        public void QuittingAsksUnlessTheQuitButtonPermitsIt()
        {
            LauncherMain main = TestHost.ToDesktop();
            bool quit = false;
            Application.quitting += () => quit = true;
            // The window's close button must not quit by itself: quitting stays false and the quit
            // question is shown instead.
            TestHost.Do("close"); // the window's close button
            Assert.False(quit);
            Assert.True(main.ConfirmationWindow.gameObject.activeSelf);
            Assert.Equal("Are you sure you want to quit?", main.ConfirmationWindow.Message.text);
            // The confirm button is clicked by its object name, so the test follows whatever that
            // button is called.
            TestHost.Do("click " + main.ConfirmationWindow.ConfirmButton.name);
            Assert.True(quit);
        }
    }
}
