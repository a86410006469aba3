// The in-game screens: settings, prompts, quick menu, unlock toasts, poem reading.
using RenpyParser;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("EngineHost")]
    public class ScreenTests
    {
        static float Pref(PreferenceType type) => Renpy.Preferences.GetPreference(type);

        // Settings from the quick menu. By keyboard: right to the option groups, down to a group, submit to enter it;
        // the language by mouse (its arrows and Apply). Opening the menu must leave the preferences as they were.
        [Fact]
        public void SettingsWritePreferencesTheGameFollowsAndSavesThem()
        {
            RenpyWindowManager say = TestHost.ToFirstLine();
            TestHost.Do("click Settings", "right", "right", "down", "submit", "right");
            Assert.Equal(66f, Pref(PreferenceType.TextSpeed)); // 50 and one step of the 20-180 slider
            Assert.Equal(66, say.tte.DefaultCharactersPerSecond);

            bool skipUnseen = Renpy.Preferences.IsPreferenceEnabled(PreferenceType.SkipUnseenText);
            TestHost.Do("cancel", "up", "submit", "submit");
            Assert.NotEqual(skipUnseen, Renpy.Preferences.IsPreferenceEnabled(PreferenceType.SkipUnseenText));

            TestHost.Do("click rightArrowButton", "click LanguageApply");
            Assert.Equal(ExtendedSystemLanguage.French, Renpy.CurrentLanguage);
            Assert.Equal("Vitesse du texte", TestHost.Find<RenpyPreferencesMenuUI>().sliders[0].textObject.text);
            Assert.Contains("Bienvenue au club.", say.whatText.text);
            TestHost.Do("cancel", "cancel", "submit"); // the next line comes in French, under its speaker's whole name
            Assert.Equal("Merci. C'est plus calme ici que je ne pensais.", say.whatText.text);
            Assert.Equal("Tomo", say.whoText.text);
            TestHost.Do("click Settings", "click leftArrowButton", "click LanguageApply");
            Assert.Equal("Text Speed", TestHost.Find<RenpyPreferencesMenuUI>().sliders[0].textObject.text);

            TestHost.Do("cancel", "cancel");
            Assert.False(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.PreferencesMenu));
            Renpy.Preferences.SetPreference(PreferenceType.TextSpeed, 50f);
            Renpy.LauncherMain.LoadPreferences();
            TestHost.Do("wait 1");
            Assert.Equal(66f, Pref(PreferenceType.TextSpeed));
        }

        // Closing the window asks first (Application.wantsToQuit): No keeps playing, Yes quits.
        [Fact]
        public void ClosingTheGameAsksToConfirm()
        {
            TestHost.ToFirstLine();
            bool quit = false;
            Application.quitting += () => quit = true;
            TestHost.Do("close");
            Assert.True(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.ConfirmScreen));
            Assert.Equal("Are you sure you want to quit?", TestHost.Find<RenpyConfirmScreenUI>().text.text);
            TestHost.Do("click ConfirmNo");
            Assert.False(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.ConfirmScreen));
            Assert.False(quit);

            TestHost.Do("close", "click ConfirmYes");
            Assert.True(quit);
        }

        // A controller that goes away while in use: the dialog says so, and its OK closes it.
        [Fact]
        public void UnpluggedControllerShowsADialogThatOkCloses()
        {
            TestHost.ToFirstLine();
            TestHost.Do("controller plug", "wait 1", "submit"); // the game finds the pad; its A button makes it the input
            Assert.Equal(RenpyInputModality.Controller, Renpy.Input.CurrentInputModality);
            TestHost.Do("controller unplug", "wait 1.5");
            Assert.True(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.ControllerDisconnectedScreen));
            Assert.Equal("Controller disconnected.", TestHost.Find<ControllerDisconnectUI>().text.text);
            TestHost.Do("click ControllerDisconnectedScreenOk");
            Assert.False(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.ControllerDisconnectedScreen));
        }

        // The quick menu comes with the say window; its toggles are the window's skip and auto. The box hides on its key
        // and comes back on the next press, without moving the story on.
        [Fact]
        public void QuickMenuTogglesSkipAndAutoAndTheBoxHides()
        {
            RenpyWindowManager say = TestHost.ToFirstLine();
            Assert.True(say.quickMenu.isActiveAndEnabled);
            string first = say.whatText.text;
            TestHost.Do("press ToggleDialogueBox");
            Assert.False(RenpyScreenManager.Instance.GameUICanvas.enabled);
            TestHost.Do("submit");
            Assert.True(RenpyScreenManager.Instance.GameUICanvas.enabled);
            Assert.Equal(first, say.whatText.text);

            Renpy.Preferences.SetPreference(PreferenceType.SkipUnseenText, true);
            TestHost.Do("submit", "click Skip");
            Assert.True(say.skip.isOn);
            TestHost.Do("wait 1");
            Assert.True(RenpyScreenManager.Instance.IsScreenShowing(RenpyScreenID.ChooseScreen)); // skipped up to the choice

            TestHost.Do("down", "submit", "wait 1", "click Auto");
            Assert.True(say.auto.isOn);
            string line = say.whatText.text;
            TestHost.Do("wait 5");
            Assert.NotEqual(line, say.whatText.text);
        }

        // An unlock that completes (a poem written in the word game) shows its name on the launcher's toast.
        [Fact]
        public void CompletedUnlockShowsItsToast()
        {
            TestHost.ToFirstLine();
            var screens = RenpyScreenManager.Instance;
            for (int i = 0; i < 30 && !screens.IsScreenShowing(RenpyScreenID.PoemGameScreen); i++)
                TestHost.Do("submit");
            for (int i = 0; i < 20; i++)
                TestHost.Do("click PoemWord" + (i % 10 + 1));
            UnlockToast toast = Renpy.LauncherMain.UnlockToast;
            Assert.True(toast.GetComponent<Canvas>().enabled);
            Assert.Contains(toast.ToastText.text, new[] { "A poem written", "A perfect poem" });
        }

        // "call screen poem(...)": the poem the script made shows on its paper; submit hides it and the word game follows.
        [Fact]
        public void PoemShowsItsTextAndSubmitContinues()
        {
            TestHost.ToFirstLine();
            var screens = RenpyScreenManager.Instance;
            for (int i = 0; i < 30 && !screens.IsScreenShowing(RenpyScreenID.PoemScreen); i++)
                TestHost.Do("submit");
            Assert.True(screens.IsScreenShowing(RenpyScreenID.PoemScreen));
            Assert.Contains("The kettle hums along.", TestHost.Find<RenpyPoemUI>().text.text);
            Assert.True(Renpy.Images.TryGetImage("paper", out _));
            TestHost.Do("submit", "wait 1");
            Assert.False(screens.IsScreenShowing(RenpyScreenID.PoemScreen));
            Assert.False(Renpy.Images.TryGetImage("paper", out _));
            Assert.True(screens.IsScreenShowing(RenpyScreenID.PoemGameScreen));
        }
    }
}
