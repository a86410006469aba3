/*
 * Keeps a single registry of UI screen behaviours, indexed by enum id and by name, and shows or
 * hides them while tracking which ids are active. Start builds the lookup tables and deactivates
 * every listed screen. The first Update after RenpyMainBase reports initialised turns on the
 * default-active screens and initialises all of them, so lookups depend on Start having run first.
 * Update also keeps keyboard and controller focus on the best active screen. Save and Load stream
 * a screen count, then an id, a showing flag and custom data for each screen, and must read and
 * write in that same order.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenpyParser;
using RenpyParser.ProxyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class RenpyScreenManager : MonoBehaviour {
    public List<RenpyScreenBehaviour> screens;
    public Canvas GameUICanvas;

    //Used to manage selected object, for restoring after modal windows
    public bool InMainMenu;
    /// <summary>
    /// Set to the EventSystem selection when ConfirmScreen is shown. When ConfirmScreen is hidden
    /// it is reselected, but only under keyboard or controller input and only if still active in
    /// the hierarchy, and then cleared.
    /// </summary>
    public GameObject m_SelectedObjectBeforeModal;

    //Instance
    static RenpyScreenManager s_Inst;
    /// <summary>
    /// Null until Awake runs; a second instance throws in its own Awake.
    /// </summary>
    public static RenpyScreenManager Instance { get { return s_Inst; } }


    /// <summary>
    /// Ids are added by RequestShowScreen and removed by RequestHideScreen, so a screen activated
    /// any other way is not counted here.
    /// </summary>
    HashSet<RenpyScreenID> activeScreens;
    Dictionary<RenpyScreenID, RenpyScreenBehaviour> screenLookUpTable;
    /// <summary>
    /// Maps each screen's screenName to its id; Add throws if two screens share a name, even when
    /// their ids differ.
    /// </summary>
    Dictionary<string, RenpyScreenID> screenStringLookUpTable;

    public RenpyMainBase RenpyMainBase;
    public DDLC_Over18 Over18;

    /// <summary>
    /// One reused Show object and one reused Hide object; each call to Show or Hide overwrites
    /// their fields instead of allocating new ones.
    /// </summary>
    RenpyParser.Show m_ScratchShow = new RenpyParser.Show("");
    RenpyParser.Hide m_ScratchHide = new RenpyParser.Hide("", false, false);
    IContextControl ContextControl;

    /// <summary>
    /// ZOrder is always 1. A null or empty shownAs clears As and HasSynonym, so Show("a", shownAs:
    /// "b") followed by Show("c") sends the second with As null rather than "b".
    /// </summary>
    public void Show(string transform, string layer = "main_menu", string shownAs = null, bool unPausable = false) {
        m_ScratchShow.Layer     = layer;
        m_ScratchShow.ZOrder    = 1;
        m_ScratchShow.ImageName = transform;
        m_ScratchShow.Unpausable= unPausable;

        if (!string.IsNullOrEmpty(shownAs)) {
            m_ScratchShow.As = shownAs;
            m_ScratchShow.HasSynonym = true;
        }

        else {
            m_ScratchShow.As = null;
            m_ScratchShow.HasSynonym = false;
        }
        
        // ContextControl is assigned in Start, so calling this earlier dereferences null.
        ContextControl.Show(m_ScratchShow);
    }

    public void Hide(string transform) {
        // Only Name changes; the other Hide settings keep the false, false given at construction.
        m_ScratchHide.Name = transform;
        ContextControl.Hide(m_ScratchHide);
    }

    private bool m_FirstUpdate = true;

    void Awake() {
        if (s_Inst != null) {
            throw new System.Exception("Static instance already assigned");
        }

        s_Inst = this;
    }

    void Start() {
        // RenpyMainBase is used as the context control for Show and Hide.
        ContextControl = RenpyMainBase;

        activeScreens = new HashSet<RenpyScreenID>();

        screenLookUpTable = new Dictionary<RenpyScreenID, RenpyScreenBehaviour>();
        screenStringLookUpTable = new Dictionary<string, RenpyScreenID>();

        // Screens are only registered here; initialising them waits until Update, after
        // RenpyMainBase has initialised.
        foreach (RenpyScreenBehaviour screen in screens) {
            RegisterScreen(screen);
        }

    }

    /// <summary>
    /// Becomes true once, at the end of the first Update that finds RenpyMainBase initialised.
    /// </summary>
    public bool Initialised { get; private set; }


    // New methods using id hash table instead of GameObject reference

    void RegisterScreen(RenpyScreenBehaviour screen) {
        if (screen.screenID == RenpyScreenID.Unknown) {
            throw new System.Exception("Screen '" + screen.gameObject.name + "' has screenID 'RenpyScreenID.Unknown' and it needs a unique valid id.");
        }

        // The id check runs before either table is changed, so a duplicate id throws without
        // adding anything.
        if (!screenLookUpTable.ContainsKey(screen.screenID)) {
            screenLookUpTable.Add(screen.screenID, screen);
            screenStringLookUpTable.Add(screen.screenName, screen.screenID);
        } else {
            throw new System.Exception(string.Format("Duplicated screen id '{0}' between object '{1}' and '{2}'", screen.screenID, screen.gameObject.name, screenLookUpTable[screen.screenID].gameObject.name));
        }

        // Every registered screen starts inactive, whatever its defaultActive is; the first Update
        // reactivates the default-active ones.
        screen.gameObject.SetActive(false);
    }

    void InitializeScreen(RenpyScreenBehaviour screen) {
        screen.SetScreenManager(this);
        screen.Initialize();

        // Screens that are not default-active are sent through their own hide request after
        // initialising.
        if (!screen.defaultActive) screen.RequestHide();
    }

    public T GetScreen<T>(RenpyScreenID id) where T : RenpyScreenBehaviour {
        if (screenLookUpTable.ContainsKey(id)) {
            // Returns null if the id is unregistered, and also if the screen is not a T, because
            // of the as cast.
            return screenLookUpTable[id] as T;
        }

        return null;
    }

    public void RequestShowScreen(RenpyScreenID id) {
        // Indexes the table directly, so an unregistered id throws KeyNotFoundException.
        RequestShowScreen(screenLookUpTable[id]);
    }

    public void RequestShowScreen(RenpyScreenBehaviour screen) {

        if (screen.screenID == RenpyScreenID.ConfirmScreen) {
            // Captured before the confirm screen shows, so the selection from the screen
            // underneath can be restored later.
            m_SelectedObjectBeforeModal = EventSystem.current.currentSelectedGameObject;
        }

        // These five screens are mutually exclusive. All five are hidden first, including the
        // requested one, so re-showing an already visible menu runs its OnHide and then its OnShow
        // again.
        switch (screen.screenID) {
            case RenpyScreenID.MainMenu:
            case RenpyScreenID.PreferencesMenu:
            case RenpyScreenID.HistoryScreen:
            case RenpyScreenID.SaveScreen:
            case RenpyScreenID.LoadScreen:

                RequestHideScreen(RenpyScreenID.HistoryScreen);
                RequestHideScreen(RenpyScreenID.LoadScreen);
                RequestHideScreen(RenpyScreenID.SaveScreen);
                RequestHideScreen(RenpyScreenID.MainMenu);
                RequestHideScreen(RenpyScreenID.PreferencesMenu);
                break;
        }

        // The id is added before OnShow, so IsScreenShowing already returns true inside OnShow.
        activeScreens.Add(screen.screenID);

        // The style is refreshed while the object is still inactive, then the object is activated,
        // then OnShow runs.
        screen.OnRefreshStyle();
        screen.gameObject.SetActive(true);
        screen.OnShow();
    }

    public void RequestHideScreen(RenpyScreenID id) {
        RequestHideScreen(screenLookUpTable[id]);
    }

    public void RequestHideScreen(RenpyScreenBehaviour screen) {
        // There is no showing check: OnHide runs and the object is deactivated even if the id was
        // never active.
        activeScreens.Remove(screen.screenID);

        screen.OnHide();

        screen.gameObject.SetActive(false);

        if (screen.screenID == RenpyScreenID.ConfirmScreen && m_SelectedObjectBeforeModal != null) {
            if (RenpyInputManager.Instance.CurrentInputModalityIsKeyboardOrController) {
                if (m_SelectedObjectBeforeModal.activeInHierarchy) {
                    EventSystem.current.SetSelectedGameObject(m_SelectedObjectBeforeModal);
                }
            }

            m_SelectedObjectBeforeModal = null;
        }
    }

    public RenpyScreenID GetScreenIDFromString(string screenIDStr) {
        // An unknown name throws instead of returning a default id.
        if (!screenStringLookUpTable.TryGetValue(screenIDStr, out var result)) {
            throw new System.Exception("Couldn't get RenpyScreenID for string " + screenIDStr);
        }

        return result;
    }

    public bool IsScreenShowing(RenpyScreenID screenId) {
        return activeScreens.Contains(screenId);
    }

    public void HideAllScreens() {
        // Walks the inspector list rather than activeScreens, so the set is not modified while it
        // is being enumerated.
        foreach (var screen in screens) {
            if (IsScreenShowing(screen.screenID)) {
                RequestHideScreen(screen.screenID);
            }
        }
    }

    public bool IsAnyScreenShowing() {
        foreach (var screenId in activeScreens) {
            // Sub-screens alone do not count as a screen showing.
            if (!screenLookUpTable[screenId].IsSubScreen) {
                return true;
            }
        }

        return false;
    }

    public bool AnyModalScreensActive() {
        foreach (var screenID in activeScreens) {
            var screen = screenLookUpTable[screenID];

            // True as soon as any active screen is flagged modal.
            if (screen.modal) {
                return true;
            }
        }

        return false;
    }

    //Keyboard and controller updates
    public void SetDefaultSelected(RenpyScreenID id) {
        if (activeScreens.Contains(id)) {
            // Does nothing for inactive ids; a screen with no default selectable would throw here.
            EventSystem.current.SetSelectedGameObject(screenLookUpTable[id].GetDefaultSelectable().gameObject);
        }
    }

    void Update() {
        // Nothing below runs until RenpyMainBase is initialised, including focus handling.
        if (RenpyMainBase.Initialised) {
            if (m_FirstUpdate) {
                foreach (RenpyScreenBehaviour screen in screens) {
                    if (screen.defaultActive) {
                        screen.gameObject.SetActive(true);
                    }

                    InitializeScreen(screen);
                }

                Initialised = true;
                m_FirstUpdate = false;
            }

            /*
             * We only allow interactable screen controls to be focused, or else they're not selectable by keyboard or controller (because they're interactable = false)
             * but we want the UI to appear shown transitioned to as if they're focused
             *
             * CRITICAL: Avoid modifying RenpyScreenBehaviours (e.g. by setting menus interactable) inside Update() because it
             * muddles with the .ApplyState(state: Hidden) that gets triggered when Hidden, leading to a permanent
             * .ApplyState(state: Focussed) that sets menus to interactable FOREVER, regardless of whether menu is hidden or not.
             */

            if (Renpy.Input.CurrentInputModality == RenpyInputModality.Controller || Renpy.Input.CurrentInputModality == RenpyInputModality.Keyboard) {
                // Focus is reassigned only when nothing is selected or the selected object has
                // left the hierarchy.
                if (!EventSystem.current.currentSelectedGameObject || !EventSystem.current.currentSelectedGameObject.activeInHierarchy) {
                    Selectable defaultSelected = null;
                    RenpyScreenBehaviour focussedScreenBehaviour = null;
                    // Starting at int.MinValue lets any priority win. Because the comparison is
                    // >=, ties go to whichever screen comes last in HashSet enumeration. With
                    // priorities 0 and 5, the screen with 5 is chosen.
                    var highestFocusPriority = int.MinValue;
                    foreach (RenpyScreenID id in activeScreens) {
                        RenpyScreenBehaviour screen = screenLookUpTable[id];
                        Selectable screenDefaultSelectable = screen.GetDefaultSelectable();
                        // Screens whose default selectable is missing, inactive or not
                        // interactable cannot take focus.
                        if (!screenDefaultSelectable || !screenDefaultSelectable.gameObject.activeInHierarchy || !screenDefaultSelectable.interactable) {
                            continue;
                        }

                        var currScreenHasHigherPriority = screen.MenuFocusPriority >= highestFocusPriority;
                        if (!currScreenHasHigherPriority) {
                            continue;
                        }

                        focussedScreenBehaviour = screen;
                        defaultSelected = screenDefaultSelectable;
                        highestFocusPriority = screen.MenuFocusPriority;
                    }

                    if (defaultSelected) {
                        // Unfocus from previous selected GameObject since EventSystem.current.SetSelectedGameObject() works across all screens.
                        if (focussedScreenBehaviour != null) {
                            focussedScreenBehaviour.UnfocusSelectables();
                        }

                        RenpyButtonUI button = defaultSelected.GetComponent<RenpyButtonUI>();
                        if (button != null) {
                            // Mutes the selection sound, so the automatic focus change plays no
                            // sound.
                            button.muteNextSelectedSound = true;
                        }
                    }

                    // If no screen qualified this clears the selection. The return ends this
                    // frame's Update either way.
                    EventSystem.current.SetSelectedGameObject(defaultSelected != null ? defaultSelected.gameObject : null);
                    return;
                }
            } else if (EventSystem.current.currentSelectedGameObject && !EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>()) {
                // For other modalities the selection is cleared, except for a TMP input field, so
                // text entry keeps its focus.
                EventSystem.current.SetSelectedGameObject(null);
            }
        }
    }

    //Method used to set the interactivity of windows below the confirm screen
    public void SetModalWindowShowing(bool showing) {
        // Each of these five screens must have a CanvasGroup, otherwise this throws. While showing
        // is true, they neither take input nor block raycasts.
        var historyCanvasGroup = screenLookUpTable[RenpyScreenID.HistoryScreen].gameObject.GetComponent<CanvasGroup>();
        historyCanvasGroup.interactable = !showing;
        historyCanvasGroup.blocksRaycasts = !showing;

        var loadDialogCanvasGroup = screenLookUpTable[RenpyScreenID.LoadScreen].gameObject.GetComponent<CanvasGroup>();
        loadDialogCanvasGroup.interactable = !showing;
        loadDialogCanvasGroup.blocksRaycasts = !showing;

        var saveDialogCanvasGroup = screenLookUpTable[RenpyScreenID.SaveScreen].gameObject.GetComponent<CanvasGroup>();
        saveDialogCanvasGroup.interactable = !showing;
        saveDialogCanvasGroup.blocksRaycasts = !showing;

        var preferencesCanvasGroup = screenLookUpTable[RenpyScreenID.PreferencesMenu].gameObject.GetComponent<CanvasGroup>();
        preferencesCanvasGroup.interactable = !showing;
        preferencesCanvasGroup.blocksRaycasts = !showing;

        var navScreenCanvasGroup = screenLookUpTable[RenpyScreenID.NavigationScreen].gameObject.GetComponent<CanvasGroup>();
        navScreenCanvasGroup.interactable = !showing;
        navScreenCanvasGroup.blocksRaycasts = !showing;

		//prevent people from changing modalities using input if modal window is open
		Renpy.Input.PreventSubmitFromChangingModality(showing);
	}

    public void Save(Stream stream, IFormatter formatter) {
        // Only screens flagged Serialisable are written, enumerated in lookup-table order.
        List<RenpyScreenBehaviour> serialisableScreens = new List<RenpyScreenBehaviour>();

        foreach (var kvp in screenLookUpTable) {
            if (kvp.Value.Serialisable) {
                serialisableScreens.Add(kvp.Value);
            }
        }

        //Save how many screens there are
        formatter.Serialize(stream, serialisableScreens.Count);

        foreach (var serialisableScreen in serialisableScreens) {
            //Save screen id and whether or not it is showing
            formatter.Serialize(stream, serialisableScreen.screenID);
            formatter.Serialize(stream, IsScreenShowing(serialisableScreen.screenID));

            //Save custom screen data
            serialisableScreen.Save(stream, formatter);
        }
    }

    public void Load(Stream stream, IFormatter formatter) {
        int screensToLoad = (int) formatter.Deserialize(stream);

        // Reset on every load, so the skip only applies when a loaded poem game screen is showing.
        RenpyStandardProxyLib.MultipleTransition.SkipMultipleTransitions = false;

        for (int i = 0; i < screensToLoad; ++i) {
            RenpyScreenID screenId = (RenpyScreenID)formatter.Deserialize(stream);
            bool showing = (bool)formatter.Deserialize(stream);

            // don't load choose screen, because we want to reuse renpy choice, not screen based choice
            if (screenId == RenpyScreenID.ChooseScreen) {
                // The saved flag is overridden, so the choose screen is never restored as showing.
                showing = false;
            }

            // -special- case for the poem game - if it's showing the poem animation should play through
            if (screenId == RenpyScreenID.PoemGameScreen && showing) {
                RenpyStandardProxyLib.MultipleTransition.SkipMultipleTransitions = true;
            }

            // Screens whose saved state matches their current one are left alone, so their OnShow
            // or OnHide does not run again.
            if (IsScreenShowing(screenId) != showing) {
                if (showing) {
                    RequestShowScreen(screenId);
                } else {
                    RequestHideScreen(screenId);
                }
            }

            var screen = GetScreen<RenpyScreenBehaviour>(screenId);

            // Custom data is read only for registered ids, and the next record's reads begin
            // wherever this screen's Load stops.
            if (screen) {
                screen.Load(stream, formatter);
            }
        }
    }
}
