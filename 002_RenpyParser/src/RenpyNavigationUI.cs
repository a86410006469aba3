/*
 * Runs the vertical navigation menu shown beside the main menu and the in-game sub-screens. OnShow
 * works out which sub-screen is open and builds a list of entries (text, Action, enabled flag) in
 * m_scratch. SetupMenuButtons copies those entries onto the fixed button pool by index and wires
 * wrap-around up/down navigation, with a separate Return button. Picking a button runs its entry's
 * Action through OnButtonSelected, which opens a sub-screen, shows a confirm dialog or calls
 * StartNewGame. SetScreenManager must run before the nested yes/no handlers are used. LateUpdate
 * follows the input modality each frame to switch button styles and fade the active sub-screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityPS;
using UnityPS.Platform;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using RenPyParser.VGPrompter.DataHolders;
using RenpyLauncher;
using RenPyParser;
using RenpyParser;
using RenpyParser.ProxyLib;
using static RenpyStandardProxyLib;

/// <summary>
/// Also passed as the IScreenAction to the name input screen; its Execute starts the game once a
/// name has been entered.
/// </summary>
public class RenpyNavigationUI : RenpyScreenBehaviour, IScreenAction
{
    [Header("Renpy Main Menu")]
    public VerticalLayoutGroup verticalLayout;
    /// <summary>
    /// Entries map onto this pool by index, so it needs at least as many buttons as entries, Return
    /// included, or SetupMenuButtons throws.
    /// </summary>
    public RenpyButtonUI[] buttons;
    /// <summary>
    /// Activated only when the last entry's text is "Return"; otherwise SetupMenuButtons
    /// deactivates it.
    /// </summary>
    public RenpyButtonUI returnButton;
    public RenpyOutlinesUI label;
    public GameObject ingameCanvas;

    public RenpyNavigationEntryUI Selected { get; set; }
    /// <summary>
    /// Entries built by OnShow, reused through Clear. Index i matches buttons[i], which
    /// GetButtonByName and RefreshLocalization rely on.
    /// </summary>
    private List<RenpyNavigationEntryUI> m_scratch = new List<RenpyNavigationEntryUI>();
    /// <summary>
    /// Set by ForceNewGame and kept until LateUpdate sees the main menu, then consumed once.
    /// </summary>
    private bool m_ForceNewGame;

    /// <summary>
    /// Layer hidden while this menu is open and shown again by OnMenuClose.
    /// </summary>
    private static readonly string[] s_MenuClearLayers = new string[] { "front" };
    private static readonly string[] s_NavigationLayerNames = new string[] { "navigation" };

    /// <summary>
    /// Navigation is a struct, so it is copied, edited and assigned back. A null neighbour leaves
    /// the existing link in place unless clearOnNull is true, in which case it is written as null.
    /// </summary>
    private void SetNavigationForButton( Selectable button, Selectable up, Selectable down, Selectable left, Selectable right, bool clearOnNull = false )
    {
        var nav = button.navigation;
        if (up != null || clearOnNull)
        {
            nav.selectOnUp = up;
        }
        if (down != null || clearOnNull)
        {
            nav.selectOnDown = down;
        }
        if (left != null || clearOnNull)
        {
            nav.selectOnLeft = left;
        }
        if (right != null || clearOnNull)
        {
            nav.selectOnRight = right;
        }
        button.navigation = nav;
    }

    /// <summary>
    /// Same as SetNavigationForButton, but also sets the navigation mode and is usable from other
    /// classes.
    /// </summary>
    public static void SetNavigation( Selectable button, Navigation.Mode mode, Selectable up, Selectable down, Selectable left, Selectable right, bool clearOnNull = false )
    {
        var nav = button.navigation;
        nav.mode = mode;
        if (up != null || clearOnNull)
        {
            nav.selectOnUp = up;
        }
        if (down != null || clearOnNull)
        {
            nav.selectOnDown = down;
        }
        if (left != null || clearOnNull)
        {
            nav.selectOnLeft = left;
        }
        if (right != null || clearOnNull)
        {
            nav.selectOnRight = right;
        }
        button.navigation = nav;
    }

    /// <summary>
    /// Sets only the right-hand link, Return button included, and keeps the up/down wrap built by
    /// SetupMenuButtons.
    /// </summary>
    public void SetRightButtonNavigation( Selectable right )
    {
        foreach (var button in buttons)
        {
            SetNavigationForButton(button.buttonObject, null, null, null, right);
        }

        SetNavigationForButton(returnButton.buttonObject, null, null, null, right);
    }

    /// <summary>
    /// Fills buttons[0..activeCount) from entries in order. A trailing "Return" entry is routed to
    /// returnButton, and unused buttons are hidden.
    /// </summary>
    private void SetupMenuButtons( List<RenpyNavigationEntryUI> entries, int activeCount )
    {
        var modalityIsKeyboardOrController = Renpy.Input.CurrentInputModalityIsKeyboardOrController;
        bool hasReturnButton = false;

        // Keeps the full count, Return included, because activeCount is decremented below and the
        // Return wiring needs the original.
        int prevCount = activeCount; // save

        Selected = null;

        // Checked before Return is split off, so the Return entry counts against the pool size
        // too.
        if (activeCount > buttons.Length)
        {
            throw new ArgumentOutOfRangeException("There aren't enough buttons for the navigation menu");
        }

        // Detected by the untranslated text, so Return must be the last entry added in OnShow.
        if (entries[activeCount - 1].Text == "Return") // if the last entry is return then do special things
        {
            returnButton.gameObject.SetActive(true);
            returnButton.Text = Renpy.Text.GetLocalisedString("Return");
            returnButton.Visible = true;
            returnButton.UserObject = entries[activeCount - 1];
            returnButton.Interactable = true;

            // Leaves the focused button's look alone. Other buttons show Disabled under keyboard
            // or controller input and Idle otherwise.
            if (returnButton.gameObject != EventSystem.current.currentSelectedGameObject)
            {
                returnButton.CurrentDisplayStyle = modalityIsKeyboardOrController
                    ? RenpyButtonUI.ButtonDisplayStyle.Disabled
                    : RenpyButtonUI.ButtonDisplayStyle.Idle;

                returnButton.RefreshTextColor();
            }

            hasReturnButton = true;

            // remove one so the loop doesn't take care of it
            --activeCount;
        }
        else
        {
            returnButton.gameObject.SetActive(false);
        }

        int i = 0;
        for (i = 0; i < activeCount; ++i)
        {
            var button = buttons[i];
            var entry = entries[i];
            if (entry.Text != "我們不崩漫！") // this entry is shown as is, without going through localisation
            {
                button.Text = Renpy.Text.GetLocalisedString( entry.Text );
            }
            else
            {
                button.Text = entry.Text;
            }
            button.Visible = true;
            button.UserObject = entry;

            // Set in this loop, before navigation is wired below, because the neighbour lookups
            // test buttonObject.interactable.
            button.Interactable = entry.Active;
            if (button.gameObject != EventSystem.current.currentSelectedGameObject)
            {
                button.CurrentDisplayStyle = modalityIsKeyboardOrController
                    ? RenpyButtonUI.ButtonDisplayStyle.Disabled
                    : RenpyButtonUI.ButtonDisplayStyle.Idle;

                button.RefreshTextColor();
            }
        }

        // wrap navigation around for the specified amount of buttons of activeCount (gets changed when "Return" is present)
        // setup navigation for the remaining of activeCount
        for (i = 0; i < activeCount; ++i)
        {
            var button = buttons[i];

            // Example: with 4 active buttons and button 2 disabled, button 1 gets up = 0 and down
            // = 3, and button 3 gets down = the first interactable button, which closes the loop.
            SetNavigationForButton(button.buttonObject,
                GetPreviousButtonForNavigation(i, activeCount),
                GetNextButtonForNavigation(i, activeCount), null, null);
        }

        // Example: 7 entries ending in Return give prevCount 7 and activeCount 6. Return sits
        // between buttons[5] (up) and the first interactable button (down), and those two are
        // relinked to Return.
        if (hasReturnButton)
        {
            // Loop the specified amount of active buttons around
            SetNavigationForButton(returnButton.buttonObject, 
                buttons[prevCount - 2].buttonObject,
                GetNextButtonForNavigation(activeCount - 1, activeCount), // find first  active button rather than just the first button
                null,
                null);

            SetNavigationForButton(buttons[prevCount - 2].buttonObject, null, returnButton.buttonObject, null, null);
            SetNavigationForButton(FindFirstActiveButton(activeCount), returnButton.buttonObject, null, null, null);
        }

        // hide remaining
        for (i = activeCount; i < buttons.Length; ++i)
        {
            // With a Return entry this also hides the pool slot at the Return index, since
            // activeCount was decremented.
            buttons[i].Visible = false;
        }
    }

    /// <summary>
    /// Scans only the first activeCount buttons. If none is interactable it falls back to
    /// buttons[0], even when that button is disabled.
    /// </summary>
    public Selectable FindFirstActiveButton( int activeCount )
    {
        for (int i = 0; i < activeCount; ++i)
        {
            var button = buttons[i];
            if (button.buttonObject != null)
            {
                if (button.buttonObject.interactable)
                {
                    return button.buttonObject;
                }
            }
        }
        // none found, return first since that is the default and use that
        return buttons[0].buttonObject;
    }

    /// <summary>
    /// True when the EventSystem focus is on returnButton or any pool button, visible or not.
    /// </summary>
    public bool NavigationMenuCurrentlySelected()
    {
        var currentSelected = EventSystem.current.currentSelectedGameObject;
        if (returnButton.gameObject == currentSelected)
        {
            return true;
        }
        for (int i = 0; i < buttons.Length; ++i)
        {
            if (buttons[i].gameObject == currentSelected)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Re-reads the localised texts for the header label, the Return button and every entry in
    /// m_scratch without rebuilding navigation.
    /// </summary>
    public void RefreshLocalization()
    {
        returnButton.Text = Renpy.Text.GetLocalisedString("Return");

        // First match wins in this order, so if several screens report showing, the earlier one
        // sets the header.
        RenpyScreenID screenId = RenpyScreenID.Unknown;
        if (m_ScreenManager.IsScreenShowing(RenpyScreenID.MainMenu))
        {
            screenId = RenpyScreenID.MainMenu;
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.PreferencesMenu))
        {
            screenId = RenpyScreenID.PreferencesMenu;
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.LoadScreen))
        {
            screenId = RenpyScreenID.LoadScreen;
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.SaveScreen))
        {
            screenId = RenpyScreenID.SaveScreen;
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.HistoryScreen))
        {
            screenId = RenpyScreenID.HistoryScreen;
        }

        switch (screenId)
        {
            case RenpyScreenID.MainMenu:
            default:
                label.rootTransform.gameObject.SetActive(false);
                break;
            case RenpyScreenID.PreferencesMenu:
                label.mainText.text = Renpy.Text.GetLocalisedString("Settings");
                label.rootTransform.gameObject.SetActive(true);
                break;
            case RenpyScreenID.LoadScreen:
                label.mainText.text = Renpy.Text.GetLocalisedString("Load");
                label.rootTransform.gameObject.SetActive(true);
                break;
            case RenpyScreenID.SaveScreen:
                label.mainText.text = Renpy.Text.GetLocalisedString("Save");
                label.rootTransform.gameObject.SetActive(true);
                break;
            case RenpyScreenID.HistoryScreen:
                label.mainText.text = Renpy.Text.GetLocalisedString("History");
                label.rootTransform.gameObject.SetActive(true);
                break;
        }

        for (int i = 0; i < m_scratch.Count; i++)
        {
            var button = buttons[i];
            var entry = m_scratch[i];
            if (entry.Text != "我們不崩漫！")
            {
                button.Text = Renpy.Text.GetLocalisedString(entry.Text);
            }
            else
            {
                button.Text = entry.Text;
            }
        }
    }

    /// <summary>
    /// Walks backward for an interactable button. From index 0 it returns buttons[activeCount - 1]
    /// without checking it, e.g. index 0 of 4 goes to buttons[3].
    /// </summary>
    private Selectable GetPreviousButtonForNavigation(int currentIndex, int activeCount)
    {
        for (int i = currentIndex - 1; i >= 0; --i)
        {
            var button = buttons[i];
            if (button.buttonObject != null && button.buttonObject.interactable)
            {
                return button.buttonObject;
            }
        }
        return buttons[activeCount - 1].buttonObject;
    }

    /// <summary>
    /// Walks forward inside activeCount; past the end it wraps to FindFirstActiveButton.
    /// </summary>
    private Selectable GetNextButtonForNavigation( int currentIndex, int activeCount )
    {
        for (int i = currentIndex + 1; i < activeCount; ++i)
        {
            var button = buttons[i];
            if (button.buttonObject != null && button.buttonObject.interactable)
            {
                return button.buttonObject;
            }
        }
        return FindFirstActiveButton(activeCount); // if currently iterating value doesn't exist then try going to first valid
    }

    //I'm leaving these functions in here, because the scriptiness of this UI might be easier with these
    public RenpyButtonUI GetSaveButton()
    {
        return GetButtonByName("Save Game");
    }

    public RenpyButtonUI GetLoadButton()
    {
        return GetButtonByName("Load Game");
    }

    /// <summary>
    /// Returns the first pool button whose entry text matches, or null when the name is not in the
    /// current entry list, e.g. "Save Game" while in the main menu.
    /// </summary>
    public RenpyButtonUI GetButtonByName( string name )
    {
        for (int i = 0; i < m_scratch.Count; i++)
        {
            if (m_scratch[i].Text == name)
            {
                if (i < buttons.Length)
                {
                    return buttons[i];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Confirms the button visually first, then runs the entry's Action; UserData that is not an
    /// Action only gets the confirm.
    /// </summary>
    public void OnButtonSelected( RenpyButtonUI button )
    {
        var userObject = (RenpyNavigationEntryUI)button.UserObject;
        var action = userObject.UserData as Action;

        button.OnButtonConfirmed();

        action?.Invoke();
    }

    /// <summary>
    /// Called each time the menu opens: it swaps layers, sets the header, ensures backgrounds,
    /// rebuilds the entries and handles autoload.
    /// </summary>
    public override void OnShow()
    {
        Renpy.Images.HideLayer( s_MenuClearLayers );
        Renpy.Images.ShowLayer( s_NavigationLayerNames );

        RenpyScreenID screenId = RenpyScreenID.Unknown;
        if (m_ScreenManager.IsScreenShowing(RenpyScreenID.MainMenu))
        {
            screenId = RenpyScreenID.MainMenu;
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.PreferencesMenu))
        {
            screenId = RenpyScreenID.PreferencesMenu;
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.LoadScreen))
        {
            screenId = RenpyScreenID.LoadScreen;
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.SaveScreen))
        {
            screenId = RenpyScreenID.SaveScreen;
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.HistoryScreen))
        {
            screenId = RenpyScreenID.HistoryScreen;
        }

        switch (screenId)
        {
            case RenpyScreenID.MainMenu:
            default:
                label.rootTransform.gameObject.SetActive(false);
                break;
            case RenpyScreenID.PreferencesMenu:
                label.mainText.text = Renpy.Text.GetLocalisedString("Settings");
                label.rootTransform.gameObject.SetActive(true);
                break;
            case RenpyScreenID.LoadScreen:
                label.mainText.text = Renpy.Text.GetLocalisedString("Load");
                label.rootTransform.gameObject.SetActive(true);
                break;
            case RenpyScreenID.SaveScreen:
                label.mainText.text = Renpy.Text.GetLocalisedString("Save");
                label.rootTransform.gameObject.SetActive(true);
                break;
            case RenpyScreenID.HistoryScreen:
                label.mainText.text = Renpy.Text.GetLocalisedString("History");
                label.rootTransform.gameObject.SetActive(true);
                break;
        }

        //figure out what to display
        var ctxt = Renpy.CurrentContext;

        m_scratch.Clear();

        // The background and nav images are shown only if not already present, so reopening the
        // menu does not stack them.
        if (m_ScreenManager.InMainMenu)
        {
            if (!Renpy.Images.TryGetImage("menu_bg", out var _))
            {
                m_ScreenManager.Show("menu_bg", "navigation");
                m_ScreenManager.Show("menu_nav", "navigation");
            }
            
        }
        else
        {
            if (!Renpy.Images.TryGetImage("game_menu_bg", out var _))
            {
                // for fadeout correctness follow game_menu_bg with ingame_menu_nav upon exit to Main Menu
                m_ScreenManager.Show("game_menu_bg", "navigation", "game_menu_bg", true);
                m_ScreenManager.Show("ingame_menu_nav", "navigation");
            }
        }

        if (m_ScreenManager.InMainMenu)
        {
            // new game label depends on the persistent playthrough variable
            if (ctxt.GetVariableFloat("persistent.playthrough") == 1.0f)
            {
                const string newgame_after_clear = "我們不崩漫！"; // shown as is, without localisation
                m_scratch.Add(new RenpyNavigationEntryUI(newgame_after_clear, new Action(NewGame), true));
            }
            else
            {
                m_scratch.Add(new RenpyNavigationEntryUI("New Game", new Action(NewGame), true));
            }
        }
        else
        {
            m_scratch.Add(new RenpyNavigationEntryUI("History", new Action(History), true));
            // Side-story launches keep Save, Load and Main Menu visible but disabled.
            m_scratch.Add(new RenpyNavigationEntryUI("Save Game", new Action(SaveGame), !LauncherParameters.IsSideStory));
        }

        m_scratch.Add(new RenpyNavigationEntryUI("Load Game", new Action(LoadGame), !LauncherParameters.IsSideStory));

        if (!m_ScreenManager.InMainMenu)
        {
            // Main Menu is left out entirely while the current label contains "ch30"; an empty
            // label keeps it.
            if (string.IsNullOrEmpty(Renpy.CurrentLabel) ||
                !Renpy.CurrentLabel.Contains("ch30"))
            {
                m_scratch.Add(new RenpyNavigationEntryUI("Main Menu", new Action(MainMenu), !LauncherParameters.IsSideStory));
            }
        }

        m_scratch.Add(new RenpyNavigationEntryUI("Settings", new Action(Settings), true));

        m_scratch.Add(new RenpyNavigationEntryUI("Exit DDLC", new Action(Quit), true));

        // Return is added only when a sub-screen is open, and it must stay last for
        // SetupMenuButtons to detect it.
        switch (screenId)
        {
            case RenpyScreenID.Unknown:
            case RenpyScreenID.MainMenu:
                break;
            default:
                m_scratch.Add(new RenpyNavigationEntryUI("Return", new Action(Return), true));
                break;
        }
        // Example: in the main menu with no sub-screen there are 4 entries (new game, Load,
        // Settings, Exit) and no Return.
        SetupMenuButtons(m_scratch, m_scratch.Count);

        OnEnterMenuCalls();

        // A non-empty persistent.autoload skips the menu and jumps straight to a fixed label.
        if (m_ScreenManager.InMainMenu && Renpy.CurrentContext.TryGetVariableString("persistent.autoload", out var autoloadPath) && !string.IsNullOrEmpty(autoloadPath))
        {
            StartNewGame("autoload_yurikill");
        }
    }

    /// <summary>
    /// Lets the open sub-screen handle Return first, then restores layers and the in-game UI.
    /// </summary>
    public override void Return()
    {
        var screen = GetActiveMenu();
        if (screen != null)
        {
            screen.Return();
        }

        OnMenuClose();
    }

    /// <summary>
    /// If History is not open, this menu hides and History opens; if it is already open, focus
    /// moves into it.
    /// </summary>
    private void History()
    {
        if (!m_ScreenManager.IsScreenShowing(RenpyScreenID.HistoryScreen))
        {
            RequestHide();

            m_ScreenManager.RequestShowScreen(RenpyScreenID.HistoryScreen);
        }
        else
        {
            m_ScreenManager.SetDefaultSelected(RenpyScreenID.HistoryScreen);
        }
    }

    private void SaveGame()
    {
        if (!m_ScreenManager.IsScreenShowing(RenpyScreenID.SaveScreen))
        {
            RequestHide();
            m_ScreenManager.RequestShowScreen(RenpyScreenID.SaveScreen);
        }
        else
        {
            m_ScreenManager.SetDefaultSelected(RenpyScreenID.SaveScreen);
        }
    }

    private readonly MainMenu_YesQuitToMain yesQuitToMainObject = new MainMenu_YesQuitToMain();
    private readonly MainMenu_YesQuitToLauncher yesQuitToLauncherObject = new MainMenu_YesQuitToLauncher();
    private readonly MainMenuNo noObject = new MainMenuNo();
    private readonly MainMenuToLauncherNo noLauncherObject = new MainMenuToLauncherNo();

    /// <summary>
    /// Wires the manager into the four confirm-dialog handlers; MainMenu and Quit rely on this
    /// having run.
    /// </summary>
    public override void SetScreenManager(RenpyScreenManager manager)
    {
        noLauncherObject.m_ScreenManager = manager;

        m_ScreenManager = manager;
        yesQuitToMainObject.m_ScreenManager = m_ScreenManager;
        yesQuitToMainObject.enterMenuAction = OnEnterMenuCalls;
        yesQuitToLauncherObject.m_ScreenManager = m_ScreenManager;
        noObject.m_ScreenManager = m_ScreenManager;
    }

    /// <summary>
    /// Asks for confirmation; the yes handler does the actual quit to the main menu.
    /// </summary>
    private void MainMenu()
    {
        var screen = m_ScreenManager.GetScreen<RenpyConfirmScreenUI>(RenpyScreenID.ConfirmScreen);
        screen.SetData(Renpy.Text.GetLocalisedString("Are you sure you want to return to the main menu?\\nThis will lose unsaved progress.", LocalisedStringPostProcessing.ReplaceLineBreaks), yesQuitToMainObject, noObject);
        m_ScreenManager.RequestShowScreen(screen);
    }

    private class MainMenu_YesQuitToMain : IScreenAction
    {
        public RenpyScreenManager m_ScreenManager;
        public Action enterMenuAction;

        public void Execute()
        {
            // Hides every screen that can be open over the game, then re-enters menu mode and
            // flags the main menu to refresh and replay its theme.
            m_ScreenManager.RequestHideScreen(RenpyScreenID.ConfirmScreen);

            //Also hide save/load and settings and history, since the UI is shared
            m_ScreenManager.RequestHideScreen(RenpyScreenID.LoadScreen);
            m_ScreenManager.RequestHideScreen(RenpyScreenID.SaveScreen);
            m_ScreenManager.RequestHideScreen(RenpyScreenID.PreferencesMenu);
            m_ScreenManager.RequestHideScreen(RenpyScreenID.HistoryScreen);
            m_ScreenManager.RequestHideScreen(RenpyScreenID.DialogScreen);
            m_ScreenManager.RequestHideScreen(RenpyScreenID.ChooseScreen);
            m_ScreenManager.RequestHideScreen(RenpyScreenID.PoemGameScreen);
            enterMenuAction();

            RenpyMainMenuUI.refreshMainMenu = true;
            RenpyMainMenuUI.playMainMenuTheme = true;

            m_ScreenManager.GetScreen<RenpyWindowManager>(RenpyScreenID.SayWindow).gameObject.GetComponent<Canvas>().enabled = false;

            // QuitToMain runs before the master layer is cleared.
            Renpy.ContextControl.QuitToMain(false);
            Renpy.ContextControl.ClearMasterLayer();
        }
    }

    /// <summary>
    /// Without a stored player name, the name input screen opens with this object as its action,
    /// and Execute later starts the game.
    /// </summary>
    private void NewGame()
    {
        TouchInteractedFile();

        if (string.IsNullOrEmpty(Renpy.CurrentContext.GetVariableString("persistent.playername")))
        {
            var screen = m_ScreenManager.GetScreen<RenpyNameInputScreenUI>(RenpyScreenID.NameInputScreen);
            screen.SetData(Renpy.Text.GetLocalisedString("Please enter your name"), this);
            m_ScreenManager.RequestShowScreen(screen);
        }
        else
        {
            StartNewGame(RenpyMainBase.s_MenuJumpToLabel);
        }
    }

    /// <summary>
    /// Paired with OnLeaveMenuCalls: it hides the in-game canvas and say window and switches
    /// tooltips to menu navigation.
    /// </summary>
    private void OnEnterMenuCalls()
    {
        ingameCanvas.SetActive(false); // turn off ingame UI

        //hide say window
        m_ScreenManager.GetScreen<RenpyWindowManager>(RenpyScreenID.SayWindow).OnEnterMenu();

        // clear toolimp context about first pressing enter to access the menu
        Renpy.Input.SetTooltipContext(RenpyInputTooltipContext.MenuNavigation);
    }

    private void OnLeaveMenuCalls()
    {
        ingameCanvas.SetActive(true); // switch ingame ui back on

        //show say window
        m_ScreenManager.GetScreen<RenpyWindowManager>(RenpyScreenID.SayWindow).OnLeaveMenu();
    }

    public void LoadIntoYuri()
    {
        StartNewGame("autoload_yurikill");
    }

    private class MainMenuNo : IScreenAction
    {
        public RenpyScreenManager m_ScreenManager;
        public void Execute()
        {
            m_ScreenManager.RequestHideScreen(RenpyScreenID.ConfirmScreen);
        }
    }
    private class MainMenuToLauncherNo : IScreenAction
    {
        public RenpyScreenManager m_ScreenManager;
        public void Execute()
        {
            m_ScreenManager.RequestHideScreen(RenpyScreenID.ConfirmScreen);

            // Saying no to quitting fires the "dont_quit" unlock trigger.
            UnlockSystem.Instance.Trigger("dont_quit", null);
        }
    }

    /// <summary>
    /// Resets variables, hides the active menu, leaves menu mode, resets the say window, starts the
    /// unlock playthrough, then hard-jumps to startLabel.
    /// </summary>
    private void StartNewGame(string startLabel)
    {
        m_ScreenManager.RenpyMainBase.ResetVariablesOnNewGame();

        var activeMenu = GetActiveMenu();

        Renpy.ContextControl.GameLoaded();

        activeMenu.RequestHide();
        // Requests a second hide through OnPerformHide as well as the direct RequestHide above.
        m_ShouldHide = true;

        m_ScreenManager.InMainMenu = false;

        OnLeaveMenuCalls();

        // member var on renpy main base needs to reset
        var sayWindow = m_ScreenManager.GetScreen<RenpyWindowManager>(RenpyScreenID.SayWindow);
        sayWindow.ResetForNewGame();

        Renpy.UnlockSystem.OnNewPlaythroughStart();

        ((IContextControl)m_ScreenManager.RenpyMainBase).HardJump(startLabel);
    }

    /// <summary>
    /// Pending-hide flag: it stays set until OnPerformHide finds an active menu to hide.
    /// </summary>
    bool m_ShouldHide;

    //Hide all reqested screens
    public void OnPerformHide()
    {
        // If no menu is showing yet, the flag is kept and the hide is retried on the next call.
        if (m_ShouldHide)
        {
            var activeMenu = GetActiveMenu();
            if (activeMenu != null)
            {
                activeMenu.RequestHide();
                RenpyMainMenuUI.refreshMainMenu = true;
                Renpy.Images.HideLayer(RenpyMainMenuUI.s_MainMenuLayerName);
                m_ShouldHide = false;
            }
        }
    }

    private void LoadGame()
    {
        if (!m_ScreenManager.IsScreenShowing(RenpyScreenID.LoadScreen))
        {
            RequestHide();
            m_ScreenManager.RequestShowScreen(RenpyScreenID.LoadScreen);
        }
        else
        {
            m_ScreenManager.SetDefaultSelected(RenpyScreenID.LoadScreen);
        }
    }

    private void Achievements()
    {
    }

    /// <summary>
    /// Unlike Save/Load/History, focus is moved into Settings in both cases, including right after
    /// requesting it to show.
    /// </summary>
    private void Settings()
    {
        if (!m_ScreenManager.IsScreenShowing(RenpyScreenID.PreferencesMenu))
        {
            RequestHide();

            var screen = m_ScreenManager.GetScreen<RenpyPreferencesMenuUI>(RenpyScreenID.PreferencesMenu);
            m_ScreenManager.RequestShowScreen(screen);
        }
        m_ScreenManager.SetDefaultSelected(RenpyScreenID.PreferencesMenu);
    }

    /// <summary>
    /// Touches the interacted-file marker before asking for confirmation.
    /// </summary>
    private void Quit()
    {
        TouchInteractedFile();

        var screen = m_ScreenManager.GetScreen<RenpyConfirmScreenUI>(RenpyScreenID.ConfirmScreen);
        // A different warning is shown while Settings is open, since unsaved settings changes
        // would be lost.
        if (m_ScreenManager.IsScreenShowing(RenpyScreenID.PreferencesMenu))
        {
            screen.SetData(Renpy.Text.GetLocalisedString("Any settings changes will be lost.\\nAre you sure you want to exit DDLC and return to the desktop?", LocalisedStringPostProcessing.ReplaceLineBreaks), yesQuitToLauncherObject, noLauncherObject);
        }
        else
        {
            screen.SetData(Renpy.Text.GetLocalisedString("Exit DDLC and return to the desktop?", LocalisedStringPostProcessing.ReplaceLineBreaks), yesQuitToLauncherObject, noLauncherObject);
        }
        
        m_ScreenManager.RequestShowScreen(screen);
    }


    private class MainMenu_YesQuitToLauncher : IScreenAction
    {
        public RenpyScreenManager m_ScreenManager;
        public void Execute()
        {
            // Restores the system cursor and unpauses before handing control back to the launcher.
            FindObjectOfType<RenpyMainBase>().CustomMouseCursor.DisableCustomCursor();
            PauseManager.Paused = false;
            ((IContextControl)m_ScreenManager.RenpyMainBase).ReturnToLauncher();
        }
    }

    /// <summary>
    /// MainMenu is checked separately, so any open sub-screen overrides it. Returns null when none
    /// of these screens is showing.
    /// </summary>
    private RenpyScreenBehaviour GetActiveMenu()
    {
        RenpyScreenBehaviour activeScreen = null;
        if (m_ScreenManager.IsScreenShowing(RenpyScreenID.MainMenu))
        {
            activeScreen = m_ScreenManager.GetScreen<RenpyScreenBehaviour>(RenpyScreenID.MainMenu);
        }

        if (m_ScreenManager.IsScreenShowing(RenpyScreenID.PreferencesMenu))
        {
            activeScreen = m_ScreenManager.GetScreen<RenpyScreenBehaviour>(RenpyScreenID.PreferencesMenu);
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.LoadScreen))
        {
            activeScreen = m_ScreenManager.GetScreen<RenpyScreenBehaviour>(RenpyScreenID.LoadScreen);
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.SaveScreen))
        {
            activeScreen = m_ScreenManager.GetScreen<RenpyScreenBehaviour>(RenpyScreenID.SaveScreen);
        }
        else if (m_ScreenManager.IsScreenShowing(RenpyScreenID.HistoryScreen))
        {
            activeScreen = m_ScreenManager.GetScreen<RenpyScreenBehaviour>(RenpyScreenID.HistoryScreen);
        }

        return activeScreen;
    }

    private void TouchInteractedFile()
    {
        PlatformManager.FileSystem.Touch(LauncherSaveManager.GetInteractedFilePath());
    }

    /// <summary>
    /// Styles come from context variables; each may be null if the variable is missing or not a
    /// Style.
    /// </summary>
    public override void OnInitializeStyle()
    {
        var buttonStyle = Renpy.CurrentContext.GetVariableObject("style.navigation_button", false) as Style;
        var buttonTextStyle = Renpy.CurrentContext.GetVariableObject("style.navigation_button_text", false) as Style;

        //apply from style
        foreach (var button in buttons)
        {
            StyleHelper.ApplyButtonStyle(buttonStyle, buttonTextStyle, button);
        }

        var returnButtonStyle = Renpy.CurrentContext.GetVariableObject("style.return_button", false) as Style;
        StyleHelper.ApplyButtonStyle(returnButtonStyle, buttonTextStyle, returnButton);
        var labelStyle = Renpy.CurrentContext.GetVariableObject("style.game_menu_label", false) as Style;
        var labelTextStyle = Renpy.CurrentContext.GetVariableObject("style.game_menu_label_text", false) as Style;
        StyleHelper.ApplyOnlyTextStyle(labelTextStyle, label.mainText);


        // Zero offsets make the label's parent rect match its anchors exactly.
        var labelRect = label.transform.parent.gameObject.GetComponent<RectTransform>();
        //fix up this layering issue
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The name entered on the name input screen arrives in "player". It is saved as
    /// persistent.playername only when non-empty, and the game starts either way.
    /// </summary>
    public void Execute()
    {
        //Only autoload player name if it's possible to autoload, otherwise say window prompts for player name anyway
        var player = Renpy.CurrentContext.GetVariableString("player");
        if (!string.IsNullOrEmpty(player))
        {
            Renpy.CurrentContext.SetVariableString("persistent.playername", player);
            Renpy.Saves.SavePersistent();
        }

        StartNewGame(RenpyMainBase.s_MenuJumpToLabel);
    }

    /// <summary>
    /// Outside the main menu the navigation layer is hidden and emptied; in the main menu its
    /// images stay for the menu itself.
    /// </summary>
    public void OnMenuClose()
    {
        if (!m_ScreenManager.InMainMenu)
        {
            Renpy.Images.HideLayer(s_NavigationLayerNames);
            Renpy.Images.DestroyLayerContents(s_NavigationLayerNames);
        }
        Renpy.Images.ShowLayer( s_MenuClearLayers );
        OnLeaveMenuCalls();
    }

    /// <summary>
    /// First pool button that is active in the hierarchy and interactable. returnButton is never
    /// chosen, and null means nothing qualifies.
    /// </summary>
    public override Selectable GetDefaultSelectable()
    {
        foreach (var entry in buttons)
        {
            var button = entry.buttonObject;
            if (button)
            {
                if (entry.gameObject.activeInHierarchy)
                {
                    if (button.interactable)
                    {
                        return button;
                    }
                }
            }
        }
        return null;
    }

    public override void UnfocusSelectables()
    {
        foreach (var button in buttons)
        {
            button.OnButtonUnfocussed();
        }
    }

    /// <summary>
    /// Deferred so NewGame runs from LateUpdate only once the main menu is active.
    /// </summary>
    public void ForceNewGame()
    {
        m_ForceNewGame = true;
    }

    /// <summary>
    /// Last style state applied by SetButtonDisplayStylesSelected.
    /// </summary>
    bool m_DisplayStyleSelectedEnabled = false;
    /// <summary>
    /// Target state, computed at the end of each LateUpdate and applied on the next frame if it
    /// differs.
    /// </summary>
    bool m_DisplayStyleSelectedEnabling = false;
    private bool m_LastModalityWasKeyboardOrController = false;

    /// <summary>
    /// Applies Selected or Idle to every active button. When switching to Idle it skips the focused
    /// button so that one keeps its highlight.
    /// </summary>
    private void SetButtonDisplayStylesSelected( bool enabled )
    {
        var go = EventSystem.current.currentSelectedGameObject;
        var style = enabled
            ? RenpyButtonUI.ButtonDisplayStyle.Selected
            : RenpyButtonUI.ButtonDisplayStyle.Idle;

        if (returnButton.isActiveAndEnabled)
        {
            if (enabled || returnButton.gameObject != go)
            {
                returnButton.CurrentDisplayStyle = style;
                returnButton.RefreshTextColor();
            }
        }

        foreach (var button in buttons)
        {
            if (button.isActiveAndEnabled)
            {
                if (enabled || button.gameObject != go)
                {
                    button.CurrentDisplayStyle = style;
                    button.RefreshTextColor();
                }
            }
        }
    }

    /// <summary>
    /// While no modal screen is open, styles update only when the target state or input modality
    /// changes. With a modal open, the last state is reapplied every frame.
    /// </summary>
    public void LateUpdate()
    {
        if (!m_ScreenManager.AnyModalScreensActive())
        {
            if (m_DisplayStyleSelectedEnabling != m_DisplayStyleSelectedEnabled ||
                m_LastModalityWasKeyboardOrController != Renpy.Input.CurrentInputModalityIsKeyboardOrController)
            {
                // Selected styling is on only for keyboard or controller input while focus is
                // outside this menu.
                m_DisplayStyleSelectedEnabling = Renpy.Input.CurrentInputModalityIsKeyboardOrController && !NavigationMenuCurrentlySelected();
                SetButtonDisplayStylesSelected(m_DisplayStyleSelectedEnabling);
                m_DisplayStyleSelectedEnabled = m_DisplayStyleSelectedEnabling;
            }
        }
        else if (m_ScreenManager.AnyModalScreensActive())
        {
            SetButtonDisplayStylesSelected( m_DisplayStyleSelectedEnabled );
        }

        m_LastModalityWasKeyboardOrController = Renpy.Input.CurrentInputModalityIsKeyboardOrController;

        m_DisplayStyleSelectedEnabling = Renpy.Input.CurrentInputModalityIsKeyboardOrController && !NavigationMenuCurrentlySelected();
        if (!m_ScreenManager.AnyModalScreensActive())
        {
            var gameMenu = GetActiveMenu();
            // With keyboard or controller focus inside this menu, the open sub-screen is faded to
            // alpha 0; otherwise it is fully shown.
            if (Renpy.Input.CurrentInputModalityIsKeyboardOrController && NavigationMenuCurrentlySelected())
            {
                gameMenu.GetComponent<CanvasGroup>().alpha = 0.0f;
            }
            else
            {
                gameMenu.GetComponent<CanvasGroup>().alpha = 1.0f;
            }
        }

        // Cleared only after NewGame has run in the main menu, so a request made in-game waits
        // until then.
        if (m_ForceNewGame && m_ScreenManager.InMainMenu)
        {
            NewGame();
            m_ForceNewGame = false; // if executing it back in the main menu then uncheck it
        }
    }
}
