// The host's part: builds the scene "DDLCMain" in code: RenpyMainBase with its script data, screens, sources and image hierarchies.
using System.Collections.Generic;
using DDLC.Screens.PoetryGameScreen;
using RenPyParser.Screens;
using RenPyParser.Screens.Invert;
using RenPyParser.Screens.Tear;
using RenPyParser.VGPrompter.DataHolders;
using RenpyParser;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityPS.Input;

namespace Example
{
    public static partial class Scenes
    {
        // Typewriter speed of the say window, in characters per second.
        const int k_SayCPS = 200;

        /// <summary>
        /// Builds every object of the scene in code. Each screen is made through Screen&lt;T&gt;,
        /// which adds it to the screens list. Once all screens are built, each is passed to
        /// Wiring.Fill and the list is handed to the manager. The manager is then set on
        /// RenpyMainBase before RenpyMainBase is filled itself. Some builders rely on earlier ones:
        /// BuildPreferences finds the navigation screen in the list, and BuildCredits reads
        /// main.windowManager.
        /// </summary>
        static void BuildGameScene()
        {
            Wiring.Make("GraphicsSettings").AddComponent<RenpyGraphicsSettings>();
            // The screen manager starts first: the game and the say window load the seen text through it as they start.
            RectTransform canvas = MakeCanvas("GameUICanvas");
            // The manager sits on the canvas object itself, so manager.GameUICanvas below is this
            // same object's Canvas.
            var manager = canvas.gameObject.AddComponent<RenpyScreenManager>();
            var main = Wiring.Make("RenpyMain").AddComponent<RenpyMainBase>();
            main.RenpyScript = new RenpyScript();
            main.MainCamera = MakeCamera("MainCamera");
            main.RenderTargetCamera = Wiring.Make("RenderTargetCamera").AddComponent<Camera>();
            main.StashCamera = Wiring.Make("StashCamera").AddComponent<Camera>();
            main.OnScreenHierarchy = Wiring.Make("OnScreen");
            main.OffScreenHierarchy = Wiring.Make("OffScreen");
            main.StashHiearchy = Wiring.Make("Stash");

            // The game's own event system: the launcher turns its own off while the game runs.
            var input = Wiring.Make("EventSystem").AddComponent<RenpyInputManager>();
            var materials = Wiring.Add<RenpyMaterials>("RenpyMaterials", null, 1);
            // The wipe prefabs draw with their own material; a solid colour is a tinted sprite.
            materials.Dissolve.AddComponent<MeshRenderer>().sharedMaterial = new Material(materials.Sprite);
            materials.ImageDissolve.AddComponent<MeshRenderer>().sharedMaterial = new Material(materials.Sprite);
            materials.Solid.AddComponent<SpriteRenderer>().sprite = Asset<Sprite>("white");
            var prefabs = Wiring.Make("Prefabs", materials.transform); // kept asleep under an inactive holder
            prefabs.SetActive(false);
            // SetParent with false keeps each prefab's local position, rotation and scale rather
            // than its world ones.
            foreach (GameObject prefab in new[] { materials.Dissolve, materials.ImageDissolve, materials.Solid, materials.TextCanvas, materials.AnimatedMask })
                prefab.transform.SetParent(prefabs.transform, false);
            main.CustomMouseCursor = Wiring.Make("MouseCursor").AddComponent<CustomMouseCursor>();
            main.musicSource = Wiring.Make("Music").AddComponent<MusicSource>();
            main.musicPoemSource = Wiring.Make("MusicPoem").AddComponent<MusicSource>();
            main.soundSource = Wiring.Make("Sound").AddComponent<SoundSource>();
            main.RenpyPythonLibProxy = Wiring.Make("ScriptLibrary");
            main.RenpyPythonLibProxy.AddComponent<DDLCMain_ProxyLib>();

            // The script data (assets/scene/); its dialogue text is in the English Lines.
            main.Blocks = Asset<Blocks>("Blocks");
            main.Characters = Asset<Characters>("Characters");
            // Defaults and Globals are the same asset object, so a change made through either is
            // seen by both.
            main.Defaults = main.Globals = Asset<Defaults>("Defaults");
            main.AudioDefines = Asset<AudioDefines>("AudioDefines");
            main.Styles = Asset<StyleDefinitions>("StyleDefinitions");
            main.PoetryWords = Asset<PoetryWords>("PoetryWords");

            main.BlackBarController = BuildBlackBars(canvas);
            input.TooltipTextObject = Text("Tooltip", canvas);
            // Filled by every Screen<T> call, and by BuildSayWindow for the quick menu, in build
            // order.
            var screens = new List<RenpyScreenBehaviour>();
            main.windowManager = BuildSayWindow(canvas, screens);
            main.choiceMenu = BuildChoiceMenu(canvas, screens);
            BuildConfirm(canvas, screens);
            // One builder serves both screens: the constraint T : RenpyDialogScreenUI means
            // ControllerDisconnectUI derives from RenpyDialogScreenUI.
            BuildDialog<RenpyDialogScreenUI>(canvas, screens, RenpyScreenID.DialogScreen, "dialog");
            BuildDialog<ControllerDisconnectUI>(canvas, screens, RenpyScreenID.ControllerDisconnectedScreen, "controller_disconnected");
            BuildNameInput(canvas, screens);
            // Must run before BuildPreferences, which looks the navigation screen up in the
            // screens list. If it ran later, that lookup would give null and BuildPreferences
            // would throw.
            BuildNavigation(canvas, screens);
            var history = Screen<RenpyHistoryMenuUI>(canvas, screens, RenpyScreenID.HistoryScreen, "history");
            history.HistoryText = Text("HistoryText", history.transform);
            BuildPreferences(canvas, screens);
            // Save and load are the same component type, told apart only by screen id and name.
            var saveLoad = new[] { Screen<SaveStateLoadUI>(canvas, screens, RenpyScreenID.SaveScreen, "save"),
                                   Screen<SaveStateLoadUI>(canvas, screens, RenpyScreenID.LoadScreen, "load") };
            Screen<RenpyMainMenuUI>(canvas, screens, RenpyScreenID.MainMenu, "main_menu");
            Screen<RenpyTearScreenUI>(canvas, screens, RenpyScreenID.TearScreen, "tear");
            Screen<RenpyInvertScreenUI>(canvas, screens, RenpyScreenID.InvertScreen, "invert");
            BuildPoemGame(canvas, screens, main);
            BuildPoemScreen(canvas, screens);
            // BuildCredits takes no screens list, so none of its objects join the list handed to
            // the manager.
            BuildCredits(canvas, main);
            // Runs only after every builder above has finished, so each screen and all its
            // children exist when it is filled.
            foreach (RenpyScreenBehaviour screen in screens)
                Wiring.Fill(screen, 2);
            foreach (SaveStateLoadUI screen in saveLoad) // the slot prefab is an asset, not an object of the scene
            {
                // Transform.Find matches direct children by name and returns null when none
                // matches, so this line throws if the screen has no child with that exact name.
                screen.transform.Find("_saveStateUIElementPrefab").gameObject.SetActive(false);
                screen.MenuFocusPriority = 1; // above the navigation beside it: the keys start on a slot
            }

            manager.GameUICanvas = canvas.GetComponent<Canvas>();
            manager.RenpyMainBase = main;
            manager.screens = screens;
            manager.Over18 = Wiring.Add<DDLC_Over18>("Over18", canvas, 1);
            // Main gets the manager before Wiring.Fill(main, 1) runs on it.
            main.screenManager = manager;
            Wiring.Fill(main, 1);
            main.Lines = null; // the text comes through Renpy.Text
        }

