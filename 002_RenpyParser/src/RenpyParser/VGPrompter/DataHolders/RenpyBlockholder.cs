/*
 * The serialised form of one block used by Blocks: the block's label, flags and call parameters,
 * its lines as (type, index) descriptors, and one list per line type that the descriptors point
 * into, since Unity cannot serialise a list of mixed line types. Dialogue is kept as a flat copy
 * of its ids and flags. BlockEntryPoint is where a label starts: a block and a line in it.
 */
using System;
using System.Collections.Generic;
using RenpyParser;
using RenPyParser;
using RenPyParser.Transforms;
using RenPyParser.VGPrompter.Script.Internal;

namespace RenPyParser.VGPrompter.DataHolders
{
    /// <summary>
    /// Fields are public because Unity's serialiser stores the public fields of a Serializable
    /// class but not its properties.
    /// </summary>
    [Serializable]
    public class RenpyBlockholder
    {
        public string label;
        public bool isMainLabel;
        public RenpyBlockAttributes attributes;
        public RenpyCallParameter[] callParameters;

        /// <summary>
        /// Kept in the block's line order. Each descriptor's index is a position in the list its
        /// type selects, so (Show, 2) means showContents[2], not contents[2].
        /// </summary>
        public List<RenpyBlockLineDescriptor> contents = new List<RenpyBlockLineDescriptor>();
        public List<RenpyBlockDialogContent> dialogcontents = new List<RenpyBlockDialogContent>();

        /// <summary>
        /// Each line type that carries data has its own list, because a descriptor can only reach a
        /// line through its Type value and the list that value selects.
        /// </summary>
        public List<RenpyShow> showContents = new List<RenpyShow>();
        public List<RenpyHide> hideContents = new List<RenpyHide>();
        public List<RenpyWindow> windowContents = new List<RenpyWindow>();
        public List<RenpyScene> sceneContents = new List<RenpyScene>();
        public List<RenpyWith> withContents = new List<RenpyWith>();
        public List<RenpyPlay> playAudioContents = new List<RenpyPlay>();
        public List<RenpyStop> stopAudioContents = new List<RenpyStop>();
        public List<RenpyQueue> queueAudioContents = new List<RenpyQueue>();
        public List<RenpyFunction> functionContents = new List<RenpyFunction>();
        public List<RenpyOneLinePython> onelinePythonContents = new List<RenpyOneLinePython>();
        public List<RenpyInlinePython> inlinePythonContents = new List<RenpyInlinePython>();
        public List<RenpyLabelEntryPoint> entryPoints = new List<RenpyLabelEntryPoint>();
        public List<RenpyGoTo> gotoContents = new List<RenpyGoTo>();
        public List<RenpyGoToLine> gotoLineContents = new List<RenpyGoToLine>();
        public List<RenpyGoToLineUnless> gotoLineUnlessContents = new List<RenpyGoToLineUnless>();
        public List<RenpyImmediateTransform> immediateTransforms = new List<RenpyImmediateTransform>();
        public List<RenpyEasedTransform> easedTransforms = new List<RenpyEasedTransform>();
        public List<RenpyPause> pauses = new List<RenpyPause>();
        public List<RenpyTime> times = new List<RenpyTime>();
        public List<RenpySize> sizes = new List<RenpySize>();
        public List<RenpyLoadImage> images = new List<RenpyLoadImage>();
        public List<RenpyForkGoToLine> forkGotoLineContents = new List<RenpyForkGoToLine>();
        public List<RenpyMenuInput> menuInputContents = new List<RenpyMenuInput>();
        public List<RenpySetRandomRange> setRandomRanges = new List<RenpySetRandomRange>();
        public List<RenpyStandardProxyLib.Text> texts = new List<RenpyStandardProxyLib.Text>();
        public List<RenpyStandardProxyLib.Expression> expressions = new List<RenpyStandardProxyLib.Expression>();
        public List<RenpyStandardProxyLib.WaitForScreen> waitForScreen = new List<RenpyStandardProxyLib.WaitForScreen>();
        public List<RenpyStandardProxyLib.WindowAuto> windowAuto = new List<RenpyStandardProxyLib.WindowAuto>();
        public List<RenpyGoToLineTimeout> gotoLineTimeoutContents = new List<RenpyGoToLineTimeout>();
        public List<RenpyUnlock> unlocks = new List<RenpyUnlock>();

