/*
 * Applies the fullscreen and window preferences to Unity's Screen. Awake records the component as
 * the static Instance, and Start registers it with Renpy.Preferences so that later preference
 * changes arrive through PreferenceChanged. Only the Fullscreen and Window types are handled, and
 * each switches display mode only when the value is positive and the screen is in the opposite
 * mode.
 */
using RenpyParser;
using RenPyParser.Characters;
using RenPyParser.Images;
using RenPyParser.VGPrompter.DataHolders;
using UnityEngine;
//------------------------------------------------------------------------------------
public class RenpyGraphicsSettings : MonoBehaviour, IListenToPreferences
{
    //------------------------------------------------------------------------------------
    #region Public
    //------------------------------------------------------------------------------------
    //	Delegates
    //------------------------------------------------------------------------------------
    public delegate void OnResolutionChanged();
    //------------------------------------------------------------------------------------
    //	Events
    //------------------------------------------------------------------------------------
    public event OnResolutionChanged ResolutionChangedEvent;
    //------------------------------------------------------------------------------------
    //	Getters / Setters
    //------------------------------------------------------------------------------------
    static RenpyGraphicsSettings s_ActiveInstance;
    /// <summary>
    /// Returns whichever component ran Awake most recently, or null before any has.
    /// </summary>
    public static RenpyGraphicsSettings Instance
    {
        get { return s_ActiveInstance; }
    }
    //------------------------------------------------------------------------------------
    #endregion

    //------------------------------------------------------------------------------------
    #region Methods
    //------------------------------------------------------------------------------------
    //	Unity Functions
    //------------------------------------------------------------------------------------
    private void Awake()
    {
        s_ActiveInstance = this;
    }
    //------------------------------------------------------------------------------------
    void Start()
    {
        // Registration happens only once, at Start; if Renpy is not initialized or has no
        // preferences at that point, this component never receives changes.
        if (Renpy.IsInitialized() && Renpy.Preferences != null)
        {
            Renpy.Preferences.AddListener(this);
        }
    }

    //------------------------------------------------------------------------------------
    private void OnDisable()
    {
    }

    //------------------------------------------------------------------------------------
    //	Interface Requirements
    //------------------------------------------------------------------------------------
    public void PreferenceChanged(PreferenceType pref, float value)
    {
        switch(pref)
        {
            case PreferenceType.Fullscreen:
                {
                    // A positive value turns fullscreen on; a value of zero or less, or a screen
                    // that is already fullscreen, changes nothing, so this case never leaves
                    // fullscreen.
                    if (value > 0.0f && !Screen.fullScreen)
                    {
                        Screen.fullScreen = true;
                    }
                    break;
                }
            case PreferenceType.Window:
                {
                    // The mirror case: a positive Window value leaves fullscreen, and other values
                    // are ignored. Any other preference type passes through the switch with no
                    // effect.
                    if (value > 0.0f && Screen.fullScreen)
                    {
                        Screen.fullScreen = false;
                    }
                    break;
                }
        }
    }
    //------------------------------------------------------------------------------------
    #endregion
}