        // A screen registered with the manager: a CanvasGroup (the manager reads it on modal screens) and a unique name.
        static T Screen<T>(Transform canvas, List<RenpyScreenBehaviour> screens, RenpyScreenID id, string name) where T : RenpyScreenBehaviour
        {
            // The GameObject takes the enum's name, such as HistoryScreen, while screenName takes
            // the script name passed in, such as "history".
            var go = Wiring.Make(id.ToString(), canvas);
            // Added before T, so on an active object the CanvasGroup already exists when T's Awake
            // runs inside AddComponent.
            go.AddComponent<CanvasGroup>();
            var screen = go.AddComponent<T>();
            screen.screenID = id;
            screen.screenName = name;
            screens.Add(screen);
            return screen;
        }

        /// <summary>
        /// Builds the say window and, inside it, the quick menu. It returns the window so that
        /// main.windowManager can hold it as well as the list.
        /// </summary>
        static RenpyWindowManager BuildSayWindow(Transform canvas, List<RenpyScreenBehaviour> screens)
        {
            var say = Screen<RenpyWindowManager>(canvas, screens, RenpyScreenID.SayWindow, "say");
            say.defaultActive = true;
            say.whatPanel = (RectTransform)Wiring.Make("SayPanel", say.transform).transform;
            say.whatImage = say.whatPanel.gameObject.AddComponent<Image>();
            say.whatText = Text("SayWhat", say.whatPanel);
            // The typewriter sits on the whatText object and is given whatText. At 200 characters
            // per second, a 100-character line takes half a second to appear.
            say.tte = say.whatText.gameObject.AddComponent<TextTypewriterEffect.TextTypewriterEffect>();
            say.tte.text = say.whatText;
            say.tte.CPS = k_SayCPS;
            say.whoFrame = MakeFrame("SayWhoFrame", say.whatPanel);
            say.whoText = Text("SayWho", say.whoFrame.transform);
            // whoTextRoot is the frame's own RectTransform, the same object as whoFrame.
            say.whoTextRoot = (RectTransform)say.whoFrame.transform;
            say.SkipAnimation = Wiring.Add<RenpySkipAnimation>("SkipAnimation", say.transform, 1);
            say.SkipAnimation.gameObject.SetActive(false);
            say.DeveloperCommentary = Wiring.Make("DeveloperCommentary", say.transform).AddComponent<RenpyDeveloperCommentary>();
            say.DeveloperCommentary.DeveloperCommentaryCanvas = say.DeveloperCommentary.gameObject.AddComponent<Canvas>();
            say.DeveloperCommentary.PanelLayout = say.DeveloperCommentary.gameObject.AddComponent<VerticalLayoutGroup>();
            say.DeveloperCommentary.CommentaryText = Text("CommentaryText", say.DeveloperCommentary.transform);
            say.DeveloperCommentary.PlayAudioButton = MakeButton("CommentaryPlay", say.DeveloperCommentary.transform);

            // Made by hand rather than through Screen<T>: it sits under the say window instead of
            // the canvas and gets no CanvasGroup. Its id, name and list entry are therefore set
            // here.
            var quick = Wiring.Make("QuickMenu", say.transform).AddComponent<QuickMenuScreenUI>();
            quick.screenID = RenpyScreenID.QuickMenu; // a screen the manager must know, as the say window shows it
            quick.screenName = "quick_menu";
            screens.Add(quick);
            say.quickMenu = quick;
            // The same two toggles are held by the say window (auto, skip) and by the quick menu's
            // toggles array, Auto first.
            say.auto = MakeToggle("Auto", quick.transform);
            say.skip = MakeToggle("Skip", quick.transform);
            quick.toggles = new[] { say.auto, say.skip };
            quick.skipButton = say.skip.gameObject;
            // buttons and buttonScreens are parallel: index 0 History pairs with HistoryScreen,
            // and index 1 Settings with PreferencesMenu. Keep them the same length and order.
            quick.buttons = new[] { MakeButton("History", quick.transform), MakeButton("Settings", quick.transform) };
            quick.buttonScreens = new[] { RenpyScreenID.HistoryScreen, RenpyScreenID.PreferencesMenu };
            // C# gives each foreach pass its own variable, so every listener passes its own
            // button.
            foreach (RenpyButtonUI button in quick.buttons)
                button.buttonObject.onClick.AddListener(() => quick.OnButtonSelected(button));
            quick.invisibleDefaultFocusButton = Wiring.Add<Button>("QuickFocus", quick.transform, 0);
            // The say window's InvisbleSelectedButton is the same object as the quick menu's
            // invisible focus button.
            say.InvisbleSelectedButton = quick.invisibleDefaultFocusButton.gameObject;
            return say;
        }

