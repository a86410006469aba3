/*
 * Holds one parsed line of dialogue and turns it into a runtime dialogue command. The constructor
 * copies every display option into properties and builds one DialogueLine up front with empty
 * text. ToWrapper then fetches the text from the RenpyScript by tag, parent label and text ID,
 * writes it into that same DialogueLine and returns it. Every call therefore hands back the same
 * object with its text refreshed.
 */
namespace RenpyParser
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    class RenpyDialogueLine : Line, IWrappable, ITextual
    {
        /// <summary>
        /// Built once in the constructor and reused by every ToWrapper call; only its Text is
        /// changed afterwards.
        /// </summary>
        private DialogueLine m_DialogueLine;

        public string Tag { get; }
        public string Variant { get; }
        public string ParentLabel { get; }
        public int TextID { get; }
        public string CommandType { get; }
        public bool ToInterpolate { get; }
        public bool SkipWait { get; set; }
        public bool HasCps { get; }
        public int Cps { get; }

        public int CpsStartIndex { get; }
        public int CpsEndIndex { get; }
        public bool IsCpsMultiplier { get; }

        public bool DeveloperCommentary { get; }
        public int ImmediateUntil { get; }

        public List<Tuple<int, float>> WaitIndicesAndTimes { get; }

        public RenpyDialogueLine() { }

        public RenpyDialogueLine(string label, int ID, string tag, string variant, bool to_interpolate, bool skipWait, bool hasCps, int cps, int cpsStart, int cpsEnd, bool cpsMultiplier, bool developerCommentary, int immediateUntil, List<Tuple<int, float>> waitTuples,
            string command_type = "say")
        {
            Tag = tag;
            Variant = variant;
            ParentLabel = label;
            TextID = ID;
            CommandType = command_type;
            ToInterpolate = to_interpolate;
            SkipWait = skipWait;
            HasCps = hasCps;
            Cps = cps;
            CpsStartIndex = cpsStart;
            CpsEndIndex = cpsEnd;
            IsCpsMultiplier = cpsMultiplier;
            DeveloperCommentary = developerCommentary;
            ImmediateUntil = immediateUntil;
            WaitIndicesAndTimes = waitTuples;

            m_DialogueLine = new DialogueLine(ParentLabel, "", TextID, Tag, Variant, SkipWait, HasCps, Cps, CpsStartIndex, CpsEndIndex, IsCpsMultiplier, DeveloperCommentary, ImmediateUntil, WaitIndicesAndTimes, CommandType);
        }

        /// <summary>
        /// Looks the text up by the tag passed in, not by Tag, together with ParentLabel and
        /// TextID; ToInterpolate is passed through unchanged.
        /// </summary>
        public string GetInterpolatedText(string tag, RenpyScript renpyScript)
        {
            return renpyScript.GetText(tag, ParentLabel, TextID, ToInterpolate);
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            string text = GetInterpolatedText(Tag, renpyScript);
            // Overwrites the text from any earlier call, so anyone holding the returned object
            // sees the latest lookup.
            m_DialogueLine.Text = text;
            return m_DialogueLine;
        }

        /// <summary>
        /// A text ID of zero means the line has no text to look up, so it is not valid.
        /// </summary>
        public override bool IsValid()
        {
            return TextID != 0;
        }

        public string ToString()
        {
            // Example: tag "mc" with ID 42 prints "mc: 42"; a null or empty tag prints
            // "<Anonymous>: 42".
            return (string.IsNullOrEmpty(Tag) ? "<Anonymous>" : Tag) + ": " + TextID;
        }

        public override bool SerialiseNextLine()
        {
            return false;
        }
    }
}