        /// <summary>
        /// Only the block's own fields are set here. Every content list starts empty from its field
        /// initializer, so a new holder describes a block with no lines.
        /// </summary>
        public RenpyBlockholder(string label, bool isMainLabel, RenpyBlockAttributes attributes, RenpyCallParameter[] callParameters)
        {
            this.label = label;
            this.isMainLabel = isMainLabel;
            this.attributes = attributes;
            this.callParameters = callParameters;
        }
    }

    /// <summary>
    /// A descriptor holds no line itself: it is resolved by picking the list its type names and
    /// reading that list at index.
    /// </summary>
    [Serializable]
    public class RenpyBlockLineDescriptor
    {
        /// <summary>
        /// Unity serialises an enum field as its integer value, so these names must keep their
        /// positions in stored assets. Inserting one before Unlock would shift every later value
        /// and make old descriptors name the wrong list.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// Return and NOP have no list in RenpyBlockholder, so for those types the index
            /// selects nothing.
            /// </summary>
            Dialog, Show, Hide, Window, Scene, With, Play, Stop, Queue, Function, OneLinePython,
            InlinePython, LabelEntryPoint, Goto, Return, NOP, GotoLine, GotoLineUnless, Immediate,
            Ease, Pause, Time, Size, LoadImage, ForkGotoLine, MenuInput, SetRandRange, Text,
            Expression, WaitForScreen, WindowAuto, GotoLineTimeout, Unlock,
        }

        public Type type;
        /// <summary>
        /// Zero-based position in the list for type, not in the block's lines.
        /// </summary>
        public int index;

        public RenpyBlockLineDescriptor(Type type, int index)
        {
            this.type = type;
            this.index = index;
        }
    }

    [Serializable]
    public class RenpyBlockDialogContent
    {
        public string label;
        public int textID;
        public string variant;
        public string command_type;
        public bool interpolate;
        public bool skipWait;
        public bool hasCps;
        public int cps;
        public int cpsStart;
        public int cpsEnd;
        public bool cpsMultiplier;
        public bool developerCommentary;
        public int immediateUntil;
        public List<int> waitIndices;
        public List<float> waitTimes;

        /// <summary>
        /// Both lists are kept by reference, not copied, so changes the caller makes to them later
        /// show up in this dialogue.
        /// </summary>
        public RenpyBlockDialogContent(string label, int textID, string variant, string command_type, bool interpolate, bool skipWait, bool hasCps, int cps, int cpsStart, int cpsEnd, bool cpsMultiplier, bool developerCommentary, int immediateUntil, List<int> waitIndices, List<float> waitTimes)
        {
            this.label = label;
            this.textID = textID;
            this.variant = variant;
            this.command_type = command_type;
            this.interpolate = interpolate;
            this.skipWait = skipWait;
            this.hasCps = hasCps;
            this.cps = cps;
            this.cpsStart = cpsStart;
            this.cpsEnd = cpsEnd;
            this.cpsMultiplier = cpsMultiplier;
            this.developerCommentary = developerCommentary;
            this.immediateUntil = immediateUntil;
            this.waitIndices = waitIndices;
            this.waitTimes = waitTimes;
        }
    }

    public class BlockEntryPoint
    {
        public string label;
        /// <summary>
        /// Line index inside the block named by label where execution starts; 0 is the first line.
        /// </summary>
        public int startIndex;

        /// <summary>
        /// blockLabel is stored as label, the name of the block holding the line. It need not equal
        /// the label that was looked up to find this entry point.
        /// </summary>
        public BlockEntryPoint(string blockLabel, int startIndex)
        {
            label = blockLabel;
            this.startIndex = startIndex;
        }
    }
}