        static RenpyChoiceMenuUI BuildChoiceMenu(Transform canvas, List<RenpyScreenBehaviour> screens)
        {
            var menu = Screen<RenpyChoiceMenuUI>(canvas, screens, RenpyScreenID.ChooseScreen, "choice");
            menu.buttons = new RenpyButtonUI[3];
            for (int i = 0; i < menu.buttons.Length; i++)
            {
                // The local copy is captured instead of i. A lambda over i would see its final
                // value, 3, and index past the array.
                RenpyButtonUI button = menu.buttons[i] = MakeButton("Choice" + (i + 1), menu.transform);
                button.buttonObject.onClick.AddListener(() => menu.OnButtonSelected(button));
            }
            return menu;
        }

        static void BuildConfirm(Transform canvas, List<RenpyScreenBehaviour> screens)
        {
            var confirm = Screen<RenpyConfirmScreenUI>(canvas, screens, RenpyScreenID.ConfirmScreen, "confirm");
            confirm.modal = true;
            confirm.frame = MakeFrame("ConfirmScreenFrame", confirm.transform);
            confirm.text = Text("ConfirmText", confirm.transform);
            confirm.yesButton = MakeButton("ConfirmYes", confirm.transform);
            confirm.noButton = MakeButton("ConfirmNo", confirm.transform);
            // Each listener passes its own button, so OnButtonSelected can tell yes from no.
            confirm.yesButton.buttonObject.onClick.AddListener(() => confirm.OnButtonSelected(confirm.yesButton));
            confirm.noButton.buttonObject.onClick.AddListener(() => confirm.OnButtonSelected(confirm.noButton));
        }

