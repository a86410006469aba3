/*
 * Holds a menu of input entries under a parent label, with a flag for hiding the window. Each
 * entry pairs a text ID and an interpolation flag with a compiled expression and a line index to
 * jump to. The menu line is always valid.
 */
namespace RenpyParser
{
    using System;
    using System.Collections.Generic;
    using SimpleExpressionEngine;

    [Serializable]
    public class RenpyMenuInputEntry
    {
        public int textID;
        public CompiledExpression compiledExpression;
        public int gotoLineTarget;
        public bool toInterpolate;

        public RenpyMenuInputEntry(int ID, bool toInterpolate, CompiledExpression expression, int target)
        {
            textID = ID;
            compiledExpression = expression;
            this.toInterpolate = toInterpolate;
            gotoLineTarget = target;
        }
    }

    [Serializable]
    public class RenpyMenuInput : Line
    {
        public bool hideWindow;
        public string parentLabel;
        /// <summary>
        /// Kept in the order given; the list is stored by reference, not copied.
        /// </summary>
        public List<RenpyMenuInputEntry> entries;

        public RenpyMenuInput(string parentLabel, List<RenpyMenuInputEntry> entries, bool hideWindow)
        {
            this.hideWindow = hideWindow;
            this.parentLabel = parentLabel;
            this.entries = entries;
        }

        public override bool IsValid()
        {
            return true;
        }

        /************************************************************
         * We set SerialiseNextLine to false since we display the text
         * when the user hasn't confirmed,
         * and we don't want the serialiser to minus
         * one and display this line on load
         ************************************************************/
        public override bool SerialiseNextLine()
        {
            return false;
        }
    }
}
