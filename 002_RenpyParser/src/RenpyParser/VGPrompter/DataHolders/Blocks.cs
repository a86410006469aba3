/*
 * Stores parsed Ren'Py script blocks by label and uses Unity's serialization callbacks to convert
 * them to and from a flat, index-based form. Before serialization, ProcessContents and its
 * Generate helpers compile each block's tree of lines into a RenpyBlockholder. The holder has a
 * list of type/index descriptors plus one list per instruction kind. If/elif, menus, random choice
 * sets, parallel sections, nested labels and on-handlers are lowered into conditional and
 * unconditional jumps whose targets are descriptor positions. After deserialization the
 * descriptors become one flat Line list per block, and every block key and nested label is
 * registered as an entry point. OnParseComplete rewrites shorthand show and hide image names
 * through the Characters lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RenpyParser;
using RenPyParser;
using RenPyParser.VGPrompter.Script.Internal;
using UnityEngine;

namespace RenPyParser.VGPrompter.DataHolders
{
    /// <summary>
    /// A Unity asset that keeps a label-to-block map in memory and mirrors it into two
    /// index-aligned serializable lists, so Unity can persist it.
    /// </summary>
    public class Blocks : ScriptableObject, ISerializationCallbackReceiver
    {
        /// <summary>
        /// The live label-to-block map. After OnAfterDeserialize, each block's Contents is the flat
        /// instruction list, not the parsed tree.
        /// </summary>
        Dictionary<string, RenpyBlock> blocks;

        /// <summary>
        /// Maps a label to the block and line index where execution starts. It is filled only by
        /// OnAfterDeserialize, and Init() replaces it with an empty map, so GetEntryPoint finds
        /// nothing before deserialization.
        /// </summary>
        Dictionary<string, BlockEntryPoint> blockEntryPoints;
        /// <summary>
        /// Serialized keys. Entry i pairs with blockcontents[i]; OnBeforeSerialize rebuilds both
        /// lists together to keep that pairing.
        /// </summary>
        public List<string> blockkeys;
        /// <summary>
        /// Serialized compiled form of each block, in the same order as blockkeys.
        /// </summary>
        public List<RenpyBlockholder> blockcontents;

        /// <summary>
        /// Captures the condition after a leading "if" or "elif" and drops an optional trailing
        /// colon. The keyword must be followed by whitespace, so a name such as "iffy" is not
        /// matched.
        /// </summary>
        private static readonly Regex conditionalLabelRegex =
            new Regex(@"^\s*(?:if|elif)\s+(.+?)\s*:?\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Replaces only the block map. The entry-point map and the serialized lists keep whatever
        /// they held.
        /// </summary>
        public void Init(Dictionary<string, RenpyBlock> dictionary)
        {
            blocks = dictionary;
        }

        /// <summary>
        /// Merges more blocks into the existing map. The map must already exist, and Dictionary.Add
        /// throws if a label is already present.
        /// </summary>
        public void AddFromDictionary(Dictionary<string, RenpyBlock> dictionary)
        {
            foreach (var block in dictionary)
            {
                blocks.Add(block.Key, block.Value);
            }
        }

        /// <summary>
        /// Resets every collection to empty, including the entry points.
        /// </summary>
        public void Init()
        {
            blocks = new Dictionary<string, RenpyBlock>();
            blockEntryPoints = new Dictionary<string, BlockEntryPoint>();
            blockkeys = new List<string>();
            blockcontents = new List<RenpyBlockholder>();
        }

        /// <summary>
        /// Number of labelled blocks in the live map.
        /// </summary>
        public int Count => blocks.Count;

        /// <summary>
        /// Unity calls this before writing the asset. It recompiles every block from scratch into
        /// fresh key and holder lists, so stale serialized data is never kept.
        /// </summary>
        public void OnBeforeSerialize()
        {
            blockkeys = new List<string>();
            blockcontents = new List<RenpyBlockholder>();
            // A never-initialised asset serializes as empty rather than failing on a null map.
            if (blocks == null)
            {
                blocks = new Dictionary<string, RenpyBlock>();
            }

            foreach (var dictBits in blocks)
            {
                blockkeys.Add(dictBits.Key);
                // The holder starts with the block's header data. ProcessContents then appends the
                // compiled instructions, beginning at descriptor 0.
                var holder = new RenpyBlockholder(dictBits.Value.Label, dictBits.Value.IsMainLabel,
                    dictBits.Value.BlockAttributes, dictBits.Value.callParameters);
                // The descriptor positions assigned here become line numbers later. Because each
                // descriptor turns back into exactly one line, a jump target equal to a descriptor
                // index is also the index of the rebuilt line.
                ProcessContents(dictBits.Value.Contents, holder);
                blockcontents.Add(holder);
            }
        }

        /// <summary>
        /// Unity calls this after reading the asset. It rebuilds each block as a flat line list,
        /// resolving each descriptor's index into the matching per-kind list of that holder.
        /// </summary>
        public void OnAfterDeserialize()
        {
            blocks = new Dictionary<string, RenpyBlock>();
            blockEntryPoints = new Dictionary<string, BlockEntryPoint>();
            // Every Return and NOP descriptor carries no payload (index 0), so all of them resolve
            // to these two shared instances.
            var returnInstruction = new RenpyReturn();
            var nop = new RenpyNOP();
            // Only pairs present in both lists are rebuilt. For example, 3 keys and 2 holders
            // rebuild 2 blocks, and the third key is ignored.
            for (var i = 0; i != Math.Min(blockkeys.Count, blockcontents.Count); i++)
            {
                // Sized for one line per descriptor, because each case below adds exactly one
                // line.
                var contents = new List<Line>(blockcontents[i].contents.Count);

                foreach (var item in blockcontents[i].contents)
                {
                    switch (item.type)
                    {
                        case RenpyBlockLineDescriptor.Type.Dialog:

                            // Dialogue was split into plain fields when serialized. This rebuilds
                            // the RenpyDialogueLine from those fields.
                            var dialogholder = blockcontents[i].dialogcontents[item.index];
                            // Wait points were stored as two parallel lists. Pair j joins
                            // waitIndices[j] with waitTimes[j], so waitTimes must be at least as
                            // long as waitIndices.
                            var holderchecks =
                                new List<Tuple<int, float>>(dialogholder.waitIndices.Count);

                            for (int j = 0; j < dialogholder.waitIndices.Count; j++)
                            {
                                holderchecks.Add(new Tuple<int, float>(dialogholder.waitIndices[j],
                                    dialogholder.waitTimes[j]));
                            }

                            contents.Add(new RenpyDialogueLine(blockcontents[i].label,
                                dialogholder.textID, dialogholder.label, dialogholder.variant,
                                dialogholder.interpolate, dialogholder.skipWait,
                                dialogholder.hasCps, dialogholder.cps, dialogholder.cpsStart,
                                dialogholder.cpsEnd, dialogholder.cpsMultiplier,
                                dialogholder.developerCommentary, dialogholder.immediateUntil,
                                holderchecks, dialogholder.command_type));
                            break;
                        case RenpyBlockLineDescriptor.Type.Show:
                            contents.Add(blockcontents[i].showContents[item.index]);
                            break;
                        case RenpyBlockLineDescriptor.Type.Hide:
                            contents.Add(blockcontents[i].hideContents[item.index]);
                            break;
                        case RenpyBlockLineDescriptor.Type.Window:
                            contents.Add(blockcontents[i].windowContents[item.index]);
                            break;
                        case RenpyBlockLineDescriptor.Type.Scene:
                            contents.Add(blockcontents[i].sceneContents[item.index]);
                            break;
                        case RenpyBlockLineDescriptor.Type.With:
                            contents.Add(blockcontents[i].withContents[item.index]);
                            break;
                        case RenpyBlockLineDescriptor.Type.Play:
                            RenpyPlay playItem = blockcontents[i].playAudioContents[item.index];
                            contents.Add(playItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Stop:
                            RenpyStop stopItem = blockcontents[i].stopAudioContents[item.index];
                            contents.Add(stopItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Queue:
                            RenpyQueue queueItem = blockcontents[i].queueAudioContents[item.index];
                            contents.Add(queueItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Function:
                            RenpyFunction functionItem =
                                blockcontents[i].functionContents[item.index];
                            contents.Add(functionItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.OneLinePython:
                            RenpyOneLinePython onelinePythonItem =
                                blockcontents[i].onelinePythonContents[item.index];
                            contents.Add(onelinePythonItem);
                            break;

                        case RenpyBlockLineDescriptor.Type.InlinePython:
                            RenpyInlinePython inlinePythonItem =
                                blockcontents[i].inlinePythonContents[item.index];
                            contents.Add(inlinePythonItem);
                            break;

                        // Nested labels inside a block get their own entry point, keyed by the
                        // nested label and pointing at the root block and the position of this
                        // entry-point line.
                        case RenpyBlockLineDescriptor.Type.LabelEntryPoint:
                            RenpyLabelEntryPoint entryPoint =
                                blockcontents[i].entryPoints[item.index];
                            contents.Add(entryPoint);
                            // Dictionary.Add throws if the same nested label appears twice or
                            // matches a key registered earlier.
                            blockEntryPoints.Add(entryPoint.entryPoint.label,
                                new BlockEntryPoint(entryPoint.entryPoint.rootLabel,
                                    entryPoint.entryPoint.startIndex));
                            break;
                        case RenpyBlockLineDescriptor.Type.Goto:
                            RenpyGoTo gotoItem = blockcontents[i].gotoContents[item.index];
                            contents.Add(gotoItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Return:
                            contents.Add(returnInstruction);
                            break;
                        case RenpyBlockLineDescriptor.Type.NOP:
                            contents.Add(nop);
                            break;
                        case RenpyBlockLineDescriptor.Type.GotoLine:
                            var gotoLineItem = blockcontents[i].gotoLineContents[item.index];
                            contents.Add(gotoLineItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.GotoLineUnless:
                            var gotoLineUnlessItem =
                                blockcontents[i].gotoLineUnlessContents[item.index];
                            contents.Add(gotoLineUnlessItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Immediate:
                            var immediateItem = blockcontents[i].immediateTransforms[item.index];
                            contents.Add(immediateItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Ease:
                            var easeItem = blockcontents[i].easedTransforms[item.index];
                            contents.Add(easeItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Pause:
                            var pauseItem = blockcontents[i].pauses[item.index];
                            contents.Add(pauseItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Time:
                            var timeItem = blockcontents[i].times[item.index];
                            contents.Add(timeItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Size:
                            var sizeItem = blockcontents[i].sizes[item.index];
                            contents.Add(sizeItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.LoadImage:
                            var loadImageItem = blockcontents[i].images[item.index];
                            contents.Add(loadImageItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.ForkGotoLine:
                            var forkItem = blockcontents[i].forkGotoLineContents[item.index];
                            contents.Add(forkItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.MenuInput:
                            var menuInputItem = blockcontents[i].menuInputContents[item.index];
                            contents.Add(menuInputItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.SetRandRange:
                            RenpySetRandomRange randomRangeItem =
                                blockcontents[i].setRandomRanges[item.index];
                            contents.Add(randomRangeItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Text:
                            RenpyStandardProxyLib.Text textItem =
                                blockcontents[i].texts[item.index];
                            contents.Add(textItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Expression:
                            RenpyStandardProxyLib.Expression expressionItem =
                                blockcontents[i].expressions[item.index];
                            contents.Add(expressionItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.WaitForScreen:
                            RenpyStandardProxyLib.WaitForScreen waitForScreenItem =
                                blockcontents[i].waitForScreen[item.index];
                            contents.Add(waitForScreenItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.WindowAuto:
                            RenpyStandardProxyLib.WindowAuto windowAutoItem =
                                blockcontents[i].windowAuto[item.index];
                            contents.Add(windowAutoItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.GotoLineTimeout:
                            var gotoLineTimeoutItem =
                                blockcontents[i].gotoLineTimeoutContents[item.index];
                            contents.Add(gotoLineTimeoutItem);
                            break;
                        case RenpyBlockLineDescriptor.Type.Unlock:
                            var unlockItem = blockcontents[i].unlocks[item.index];
                            contents.Add(unlockItem);
                            break;
                        // A descriptor kind with no case here aborts deserialization of the whole
                        // asset.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // The rebuilt block holds the compiled, flat instructions rather than the parsed
                // tree.
                var block = new RenpyBlock(blockcontents[i].label, blockcontents[i].isMainLabel,
                    blockcontents[i].attributes, contents);
                block.callParameters = blockcontents[i].callParameters;

                // The block is stored under its serialized key, which can differ from the label
                // kept in the holder.
                blocks.Add(blockkeys[i], block);
                blockEntryPoints.Add(blockkeys[i], new BlockEntryPoint(blockkeys[i], 0));
            }
        }

        /// <summary>
        /// Resolves shorthand show and hide lines to full image names using the character table. It
        /// walks every line of every block's Contents and skips null lines.
        /// </summary>
        public void OnParseComplete(Characters characters)
        {
            if (blocks != null)
            {
                foreach (var block in blocks)
                {
                    foreach (var line in block.Value.Contents)
                    {
                        if (line == null)
                        {
                            continue;
                        }

                        RenpyShow show;
                        RenpyHide hide;

                        // Lines that are neither show nor hide pass through the chain untouched.
                        // Show and hide lines not marked as shorthand are left as written.
                        if ((show = line as RenpyShow) != null)
                        {
                            var show1 = show.show;
                            if (!show1.IsShortHand)
                            {
                                continue;
                            }

                            string imagename = show1.ImageName;
                            string character;
                            // On success the resolved character image replaces the shorthand name.
                            // On failure the name is kept and only an error is logged, so
                            // processing continues with the other lines.
                            if (characters.TryGetCharacterImage(ref imagename, out character))
                            {
                                show1.ImageName = character;
                            }
                            else
                            {
                                Debug.LogError("Failed to update shorthand show for " +
                                               show1.ImageName);
                            }
                        }
                        else if ((hide = line as RenpyHide) != null)
                        {
                            var myhide = hide.hide;
                            if (!myhide.IsShortHand)
                            {
                                continue;
                            }

                            string imagename = myhide.Name;
                            string character;
                            // Same resolution as for show, applied to the hide's Name.
                            if (characters.TryGetCharacterImage(ref imagename, out character))
                            {
                                myhide.Name = character;
                            }
                            else
                            {
                                Debug.LogError("Failed to update shorthand hide for " +
                                               myhide.Name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the block for a label and throws InvalidOperationException when the label is
        /// unknown. Use Contains first to test without throwing.
        /// </summary>
        public RenpyBlock GetValue(string label)
        {
            if (!blocks.ContainsKey(label))
            {
                throw new InvalidOperationException("Label " + label + " does not exist");
            }

            return blocks[label];
        }

        /// <summary>
        /// Returns the default BlockEntryPoint value instead of throwing when the label is not
        /// registered, including before any deserialization.
        /// </summary>
        public BlockEntryPoint GetEntryPoint(string label)
        {
            BlockEntryPoint result;
            blockEntryPoints.TryGetValue(label, out result);
            return result;
        }

        public bool Contains(string label)
        {
            return blocks.ContainsKey(label);
        }

        /// <summary>
        /// Returns the live values collection, not a copy, as a non-generic sequence.
        /// </summary>
        public IEnumerable GetValues()
        {
            return blocks.Values;
        }

        /// <summary>
        /// True only if every block reports itself valid. An empty asset returns true.
        /// </summary>
        public bool ValidateAll()
        {
            return blocks.All(x => x.Value.IsValid());
        }

        /// <summary>
        /// Compiles a list of lines into blockHolder, appending descriptors and per-kind payloads.
        /// It recurses through the Generate helpers for compound lines. Jump targets are absolute
        /// descriptor positions, so it only appends (apart from the nested-label insert) and
        /// records blockHolder.contents.Count whenever a target must point at the next instruction.
        /// </summary>
        private void ProcessContents(List<Line> contents, RenpyBlockholder blockHolder)
        {
            // Counts choice sets only at this nesting level. Each recursive call counts its own
            // list, so choice sets in different bodies form separate random groups.
            int nChoices = 0;
            int choiceIndex = 0;
            foreach (var line in contents)
            {
                if (line is RenpyChoiceSet)
                {
                    nChoices++;
                }
            }

            // Position of the first descriptor this call emits. A repeat line jumps back here, so
            // it restarts the whole list, including any on-handlers emitted first.
            int index = blockHolder.contents.Count;

            // All on-handlers are emitted first, each guarded by its own showop test. The main
            // body follows after a guard, so on-handler lines appear ahead of the body regardless
            // of where they were written.
            bool hasOnInstructions = false;
            for (int i = 0; i < contents.Count; i++)
            {
                if (contents[i] is RenpyParser.RenpyParser.RenpyOn)
                {
                    hasOnInstructions = true;
                    GenerateOnInstructions((RenpyParser.RenpyParser.RenpyOn) contents[i], contents,
                        blockHolder);
                }
            }

            // Guards the main body. When showop is not "main", execution jumps to the NOP appended
            // after the body.
            RenpyGoToLineUnless jumpOverOnHops = null;
            if (hasOnInstructions)
            {
                // The target stays -1 until the body's final length is known at the end of this
                // method.
                jumpOverOnHops =
                    new RenpyGoToLineUnless(CleanRawConditional("showop == \"main\""), -1);
                blockHolder.gotoLineUnlessContents.Add(jumpOverOnHops);
                blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                    RenpyBlockLineDescriptor.Type.GotoLineUnless,
                    blockHolder.gotoLineUnlessContents.Count - 1));
            }

            // Second pass for the main body. RenpyOn lines match no branch here, so they are not
            // emitted again, and lines of any unlisted kind are dropped.
            for (var i = 0; i < contents.Count; i++)
            {
                var content = contents[i];
                if (content != null)
                {
                    RenpyRepeat repeat;
                    RenpyDialogueLine dialogueLine;
                    // A repeat becomes an unconditional jump to this list's first descriptor. For
                    // example, a nested label body starting at descriptor 11 gets GotoLine(11) as
                    // its last instruction.
                    if ((repeat = content as RenpyRepeat) != null)
                    {
                        blockHolder.gotoLineContents.Add(new RenpyGoToLine(index));
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.GotoLine,
                            blockHolder.gotoLineContents.Count - 1));
                    }
                    else if ((dialogueLine = content as RenpyDialogueLine) != null)
                    {
                        // Dialogue is flattened into a RenpyBlockDialogContent with wait indices
                        // and times split into two lists of equal length, for OnAfterDeserialize
                        // to re-pair.
                        var dialogue = dialogueLine;

                        var indices = new List<int>(dialogue.WaitIndicesAndTimes.Count);
                        var times = new List<float>(dialogue.WaitIndicesAndTimes.Count);

                        foreach (var waitPair in dialogue.WaitIndicesAndTimes)
                        {
                            indices.Add(waitPair.Item1);
                            times.Add(waitPair.Item2);
                        }

                        blockHolder.dialogcontents.Add(new RenpyBlockDialogContent(
                            dialogue.Tag, dialogue.TextID, dialogue.Variant, dialogue.CommandType,
                            dialogue.ToInterpolate, dialogue.SkipWait, dialogue.HasCps,
                            dialogue.Cps, dialogue.CpsStartIndex, dialogue.CpsEndIndex,
                            dialogue.IsCpsMultiplier, dialogue.DeveloperCommentary,
                            dialogue.ImmediateUntil, indices, times));
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Dialog,
                            blockHolder.dialogcontents.Count - 1));
                    }
                    else if (content is RenpyShow)
                    {
                        var show = (RenpyShow) content;
                        blockHolder.showContents.Add(show);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Show,
                            blockHolder.showContents.Count - 1));
                    }
                    else if (content is RenpyHide)
                    {
                        var hide = (RenpyHide) content;
                        blockHolder.hideContents.Add(hide);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Hide,
                            blockHolder.hideContents.Count - 1));
                    }
                    else if (content is RenpyWindow)
                    {
                        var window = (RenpyWindow) content;
                        blockHolder.windowContents.Add(window);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Window,
                            blockHolder.windowContents.Count - 1));
                    }
                    else if (content is RenpyScene)
                    {
                        var scene = (RenpyScene) content;
                        blockHolder.sceneContents.Add(scene);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Scene,
                            blockHolder.sceneContents.Count - 1));
                    }
                    else if (content is RenpyWith)
                    {
                        var with = (RenpyWith) content;
                        blockHolder.withContents.Add(with);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.With, blockHolder.withContents.Count - 1));
                    }
                    else if (content is RenpyPlay)
                    {
                        var play = (RenpyPlay) content;
                        blockHolder.playAudioContents.Add(play);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Play,
                            blockHolder.playAudioContents.Count - 1));
                    }
                    else if (content is RenpyStop)
                    {
                        var stop = (RenpyStop) content;
                        blockHolder.stopAudioContents.Add(stop);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Stop,
                            blockHolder.stopAudioContents.Count - 1));
                    }
                    else if (content is RenpyQueue)
                    {
                        var queue = (RenpyQueue) content;
                        blockHolder.queueAudioContents.Add(queue);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Queue,
                            blockHolder.queueAudioContents.Count - 1));
                    }
                    else if (content is RenpyFunction)
                    {
                        var function = (RenpyFunction) content;
                        blockHolder.functionContents.Add(function);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Function,
                            blockHolder.functionContents.Count - 1));
                    }
                    else if (content is RenpyOneLinePython)
                    {
                        var function = (RenpyOneLinePython) content;
                        blockHolder.onelinePythonContents.Add(function);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.OneLinePython,
                            blockHolder.onelinePythonContents.Count - 1));
                    }
                    else if (content is RenpyInlinePython)
                    {
                        var function = (RenpyInlinePython) content;
                        blockHolder.inlinePythonContents.Add(function);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.InlinePython,
                            blockHolder.inlinePythonContents.Count - 1));
                    }
                    else if (content is RenpyLabelEntryPoint)
                    {
                        var entryPoint = (RenpyLabelEntryPoint) content;
                        blockHolder.entryPoints.Add(entryPoint);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.LabelEntryPoint,
                            blockHolder.entryPoints.Count - 1));
                    }
                    else if (content is RenpyNestedLabel)
                    {
                        var entryPoint = (RenpyNestedLabel) content;
                        GenerateNestedLabelInstructions(entryPoint, contents, blockHolder);
                    }
                    else if (content is RenpyGoTo)
                    {
                        var gotoItem = (RenpyGoTo) content;
                        blockHolder.gotoContents.Add(gotoItem);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Goto,
                            blockHolder.gotoContents.Count - 1));
                    }
                    else if (content is RenpyReturn)
                    {
                        // Return and NOP have no payload, so their descriptors use index 0.
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Return, 0));
                    }
                    else if (content is RenpyIfElse)
                    {
                        var ifElse = (RenpyIfElse) content;
                        // If/elif/else is lowered into conditional and unconditional jumps by
                        // GenerateIfElseInstructions rather than stored as a single line.
                        GenerateIfElseInstructions(ifElse, contents, blockHolder);

                    }
                    else if (content is RenpyGoToLine)
                    {
                        // Already-flat jump lines are stored as they are, keeping their existing
                        // target. This lets a block that was already compiled be serialized again.
                        var gotoLine = (RenpyGoToLine) content;
                        blockHolder.gotoLineContents.Add(gotoLine);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.GotoLine,
                            blockHolder.gotoLineContents.Count - 1));
                    }
                    else if (content is RenpyGoToLineUnless)
                    {
                        var gotoLineUnless = (RenpyGoToLineUnless) content;
                        blockHolder.gotoLineUnlessContents.Add(gotoLineUnless);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.GotoLineUnless,
                            blockHolder.gotoLineUnlessContents.Count - 1));
                    }
                    else if (content is RenPyParser.Transforms.RenpyImmediateTransform)
                    {
                        var immediate = (RenPyParser.Transforms.RenpyImmediateTransform) content;
                        blockHolder.immediateTransforms.Add(immediate);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Immediate,
                            blockHolder.immediateTransforms.Count - 1));
                    }
                    else if (content is RenPyParser.Transforms.RenpyEasedTransform)
                    {
                        var ease = (RenPyParser.Transforms.RenpyEasedTransform) content;
                        blockHolder.easedTransforms.Add(ease);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Ease,
                            blockHolder.easedTransforms.Count - 1));
                    }
                    else if (content is RenpyPause)
                    {
                        var pause = (RenpyPause) content;
                        blockHolder.pauses.Add(pause);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Pause, blockHolder.pauses.Count - 1));
                    }
                    else if (content is RenpyTime)
                    {
                        var time = (RenpyTime) content;
                        blockHolder.times.Add(time);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Time, blockHolder.times.Count - 1));
                    }
                    else if (content is RenpySize)
                    {
                        var size = (RenpySize) content;
                        blockHolder.sizes.Add(size);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Size, blockHolder.sizes.Count - 1));
                    }
                    else if (content is RenpyLoadImage)
                    {
                        var loadImage = (RenpyLoadImage) content;
                        blockHolder.images.Add(loadImage);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.LoadImage, blockHolder.images.Count - 1));
                    }
                    else if (content is RenpyNOP)
                    {
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.NOP, 0));
                    }
                    else if (content is RenpyParallel)
                    {
                        var parallelLine = (RenpyParallel) content;
                        // Parallel sections become a fork followed by their body; see
                        // GenerateParallelInstructions.
                        GenerateParallelInstructions(parallelLine, contents, blockHolder);
                    }
                    else if (content is RenpyChoiceSet)
                    {
                        var choice = (RenpyChoiceSet) content;
                        // choiceIndex is this set's position among the choice sets in the current
                        // list, and nChoices is their total. The first set also emits the
                        // random-range setup.
                        GenerateChoiceInstructions(choice, nChoices, choiceIndex, contents,
                            blockHolder);

                        choiceIndex++;
                    }
                    else if (content is RenpyMenu)
                    {
                        var menu = (RenpyMenu) content;
                        // Menus become a jump over the choice bodies, the prompt, and a menu-input
                        // line; see GenerateMenuInstructions.
                        GenerateMenuInstructions(menu, contents, blockHolder);
                    }
                    else if (content is RenpyMenuInput)
                    {
                        var input = (RenpyMenuInput) content;
                        blockHolder.menuInputContents.Add(input);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.MenuInput,
                            blockHolder.menuInputContents.Count - 1));
                    }
                    else if (content is RenpyForkGoToLine)
                    {
                        var gotoLine = (RenpyForkGoToLine) content;
                        blockHolder.forkGotoLineContents.Add(gotoLine);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.ForkGotoLine,
                            blockHolder.forkGotoLineContents.Count - 1));
                    }
                    else if (content is RenpySetRandomRange)
                    {
                        var rand = (RenpySetRandomRange) content;
                        blockHolder.setRandomRanges.Add(rand);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.SetRandRange,
                            blockHolder.setRandomRanges.Count - 1));
                    }
                    else if (content is RenpyStandardProxyLib.Text)
                    {
                        var line = (RenpyStandardProxyLib.Text) content;
                        blockHolder.texts.Add(line);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Text, blockHolder.texts.Count - 1));
                    }
                    else if (content is RenpyStandardProxyLib.Expression)
                    {
                        var line = (RenpyStandardProxyLib.Expression) content;
                        blockHolder.expressions.Add(line);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Expression,
                            blockHolder.expressions.Count - 1));
                    }
                    else if (content is RenpyStandardProxyLib.WaitForScreen)
                    {
                        var line = (RenpyStandardProxyLib.WaitForScreen) content;
                        blockHolder.waitForScreen.Add(line);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.WaitForScreen,
                            blockHolder.waitForScreen.Count - 1));
                    }
                    else if (content is RenpyStandardProxyLib.WindowAuto)
                    {
                        var line = (RenpyStandardProxyLib.WindowAuto) content;
                        blockHolder.windowAuto.Add(line);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.WindowAuto,
                            blockHolder.windowAuto.Count - 1));
                    }
                    else if (content is RenpyGoToLineTimeout)
                    {
                        var gotoLineTimeout = (RenpyGoToLineTimeout) content;
                        blockHolder.gotoLineTimeoutContents.Add(gotoLineTimeout);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.GotoLineTimeout,
                            blockHolder.gotoLineTimeoutContents.Count - 1));
                    }
                    else if (content is RenpyUnlock)
                    {
                        var unlock = (RenpyUnlock) content;
                        blockHolder.unlocks.Add(unlock);
                        blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                            RenpyBlockLineDescriptor.Type.Unlock, blockHolder.unlocks.Count - 1));
                    }
                }
            }

            // Closes the main-body guard. It points at a NOP appended after the body, so the jump
            // always lands on a valid line. In the trace On("hide") then one dialogue from
            // position 0, the result is: 0 skip-unless onhide→2, 1 handler line, 2 NOP, 3
            // skip-unless main→5, 4 dialogue, 5 NOP.
            if (hasOnInstructions && jumpOverOnHops != null)
            {
                jumpOverOnHops.targetLine = blockHolder.contents.Count;
                blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                    RenpyBlockLineDescriptor.Type.NOP, 0));
            }
        }

        /// <summary>
        /// Lowers one random choice set. Each set runs only when the random value matches its
        /// position, so among N sets in a list one is selected per pass.
        /// </summary>
        private void GenerateChoiceInstructions(RenpyChoiceSet choice, int choiceCount,
            int choiceIndex, List<Line> contents, RenpyBlockholder blockHolder)
        {
            // Only the first set emits the range instruction, sized by the total count. Later sets
            // in the same list test the same value.
            if (choiceIndex == 0)
            {
                var rand = new RenpySetRandomRange(choiceCount);
                blockHolder.setRandomRanges.Add(rand);
                blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                    RenpyBlockLineDescriptor.Type.SetRandRange,
                    blockHolder.setRandomRanges.Count - 1));
            }

            // Skips this set unless the value equals its index. For two sets from position 0: 0
            // SetRandRange(2), 1 unless randrangevalue == 0 →3, 2 body, 3 NOP, then the second set
            // tests == 1.
            var jumpOverSet = new RenpyGoToLineUnless(
                CleanRawConditional(string.Format("{0} == {1}", "randrangevalue",
                    choiceIndex)), -1);
            blockHolder.gotoLineUnlessContents.Add(jumpOverSet);
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                RenpyBlockLineDescriptor.Type.GotoLineUnless,
                blockHolder.gotoLineUnlessContents.Count - 1));
            // The set's own lines are compiled recursively at the current position, so any jumps
            // inside them stay absolute.
            ProcessContents(choice.Contents, blockHolder);
            // The skip lands on the NOP appended right after the body.
            jumpOverSet.targetLine = blockHolder.contents.Count;
            blockHolder.contents.Add(
                new RenpyBlockLineDescriptor(RenpyBlockLineDescriptor.Type.NOP, 0));
        }

        /// <summary>
        /// Lowers a menu into this layout: a jump to the prompt, each choice body ending in a jump
        /// to the exit, the optional prompt dialogue, one menu-input line listing the body start
        /// positions, and an exit NOP.
        /// </summary>
        private void GenerateMenuInstructions(RenpyMenu menu, List<Line> contents,
            RenpyBlockholder blockHolder)
        {
            // This jump is placed after every choice body. Its target is set at the end to the
            // closing NOP, so finishing any choice leaves the menu.
            var jumpBeforeChoices = new RenpyGoToLine(-1);
            var gotoLineChoiceIndex = blockHolder.gotoLineContents.Count;
            blockHolder.gotoLineContents.Add(jumpBeforeChoices);

            // Entered first, this jump skips all choice bodies and lands on the prompt and input
            // section.
            var jumpTarget = new RenpyGoToLine(-1);
            var gotoJumpTargetIndex = blockHolder.gotoLineContents.Count;
            blockHolder.gotoLineContents.Add(jumpTarget);

            // The menu's first instruction uses the payload index recorded for jumpTarget. Both
            // jump objects are registered before any body is compiled, so their payload indices
            // are fixed.
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                RenpyBlockLineDescriptor.Type.GotoLine, gotoJumpTargetIndex));

            //generate the choices themselves
            var menuChoiceTargetIndices = new int[menu.Contents.Count];
            // Trace with two one-line choices from position 0: 0 goto 5, 1 body A, 2 goto exit, 3
            // body B, 4 goto exit, 5 menu input with targets [1, 3], 6 NOP exit.
            for (var i = 0; i < menu.Contents.Count; i++)
            {
                // Records where this choice's body starts. The menu input later jumps here when
                // the choice is picked.
                menuChoiceTargetIndices[i] = blockHolder.contents.Count;

                var entry = menu.Contents[i];
                ProcessContents(entry.Contents, blockHolder);

                blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                    RenpyBlockLineDescriptor.Type.GotoLine, gotoLineChoiceIndex));
            }

            // The opening jump lands here, just after the last choice body.
            jumpTarget.targetLine = blockHolder.contents.Count;

            var writeDialog = menu.dialogueLine != null;
            if (writeDialog)
            {
                // The prompt is compiled as an ordinary dialogue line with SkipWait set, so the
                // menu input follows it directly.
                menu.dialogueLine.SkipWait = true;
                var parsedContents = new List<Line>();
                parsedContents.Add(menu.dialogueLine);
                ProcessContents(parsedContents, blockHolder);
            }

            var inputs = new List<RenpyMenuInputEntry>();
            // Entries keep the menu's order. Each carries its text, interpolation flag, condition
            // and recorded body start.
            for (var i = 0; i < menu.Contents.Count; i++)
            {
                var result = menu.Contents[i];

                inputs.Add(new RenpyMenuInputEntry(result.TextID, result.ToInterpolate,
                    result.condition, menuChoiceTargetIndices[i]));
            }

            // The last argument is true only when there is no prompt dialogue.
            var menuInput = new RenpyMenuInput(blockHolder.label, inputs, !writeDialog);
            blockHolder.menuInputContents.Add(menuInput);
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                RenpyBlockLineDescriptor.Type.MenuInput,
                blockHolder.menuInputContents.Count - 1));

            // The closing NOP is the exit target reached from the end of every choice body.
            jumpBeforeChoices.targetLine = blockHolder.contents.Count;
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(RenpyBlockLineDescriptor.Type.NOP,
                0));
        }

        /// <summary>
        /// Lowers a parallel section into a fork, the section's body, and a Return. The fork's
        /// target is set to the position just past that Return.
        /// </summary>
        private void GenerateParallelInstructions(RenpyParallel parallel, List<Line> contents,
            RenpyBlockholder blockHolder)
        {
            // Created with target -1 and patched after the body length is known.
            var startParallelFork = new RenpyForkGoToLine(-1, true);
            blockHolder.forkGotoLineContents.Add(startParallelFork);
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                RenpyBlockLineDescriptor.Type.ForkGotoLine,
                blockHolder.forkGotoLineContents.Count - 1));

            ProcessContents(parallel.Contents, blockHolder);

            var returnInstruction = new RenpyReturn();
            // Ends the parallel body with a Return descriptor, which resolves to the shared return
            // instance on load.
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                RenpyBlockLineDescriptor.Type.Return, 0));

            // No closing NOP is added here, so the target is the index of whatever instruction the
            // enclosing code appends next.
            startParallelFork.targetLine = blockHolder.contents.Count;
        }


        /// <summary>
        /// Lowers a nested label into an entry-point line followed by its body. When the label is a
        /// repeating loop inside an image block and is followed by a time line, it also adds a
        /// timed exit from that loop.
        /// </summary>
        private void GenerateNestedLabelInstructions(RenpyNestedLabel nestedLabel,
            List<Line> contents, RenpyBlockholder blockHolder)
        {
            // Enumerable.Last requires the label to have at least one line.
            var lastLine = nestedLabel.Contents.Last();
            var isRepeatLoop = lastLine is RenpyRepeat;

            var isInBlock = nestedLabel.Parent is RenpyImageBlock;
            var isLastLabel = nestedLabel.Parent.Contents.Last() == nestedLabel;

            // A timed loop needs all three conditions: the body ends with a repeat, the parent is
            // an image block, and another line follows this label in the parent.
            var isImageBlock = isRepeatLoop && isInBlock && !isLastLabel;

            //get the wait time from the parent
            bool foundWaitTime = false;
            float waitTime = 0.0f;

            // Reads the wait time from the parent line directly after this label, if that line is
            // a RenpyTime.
            if (isImageBlock)
            {
                var parentIndex = nestedLabel.Parent.Contents.IndexOf(nestedLabel);
                if (parentIndex >= 0 && parentIndex < nestedLabel.Parent.Contents.Count - 1)
                {
                    var waitInstruction = nestedLabel.Parent.Contents[parentIndex + 1];
                    RenpyTime waitTimeInstruction;
                    if ((waitTimeInstruction = waitInstruction as RenpyTime) != null)
                    {
                        // Applies the time line with a null argument only to read its UntilElapsed
                        // value.
                        waitTimeInstruction.Apply(null);
                        waitTime = waitTimeInstruction.UntilElapsed;
                        foundWaitTime = true;
                    }
                }
            }

            bool noStopCps = isImageBlock && foundWaitTime;

            // The recorded start index is the position of this entry-point line itself, which
            // OnAfterDeserialize registers under the nested label.
            var entryPoint = new RenpyLabelEntryPoint(nestedLabel.Line, nestedLabel.Parent.Label,
                nestedLabel.Label, blockHolder.contents.Count, nestedLabel.Parameters);
            blockHolder.entryPoints.Add(entryPoint);
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                RenpyBlockLineDescriptor.Type.LabelEntryPoint,
                blockHolder.entryPoints.Count - 1));

            ProcessContents(nestedLabel.Contents, blockHolder);

            if (noStopCps)
            {
                // Trace: entry point at 10, body from 11 ending in the repeat's GotoLine(11) at
                // 13. The timeout is inserted at 13, the backward jump moves to 14, and the
                // timeout targets a new NOP at 15.
                var gotoLineTimeout = new RenpyGoToLineTimeout(-1, waitTime);
                blockHolder.gotoLineTimeoutContents.Add(gotoLineTimeout);
                // Inserted before the last descriptor the body emitted. When the body had no
                // on-handlers, that descriptor is the repeat's backward jump, so the timeout is
                // checked on every pass before looping.
                blockHolder.contents.Insert(blockHolder.contents.Count - 1,
                    new RenpyBlockLineDescriptor(RenpyBlockLineDescriptor.Type.GotoLineTimeout,
                        blockHolder.gotoLineTimeoutContents.Count - 1));

                // Set after the insert, so it accounts for the shifted backward jump and points at
                // the NOP that follows the loop.
                gotoLineTimeout.targetLine = blockHolder.contents.Count;
                blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                    RenpyBlockLineDescriptor.Type.NOP, 0));
            }
        }

        /// <summary>
        /// Lowers one on-handler: a skip-unless test on showop, the handler's lines, and a NOP that
        /// the skip targets.
        /// </summary>
        private void GenerateOnInstructions(RenpyParser.RenpyParser.RenpyOn on,
            List<Line> contents, RenpyBlockholder blockHolder)
        {
            // The compared value is "on" concatenated with the handler's label. For example, label
            // "hide" gives showop == "onhide".
            var skipOn = new RenpyGoToLineUnless(CleanRawConditional("showop == \"on" + on.Label + "\""), -1);
            blockHolder.gotoLineUnlessContents.Add(skipOn);
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                RenpyBlockLineDescriptor.Type.GotoLineUnless,
                blockHolder.gotoLineUnlessContents.Count - 1));

            ProcessContents(on.Contents, blockHolder);

            // Set after the body is compiled, so the skip lands on the NOP just past the handler.
            skipOn.targetLine = blockHolder.contents.Count;

            blockHolder.contents.Add(new RenpyBlockLineDescriptor(RenpyBlockLineDescriptor.Type.NOP,
                0));
        }

        /// <summary>
        /// Lowers an if/elif/else chain. Each if or elif tests its condition, skips its branch when
        /// false, and otherwise runs the branch and jumps to one shared end NOP. An else branch is
        /// emitted without a test.
        /// </summary>
        private void GenerateIfElseInstructions(RenpyIfElse ifelse, List<Line> contents,
            RenpyBlockholder blockHolder)
        {
            // One shared end jump is registered before any branch. Every branch's closing GotoLine
            // uses its payload index, so all of them get the final target set at the end.
            var jumpToEndOfBlock = new RenpyGoToLine(-1);
            var jumpToEndOfBlockIndex = blockHolder.gotoLineContents.Count;
            blockHolder.gotoLineContents.Add(jumpToEndOfBlock);

            foreach (Conditional conditional in ifelse.Contents)
            {
                // Trace for "if a / elif b / else" from position 0: 0 unless a→3, 1 A, 2 goto end,
                // 3 unless b→6, 4 B, 5 goto end, 6 C, 7 NOP end.
                if (conditional is RenpyParser.Conditional.If ||
                    conditional is RenpyParser.Conditional.ElseIf)
                {
                    // The branch tag is cleaned into a bare expression. For example, "elif b:"
                    // becomes "b".
                    var jumpPastBlockIfFalse =
                        new RenpyGoToLineUnless(CleanRawConditional(conditional.Tag), -1);
                    blockHolder.gotoLineUnlessContents.Add(jumpPastBlockIfFalse);
                    blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                        RenpyBlockLineDescriptor.Type.GotoLineUnless,
                        blockHolder.gotoLineUnlessContents.Count - 1));

                    ProcessContents(conditional.Contents, blockHolder);

                    // jump to end after this block
                    blockHolder.contents.Add(new RenpyBlockLineDescriptor(
                        RenpyBlockLineDescriptor.Type.GotoLine, jumpToEndOfBlockIndex));

                    // A false test lands just after this branch's closing jump, which is the next
                    // branch's test or the else body.
                    jumpPastBlockIfFalse.targetLine = blockHolder.contents.Count;
                }
                else
                {
                    // An else has no test. Its lines run when every earlier test has failed and
                    // execution falls through to them.
                    ProcessContents(conditional.Contents, blockHolder);
                }
            }

            // All branch-ending jumps land on this NOP, past the whole chain.
            jumpToEndOfBlock.targetLine = blockHolder.contents.Count;
            blockHolder.contents.Add(new RenpyBlockLineDescriptor(RenpyBlockLineDescriptor.Type.NOP,
                0));
        }

        /// <summary>
        /// Turns a tag such as "if x &gt; 1:" into "x &gt; 1". Input that does not start with
        /// if/elif plus whitespace, such as showop == "main", is returned unchanged.
        /// </summary>
        private string CleanRawConditional(string rawTag)
        {
            string rawCondition;
            var match = conditionalLabelRegex.Match(rawTag);
            if (match.Success)
            {
                // Remove leading "if"/"elif" keyword and any trailing colon to avoid syntax errors.
                rawCondition = match.Groups[1].Value;
            }
            else
            {
                // With no match, the text is already treated as the bare expression.
                rawCondition = rawTag;
            }

            return rawCondition;
        }
    }
}