        static void BuildDialog<T>(Transform canvas, List<RenpyScreenBehaviour> screens, RenpyScreenID id, string name) where T : RenpyDialogScreenUI
        {
            var dialog = Screen<T>(canvas, screens, id, name);
            dialog.modal = true;
            // Child names come from the enum name. DialogScreen gives DialogScreenFrame,
            // DialogScreenText and DialogScreenOk; ControllerDisconnectedScreen gives
            // ControllerDisconnectedScreenOk and so on.
            dialog.frame = MakeFrame(id + "Frame", dialog.transform);
            dialog.text = Text(id + "Text", dialog.transform);
            dialog.button = MakeButton(id + "Ok", dialog.transform);
            // OnButtonSelected is added as a parameterless method group, unlike the choice and
            // confirm screens, which pass the pressed button.
            dialog.button.buttonObject.onClick.AddListener(dialog.OnButtonSelected);
        }

        static void BuildNameInput(Transform canvas, List<RenpyScreenBehaviour> screens)
        {
            var input = Screen<RenpyNameInputScreenUI>(canvas, screens, RenpyScreenID.NameInputScreen, "name_input");
            input.modal = true;
            input.frame = MakeFrame("NameInputScreenFrame", input.transform);
            input.text = Text("NameInputText", input.transform);
            // The field's caret image, typed text and placeholder are its children. The shown text
            // below sits beside the field, under the screen root.
            input.inputField = Wiring.Add<TMP_InputField>("NameInputField", input.transform, 1);
            Wiring.Add<Image>("NameInputCaret", input.inputField.transform, 0);
            input.inputField.textComponent = Text("NameInputTyped", input.inputField.transform);
            input.inputField.placeholder = Text("NameInputPlaceholder", input.inputField.transform);
            input.inputDisplayText = Text("NameInputShown", input.transform);
            // Its outlines take the input field as root, not the text's own object.
            Outlined(input.inputDisplayText, input.inputField.transform);
            input.button = MakeButton("NameInputOk", input.transform);
            input.button.buttonObject.onClick.AddListener(input.OnButtonSelected);
        }

