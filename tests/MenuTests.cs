// The main menu, the navigation with new game and its confirm prompts, save and load, and the history, from the start.
using System.Linq;
using RenpyParser;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Being in the EngineHost collection keeps xUnit from running these tests alongside the other
    /// classes of that collection, which drive the same TestHost and screen manager.
    /// </summary>
    [Collection("EngineHost")]
    public class MenuTests
    {
        /// <summary>
        /// An expression-bodied property, so every use reads Instance again instead of holding one
        /// captured earlier.
        /// </summary>
        static RenpyScreenManager Screens => RenpyScreenManager.Instance;

        // The entries' texts; the quit entry, which names the game, as its first word.
        static string[] NavigationTexts() =>
            TestHost.Find<RenpyNavigationUI>().buttons.Where(b => b.gameObject.activeSelf).Select(b => b.textObject.text)
                .Select(t => t.StartsWith("Exit ") ? "Exit" : t).ToArray();

        /// <summary>
        /// The say window's dialogue text; the tests compare it with whole script lines to tell how
        /// far the story has gone.
        /// </summary>
        static string Say() => TestHost.Find<RenpyWindowManager>().whatText.text;

        /// <summary>
        /// Gives each main-menu test the same start: the launcher desktop, a submit with three
        /// seconds to launch the game, then WaitForMainMenu, whatever an earlier test left behind.
        /// </summary>
        static void ToMainMenu()
        {
            TestHost.ToDesktop();
            TestHost.Do("submit", "wait 3");
            TestHost.WaitForMainMenu();
        }

        [Fact]
        public void GameStartsAtTheMainMenuWithItsNavigation()
        {
            ToMainMenu();
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.MainMenu));
            Assert.True(Screens.InMainMenu);
            // Outside a game the navigation has only four entries, with no History, Save Game or
            // Main Menu; Exit is compared bare because NavigationTexts strips the game name from
            // it.
            Assert.Equal(new[] { "New Game", "Load Game", "Settings", "Exit" }, NavigationTexts());
            Assert.False(TestHost.Find<RenpyNavigationUI>().label.mainText.gameObject.activeInHierarchy); // no page title
        }

        [Fact]
        public void NewGameTakesAValidNameAndStartsWithIt()
        {
            ToMainMenu();
            TestHost.Do("click Navigation1");
            var input = Screens.GetScreen<RenpyNameInputScreenUI>(RenpyScreenID.NameInputScreen);
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.NameInputScreen));
            Assert.False(input.button.Interactable); // OK disabled while empty
            // Clicking the disabled OK must leave the prompt up, so an empty name never starts a
            // game.
            TestHost.Do("click NameInputOk");
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.NameInputScreen));

            // The typed text mixes refused and allowed characters and is too long: the digit and
            // the space are dropped, leaving Jo-an'Maxwellington, and only its first 12
            // characters, Jo-an'Maxwel, are kept.
            TestHost.Do("type Jo-an'2 Maxwellington");
            Assert.Equal("Jo-an'Maxwel", input.inputField.text); // letters, - and ', at most 12
            Assert.True(input.button.Interactable);
            TestHost.Do("click NameInputOk", "wait 3");

            // The accepted name is written both to the script's player variable and to
            // persistent.playername.
            Assert.Equal("Jo-an'Maxwel", Renpy.CurrentContext.GetVariableString("player"));
            Assert.Equal("Jo-an'Maxwel", Renpy.CurrentContext.GetVariableString("persistent.playername"));
            Assert.False(Screens.InMainMenu);
            Assert.Equal("Welcome to the club.", Say());
        }

        [Fact]
        public void InGameNavigationOpensItsScreensAndAsksBeforeLeaving()
        {
            TestHost.ToFirstLine();
            TestHost.Do("click History");
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.HistoryScreen));
            // Six entries in game; the NavigationN names clicked below count on this order: 4 is
            // Main Menu, 5 Settings, 6 Exit.
            Assert.Equal(new[] { "History", "Save Game", "Load Game", "Main Menu", "Settings", "Exit" }, NavigationTexts());
            Assert.Equal("History", TestHost.Find<RenpyNavigationUI>().label.mainText.text);

            TestHost.Do("click Navigation5");
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.PreferencesMenu));
            Assert.False(Screens.IsScreenShowing(RenpyScreenID.HistoryScreen));

            // Fetched once and kept: both prompts below appear in this same screen object, and
            // only its text changes.
            var confirm = Screens.GetScreen<RenpyConfirmScreenUI>(RenpyScreenID.ConfirmScreen);
            TestHost.Do("click Navigation6");
            Assert.StartsWith("Any settings changes will be lost.", confirm.text.text);
            // No closes the prompt without leaving the game, so Main Menu can be tried next.
            TestHost.Do("click ConfirmNo");
            Assert.False(Screens.IsScreenShowing(RenpyScreenID.ConfirmScreen));

            TestHost.Do("click Navigation4");
            Assert.StartsWith("Are you sure you want to return to the main menu?", confirm.text.text);
            // Yes leaves the game; the two seconds give the return to the main menu time before it
            // is checked.
            TestHost.Do("click ConfirmYes", "wait 2");
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.MainMenu));
            Assert.True(Screens.InMainMenu);
            Assert.Equal("New Game", NavigationTexts()[0]);

            TestHost.Do("click Navigation1", "wait 3"); // the name is kept: straight into the game
            Assert.Equal("Welcome to the club.", Say());
        }

        [Fact]
        public void CancelReturnsToTheGame()
        {
            TestHost.ToFirstLine();
            TestHost.Do("click History", "click NavigationReturn"); // the click that closes the menu does not go on
            Assert.Equal("Welcome to the club.", Say());
            TestHost.Do("click History", "cancel"); // the first cancel goes to the navigation, the second returns
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.HistoryScreen));
            // With the history screen showing, this cancel closes the navigation, and the submit
            // then reaches the story, which moves on to Tomo's reply.
            TestHost.Do("cancel", "submit");
            Assert.False(Screens.IsScreenShowing(RenpyScreenID.NavigationScreen));
            Assert.Equal("Thanks. It is quieter here than I expected.", Say());

            TestHost.Do("click History", "click Navigation2", "cancel"); // the same from the save screen
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.SaveScreen));
            TestHost.Do("cancel");
            Assert.False(Screens.IsScreenShowing(RenpyScreenID.NavigationScreen));
        }

        /// <summary>
        /// Finds the slot's label among every text on the save screen by its "N: " prefix, so slot
        /// 1 never matches "12: "; First throws, failing the test, if no label has it.
        /// </summary>
        static string SlotText(int slot) =>
            Screens.GetScreen<SaveStateLoadUI>(RenpyScreenID.SaveScreen).GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).First(t => t.StartsWith(slot + ": "));

        [Fact]
        public void SavedSlotLoadsBackTheGame()
        {
            TestHost.ToFirstLine();
            TestHost.Do("submit");
            Assert.Equal("Thanks. It is quieter here than I expected.", Say());
            TestHost.Do("click History", "cancel", "down", "submit"); // by keyboard: the navigation's Save Game
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.SaveScreen));
            Assert.Equal("Save", TestHost.Find<RenpyNavigationUI>().label.mainText.text);
            TestHost.Do("down", "submit", "wait 1"); // from the first slot (1) to the second
            // A filled slot shows its number and save time in the general short date format, an
            // empty one a dash.
            Assert.Equal("2: " + Renpy.Saves.GetSlotTime(2).ToString("g"), SlotText(2));
            Assert.Equal("1: -", SlotText(1));
            // Back in the game one submit moves on a line, so the load below has a later line to
            // undo.
            TestHost.Do("click NavigationReturn", "submit");
            Assert.Equal("Shall we read or write today?", Say());

            TestHost.Do("click History", "click Navigation3");
            Assert.True(Screens.IsScreenShowing(RenpyScreenID.LoadScreen));
            TestHost.Do("click _loadButton 3", "wait 2"); // slot 2 (the list starts at 0)
            Assert.False(Screens.IsScreenShowing(RenpyScreenID.NavigationScreen));
            Assert.Equal("Thanks. It is quieter here than I expected.", Say());
            TestHost.Do("submit");
            Assert.Equal("Shall we read or write today?", Say());
        }

        [Fact]
        public void HistoryShowsWhoSaidWhat()
        {
            TestHost.ToFirstLine();
            TestHost.Do("submit", "submit", "click History");
            string text = Screens.GetScreen<RenpyHistoryMenuUI>(RenpyScreenID.HistoryScreen).HistoryText.text;
            Assert.Contains("<b>Mira:</b> Welcome to the club.", text);
            Assert.Contains("<b>Tomo:</b> Thanks. It is quieter here than I expected.", text);

            // The script's history_set_last rewrites only the last line.
            TestHost.Do("cancel", "cancel", "submit", "submit");
            // Called directly on the newest entry: only its text changes, Mira stays its speaker,
            // and Tomo's older line stays as it was.
            Renpy.HistoryManager.SetLast("The kettle is on.");
            TestHost.Do("click History");
            text = Screens.GetScreen<RenpyHistoryMenuUI>(RenpyScreenID.HistoryScreen).HistoryText.text;
            Assert.Contains("<b>Tomo:</b> Thanks. It is quieter here than I expected.", text);
            Assert.Contains("<b>Mira:</b> The kettle is on.", text);

            TestHost.Do("cancel", "cancel");
            // Once the list is cleared, the screen shows a placeholder message in place of
            // entries.
            Renpy.HistoryManager.ClearHistoryList();
            TestHost.Do("click History");
            Assert.Contains("History is currently empty", Screens.GetScreen<RenpyHistoryMenuUI>(RenpyScreenID.HistoryScreen).HistoryText.text);
        }
    }
}
