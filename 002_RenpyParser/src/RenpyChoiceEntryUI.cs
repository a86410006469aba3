/*
 * Holds one choice entry: the text to show, an arbitrary object the caller attaches, and an
 * optional delegate slot for a localized string. It has no behavior beyond storing these values.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

//------------------------------------------------------------------------------------
public class RenpyChoiceEntryUI
{
    /// <summary>
    /// Left null by both constructors; callers must assign it before invoking it.
    /// </summary>
    public Func<string> GetLocalizedString = null;

    //------------------------------------------------------------------------------------
    #region Public Members

    //------------------------------------------------------------------------------------
    //	Getters / Setters
    //------------------------------------------------------------------------------------
    public string Text { get; set; }

    //------------------------------------------------------------------------------------
    public object UserData { get; set; }
    #endregion
    //------------------------------------------------------------------------------------
    #region Functions

    //------------------------------------------------------------------------------------
    //	Constructor
    //------------------------------------------------------------------------------------
    public RenpyChoiceEntryUI()
    {

    }
    /// <summary>
    /// UserData defaults to null when only text is given.
    /// </summary>
    public RenpyChoiceEntryUI(string text, object userData = null)
    {
        Text = text;
        UserData = userData;
    }
    #endregion
}