        static void BuildNavigation(Transform canvas, List<RenpyScreenBehaviour> screens)
        {
            var navigation = Screen<RenpyNavigationUI>(canvas, screens, RenpyScreenID.NavigationScreen, "navigation");
            navigation.buttons = new RenpyButtonUI[8];
            for (int i = 0; i < navigation.buttons.Length; i++)
                navigation.buttons[i] = MakeButton("Navigation" + (i + 1), navigation.transform);
            navigation.returnButton = MakeButton("NavigationReturn", navigation.transform);
            Transform title = Wiring.Make("NavigationTitle", navigation.transform).transform; // the page title, hidden on the main menu
            // The label's outlines use the title object as their root.
            navigation.label = Outlined(Text("NavigationLabel", title), title);
            // The return button is not in the buttons array, so it gets its own listener below.
            foreach (RenpyButtonUI button in navigation.buttons)
                button.buttonObject.onClick.AddListener(() => navigation.OnButtonSelected(button));
            navigation.returnButton.buttonObject.onClick.AddListener(() => navigation.OnButtonSelected(navigation.returnButton));
        }

        // Four sliders, three toggles and five option groups, as many as the screen fills. Each group holds its own
        // controls (skip toggles; text speed, auto-forward, warnings; volumes; language), as the groups look for them among their children.
        static void BuildPreferences(Transform canvas, List<RenpyScreenBehaviour> screens)
        {
            var preferences = Screen<RenpyPreferencesMenuUI>(canvas, screens, RenpyScreenID.PreferencesMenu, "preferences");
            for (int i = 0; i < 5; i++)
                preferences.NavigationGroupButtons.Add(MakeButton<RenpyNavigationGroupButtonUI>("OptionGroup" + (i + 1), preferences.transform));
            // A local function that reads NavigationGroupButtons on each call, so it works only
            // for indexes 0 to 4 after the loop above.
            Transform Group(int i) => preferences.NavigationGroupButtons[i].transform;
            foreach (RenpyNavigationGroupButtonUI group in preferences.NavigationGroupButtons)
                group.buttonObject.onClick.AddListener(group.OnButtonConfirmed);
            // Worked: the groups sit at x 400 and at y 0, -200, -400, -600 and -800.
            for (int i = 0; i < 5; i++) // right of the navigation, one under another: keys move between them
                Group(i).localPosition = new Vector3(400f, -200f * i, 0f);
            // The navigation's buttons move as it sets them (wrapping up and down), and right into the first group.
            var navigation = (RenpyNavigationUI)screens.Find(s => s is RenpyNavigationUI);
            // The copied list holds the eight buttons with the return button appended, so all nine
            // get the same right-hand target, the first group's button.
            foreach (RenpyButtonUI button in new List<RenpyButtonUI>(navigation.buttons) { navigation.returnButton })
                RenpyNavigationUI.SetNavigation(button.buttonObject, Navigation.Mode.Explicit, null, null, null, preferences.NavigationGroupButtons[0].buttonObject);
            preferences.sliders = new RenpySliderUI[4];
            for (int i = 0; i < preferences.sliders.Length; i++)
            {
                // Sliders 1 and 2 go into group index 1, and sliders 3 and 4 into group index 2.
                // Each label is named after its slider, as in Slider1Text.
                RenpySliderUI slider = preferences.sliders[i] = Wiring.Make("Slider" + (i + 1), Group(i < 2 ? 1 : 2)).AddComponent<RenpySliderUI>();
                slider.slider = slider.gameObject.AddComponent<Slider>();
                slider.textObject = Text(slider.name + "Text", slider.transform);
                slider.outlines = Outlined(slider.textObject, slider.transform);
            }
            // Option1 and Option2 go into group index 0, and Option3 into group index 1, after
            // that group's two sliders.
            for (int i = 0; i < 3; i++)
                preferences.Toggles.Add(MakeToggle("Option" + (i + 1), Group(i < 2 ? 0 : 1)));
            // Every child of a group, including the group's own label from MakeButton, is stacked
            // 40 apart by child index, so the third child sits at y -80. This runs before the
            // language selector is added, so that object is not placed by this loop.
            foreach (RenpyNavigationGroupButtonUI group in preferences.NavigationGroupButtons)
                for (int i = 0; i < group.transform.childCount; i++)
                    group.transform.GetChild(i).localPosition = new Vector3(0f, -40f * i, 0f);
            var language = preferences.languageSelector = Wiring.Make("Language", Group(3)).AddComponent<LanguageSelector>();
            language.languageText = Text("languageText", language.transform);
            RenpyButtonUI apply = MakeButton("LanguageApply", language.transform);
            language.applyButton = apply.gameObject;
            language.applyText = apply.textObject;
            apply.buttonObject.onClick.AddListener(language.ApplyLanguageChange);
            // leftArrowButton and rightArrowButton are not assigned in this method. The two
            // listeners below depend on their being set once this Fill call has run.
            Wiring.Fill(language, 1);
            language.leftArrowButton.onClick.AddListener(language.PreviousLanguage);
            language.rightArrowButton.onClick.AddListener(language.NextLanguage);
            // A language refresh calls SwitchLanguage on the preferences screen.
            language.refreshAction.AddListener(preferences.SwitchLanguage);
            // The same first group that the navigation buttons point right to.
            preferences.DefaultSelectedNavigationGroup = preferences.NavigationGroupButtons[0];
            preferences.version = MakeButton("Version", preferences.transform);
        }

