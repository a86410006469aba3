/*
 * Defines the variable-access contract used by the script runtime, along with serializable data
 * types for poetry words, style property ids and a labelled pair of int and string lists. Each
 * variable is addressed by a full name string. It can be read or written as a float, string, bool,
 * colour or object, and the Try variants follow the .NET Try pattern of a bool result plus an out
 * value. The same interface also carries flow hooks for dialog events, jumps and the call stack,
 * so one implementer serves both data and control.
 */
using System;
using System.Collections.Generic;
using SimpleExpressionEngine;

namespace RenPyParser.VGPrompter.DataHolders
{
    public interface IContextAccess
    {
        void SetVariableFloat(string fullName, float value);
        
        void SetVariableString(string fullName, string value);
        void SetVariableObject(string fullName, object value);
        
        bool GetVariableBool(string fullName);
        
        float GetVariableFloat(string fullName);
        string GetVariableString(string fullName);
        /// <summary>
        /// The optional mustExist flag lets a caller ask for a stricter lookup, and it defaults to
        /// false.
        /// </summary>
        object GetVariableObject(string fullName, bool mustExist = false);
        
        T GetVariableObjectAs<T>(string fullname);
        UnityEngine.Color GetVariableColor(string fullname);
        
        void AddScope(string scopeName);
        
        bool TryGetVariableFloat(string fullName, out float retVal);
        bool TryGetVariableString(string fullName, out string retVal);
        bool TryGetVariableObject(string fullName, out object retVal);
        
        /// <summary>
        /// Resolves a name to a SimpleExpressionEngine DataValue, and the bool result reports
        /// whether resolution succeeded.
        /// </summary>
        bool ResolveVariable(string fullName, out DataValue value);
        
        bool HandleDialogEvent(string evt);
        void Jump(string label);
        /// <summary>
        /// Lets a caller check for a pending return before it calls PopCall.
        /// </summary>
        bool HasReturnOnStack();
        void PopCall();
    }
    
    /// <summary>
    /// Holds the displayed word, its untranslated form and three separate integer favour fields,
    /// and is Serializable so that word lists can be stored.
    /// </summary>
    [Serializable] 
    public struct PoetryWord
    {
        public string word;
        public string untranslatedWord;
        public int sayouriFavour;
        public int natsukiFavour;
        public int yuriFavour;
    };
    
    /// <summary>
    /// Every id is an explicit integer, so a new property needs its own id, and _COUNT must be
    /// raised to stay equal to the total.
    /// </summary>
    public enum StylePropertyId
    {
        properties = 0,
        align = 1,
        xalign = 2,
        yalign = 3,
        font = 4,
        size = 5,
        xsize = 6,
        ysize = 7,
        color = 8,
        outlines = 9,
        slow_cps = 10,
        text_align = 11,
        pos = 12,
        xpos = 13,
        ypos = 14,
        anchor = 15,
        xanchor = 16,
        yanchor = 17,
        fill = 18,
        xfill = 19,
        yfill = 20,
        offset = 21,
        xoffset = 22,
        yoffset = 23,
        padding = 24,
        xpadding = 25,
        ypadding = 26,
        bottom_padding = 27,
        top_padding = 28,
        kerning = 29,
        justify = 30,
        line_leading = 31,
        line_overlap_split = 32,
        line_spacing = 33,
        layout = 34,
        hover_color = 35,
        hover_underline = 36,
        hover_offset = 37,
        hover_xoffset = 38,
        hover_yoffset = 39,
        hover_outlines = 40,
        insensitive_outlines = 41,
        base_bar = 42,
        left_bar = 43,
        right_bar = 44,
        top_bar = 45,
        bottom_bar = 46,
        left_margin = 47,
        right_margin = 48,
        top_margin = 49,
        bottom_margin = 50,
        xmargin = 51,
        ymargin = 52,
        thumb = 53,
        unscrollable = 54,
        bar_invert = 55,
        background = 56,
        foreground = 57,
        maximum = 58,
        xmaximum = 59,
        ymaximum = 60,
        min_width = 61,
        caret = 62,
        hover_sound = 63,
        activate_sound = 64,
        spacing = 65,
        size_group = 66,
        width = 67,
        height = 68,
        tile = 69,
        borders = 70,
        idle_color = 71,
        selected_color = 72,
        insensitive_color = 73,
        idle_background = 74,
        hover_background = 75,
        /// <summary>
        /// _COUNT is 76, one past the last real id (75), so it can size an array indexed by
        /// property id or bound a loop over all properties.
        /// </summary>
        _COUNT = 76
    }
    
    /// <summary>
    /// Because this is a Serializable struct with List fields, copying it copies only the
    /// references, so the copies share the same keys and values lists.
    /// </summary>
    [Serializable] 
    public struct lineskvp
    {
        public string label;
        public List<int> keys;
        public List<string> values;
    };
}
