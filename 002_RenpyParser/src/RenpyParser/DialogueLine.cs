/*
 * A record of one spoken line: who speaks, the text and its global id, a tag and variant, the
 * command type, whether waiting is skipped, and per-line text-speed, commentary and wait settings.
 * Only Text can be reassigned after construction; every other member is fixed by the constructor.
 */
namespace RenpyParser
{
	using System;
	using System.Collections.Generic;

    /// <summary>
    /// A dialogue line, where a characer says something.
    /// </summary>
    public class DialogueLine : IScriptLine
    {
        public DialogueLine(string label, string text, int textId, string tag, string variant, bool skipWait, bool hasCps, int cps, int cpsStart, int cpsEnd, bool cpsMultiplier, bool developerCommentary, int immediateUntil, List<Tuple<int, float>> waitTuples, string command_type = "say")
        {
            Label = label;
            // Tag and Variant become empty strings when null; label, text and the wait list are
            // stored exactly as given and may be null.
            this.Tag = tag ?? string.Empty;
            TextID = textId;
            Variant = variant ?? string.Empty;
            Text = text;
            SkipWait = skipWait;

            // When the caller omits it, the command type defaults to "say".
            CommandType = command_type;

            HasCps = hasCps;
            Cps = cps;
            CpsStartIndex = cpsStart;
            CpsEndIndex = cpsEnd;
            IsCpsMultiplier = cpsMultiplier;
            DeveloperCommentary = developerCommentary;
            ImmediateUntil = immediateUntil;
            // The list is kept by reference, so later changes the caller makes to it are visible
            // through WaitIndicesAndTimes.
            WaitIndicesAndTimes = waitTuples;
        }

        /// <summary>
        /// The name of the user.
        /// </summary>
        public string Label
        {
            get;
            private set;
        }

        /// <summary>
        /// The line global id.
        /// </summary>
        public int TextID
        {
            get;
            private set;
        }

        public string Tag
        {
            get;
            private set;
        }

        /// <summary>
        /// The text in the line.
        /// </summary>
        public string Text
        {
            get;
            set;
        }

        public string Variant
        {
            get;
            private set;
        }

        public string CommandType
        {
            get;
            private set;
        }

        public bool SkipWait
        {
            get;
            private set;
        }

        /// <summary> Cps specific </summary>
        public bool HasCps
        {
            get;
            private set;
        }

        public int Cps
        {
            get;
            private set;
        }

        public int CpsStartIndex
        {
            get;
            private set;
        }

        public int CpsEndIndex
        {
            get;
            private set;
        }

        public bool IsCpsMultiplier
        {
            get;
            private set;
        }

        public bool DeveloperCommentary
        {
            get;
            private set;
        }

        public int ImmediateUntil
        {
            get;
            private set;
        }

        /// <summary>
        /// Each entry pairs an int with a float, in the order the caller supplied.
        /// </summary>
        public List<Tuple<int, float>> WaitIndicesAndTimes
        {
            get;
            private set;
        }

        public string ToString()
        {
            // An empty tag shows as <Anonymous>: tag "m" and text "Hi" give "m: Hi", while no tag
            // gives "<Anonymous>: Hi".
            return (string.IsNullOrEmpty(Tag) ? "<Anonymous>" : Tag) + ": " + Text;
        }
    }
}