        // The poem word game: a page label and ten word labels, each a button that picks its word.
        static void BuildPoemGame(Transform canvas, List<RenpyScreenBehaviour> screens, RenpyMainBase main)
        {
            var poem = Screen<PoetryGameScreen>(canvas, screens, RenpyScreenID.PoemGameScreen, "poem_game");
            poem.gameObject.AddComponent<Canvas>();
            poem.RenpyMainBase = main;
            poem.PoetryPageLabel = Text("PoemPage", poem.transform);
            poem.TextParent = Wiring.Make("PoemWords", poem.transform);
            poem.PoetryWordLabels = new WordSelect[10];
            for (int i = 0; i < poem.PoetryWordLabels.Length; i++)
            {
                // Each word is a text object that carries both a WordSelect and a Button. The
                // listener captures the local word, so each button passes its own label.
                var word = Text("PoemWord" + (i + 1), poem.TextParent.transform).gameObject.AddComponent<WordSelect>();
                word.gameObject.AddComponent<Button>().onClick.AddListener(() => poem.OnWordSelected(word));
                poem.PoetryWordLabels[i] = word;
            }
            // GetComponent returns the Button added to the first word above.
            poem.DefaultSelectableButton = poem.PoetryWordLabels[0].GetComponent<Button>();
        }

        // A poem on its paper: its text in a scroll view, and the continue hint.
        static void BuildPoemScreen(Transform canvas, List<RenpyScreenBehaviour> screens)
        {
            var poem = Screen<RenpyPoemUI>(canvas, screens, RenpyScreenID.PoemScreen, "poem");
            var scroll = Wiring.Add<ScrollRect>("PoemScroll", poem.transform, 0);
            // The scroll content and ContentSize are one RectTransform, and the poem text is its
            // child, so the text scrolls with it.
            scroll.content = poem.ContentSize = (RectTransform)Wiring.Make("PoemContent", scroll.transform).transform;
            poem.text = Text("PoemText", scroll.content);
            // The scrollbar sits beside the scroll view under the poem root. It is wired both as
            // the view's vertical bar and as PoemScrollbar.
            scroll.verticalScrollbar = poem.PoemScrollbar = Wiring.Add<Scrollbar>("PoemScrollbar", poem.transform, 0);
            poem.continueButtonText = Text("PoemContinue", poem.transform);
            // The override holder is created in memory, not loaded, and starts with no overrides.
            poem.styleOverrideHolder = ScriptableObject.CreateInstance<PoemStyleOverrideHolder>();
            poem.styleOverrideHolder.overrides = new PoemStyleOverrideHolder.PoemStyleOverride[0];
        }

        static BlackBarController BuildBlackBars(Transform canvas)
        {
            var bars = Wiring.Make("BlackBars", canvas).AddComponent<BlackBarController>();
            bars.TopBar = Wiring.Add<Image>("TopBar", bars.transform, 0).gameObject;
            bars.BottomBar = Wiring.Add<Image>("BottomBar", bars.transform, 0).gameObject;
            bars.LeftBar = Wiring.Add<Image>("LeftBar", bars.transform, 0).gameObject;
            bars.RightBar = Wiring.Add<Image>("RightBar", bars.transform, 0).gameObject;
            // The controller gets the canvas's own CanvasScaler as its only scaler.
            bars.canvasScalers = new[] { canvas.GetComponent<CanvasScaler>() };
            return bars;
        }

        // A styled box: its image and layout on one object.
        static RenpyFrameUI MakeFrame(string name, Transform parent)
        {
            var frame = Wiring.Make(name, parent).AddComponent<RenpyFrameUI>();
            frame.image = frame.gameObject.AddComponent<Image>();
            frame.frameLayout = frame.gameObject.AddComponent<VerticalLayoutGroup>();
            return frame;
        }

        // A styled text button: an Image (its graphic), a layout, the Button, and a text child.
        static RenpyButtonUI MakeButton(string name, Transform parent) => MakeButton<RenpyButtonUI>(name, parent);

        static T MakeButton<T>(string name, Transform parent) where T : RenpyButtonUI
        {
            var go = Wiring.Make(name, parent);
            go.AddComponent<Image>();
            var button = go.AddComponent<T>();
            button.layout = go.AddComponent<HorizontalLayoutGroup>();
            button.buttonObject = go.AddComponent<Button>();
            button.textObject = Text(name + "Text", go.transform);
            button.outlines = Outlined(button.textObject, go.transform);
            // Wiring.Fill runs last, after the layout, Button, text and outlines are assigned.
            Wiring.Fill(button, 1);
            return button;
        }

        static RenpyToggleButtonUI MakeToggle(string name, Transform parent)
        {
            var go = Wiring.Make(name, parent);
            go.AddComponent<Image>();
            var toggle = go.AddComponent<RenpyToggleButtonUI>();
            toggle.layout = go.AddComponent<HorizontalLayoutGroup>();
            // buttonObject and toggleObject are the same Toggle. RenpyToggleButtonUI swaps sprites
            // on this Toggle's image and skips the swap while it has none.
            toggle.buttonObject = toggle.toggleObject = go.AddComponent<Toggle>();
            toggle.textObject = Text(name + "Text", go.transform);
            toggle.outlines = Outlined(toggle.textObject, go.transform);
            return toggle;
        }

        static RenpyOutlinesUI Outlined(TextMeshProUGUI text, Transform root)
        {
            // The outlines component sits on the text's own object. rootTransform is the object
            // passed in: here the button, toggle, slider, input field or title that holds the
            // text.
            var outlines = text.gameObject.AddComponent<RenpyOutlinesUI>();
            outlines.mainText = text;
            outlines.rootTransform = root;
            return outlines;
        }

        /// <summary>
        /// Every text is a TextMeshProUGUI child made through Wiring.Add.
        /// </summary>
        static TextMeshProUGUI Text(string name, Transform parent) => Wiring.Add<TextMeshProUGUI>(name, parent, 0);
    }
}
