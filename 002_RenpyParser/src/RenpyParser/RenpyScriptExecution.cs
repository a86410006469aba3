/***
*** RenpyScriptExecution
*** -------
*** Performs the running of RenPy game code
***
**/

using RenPyParser.VGPrompter.DataHolders;
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleExpressionEngine;
using UnityEngine;
using UnityPS;
using UnityEngine.UI;


using RenPyParser.Images;
using RenPyParser.Screens.Invert;
using RenPyParser.Screens.Tear;
using RenPyParser.Sprites;
using RenPyParser.Transforms;
using RenpyParser.ProxyLib;
using static RenpyStandardProxyLib;
using UnityEngine.Events;
using static UnlockSystem;


using Expression = RenpyStandardProxyLib.Expression;

namespace RenpyParser
{
	/// <summary>
	/// Runs a parsed script as coroutines. StartExecution starts RunCoroutine, which calls RunNext
	/// over and over; RunNext takes lines from the execution context's callstack and dispatches on
	/// each line's type. Lines that change the display (show, hide, scene, displayables and waiting
	/// expressions) collect in the context's transitionQueue. They stay there until a with, pause,
	/// menu, dialogue line, return, label change or block end flushes them through HandleWith,
	/// which calls RunShowInstruction, RunHideInstruction and the scene handling. Those start ATL
	/// blocks on each target's BlockRunner, which was handed RunCoroutine in the constructor. Host
	/// behaviour comes from the hooks stored by SetCallbacks, so they must be set before execution
	/// starts.
	/// </summary>
	public class RenpyScriptExecution
	{
		/// <summary>
		/// Tells BlockRunner.StartBlock whether a started ATL block came from an image definition
		/// or from a transform.
		/// </summary>
		public enum ATLBlockType { Image, Transform };

		/// <summary>
		/// RunCoroutine tests this only between RunNext calls, and RunNext returns only when its
		/// block ends or the game returns to the launcher. So StopExecution takes effect at the
		/// next block boundary, not at the next line.
		/// </summary>
		public bool Executing { get; private set; }

		#region Member Variables

		#region Private
		/// <summary>
		/// Set by RunNext each time it fetches a line. When forked coroutines run, this holds
		/// whichever coroutine fetched most recently. GetContext and RunHandleWithNone read these
		/// two fields.
		/// </summary>
		private RenpyExecutionContext m_CurrentlyExecutingExecutionContext;
		private int m_CurrentlyExecutingExecutionDepth;
		/// <summary>
		/// The root context used by Jump, Run, PostLoad, Rewind and RunScriptLine; SetContext
		/// replaces it.
		/// </summary>
		private RenpyExecutionContext _executionContext;
		/// <summary>
		/// Label of the block left by the last non-call goto. A return from the active label that
		/// empties the callstack reports this label to the host.
		/// </summary>
		private string m_PreviousLabel = null;

		#region Callbacks
		/// <summary>
		/// Host hooks. Only OnReturn and OnReference are tested for null before use; the
		/// enumerators returned by OnWindowAuto, OnWindow and OnOneLinePython are null-checked
		/// before they are yielded.
		/// </summary>
		private Func<DialogueLine, IEnumerator> OnLine;
		private Func<string, List<RenpyMenuInputEntry>, bool, IEnumerator> OnMenuInput;
		private Func<RenpyMenuInputEntry> GetMenuInputSelection;

		private Action<Show> OnShow;
		private Action<Hide> OnHide;

		private Func<bool, string, IEnumerator> OnWindowAuto;

		private Action<Scene> OnScene;
		private Func<Window, IEnumerator> OnWindow;
        private Action<Play> OnPlay;
        private Action<Stop> OnStop;
		private Func<Queue, IEnumerator> OnQueue;

		private Func<Function, ITransformable, IEnumerator> OnFunction;
		private Func<OneLinePython, IEnumerator> OnOneLinePython;
		private Func<InLinePython, IEnumerator> OnInlinePython;

        private Func<IEnumerator> OnReturn;
		private Func<Reference, IEnumerator> OnReference;
		private Func<string, ActiveImage> OnFetchImage;
		private Func<string, Layer> OnFetchLayer;
        private Func<string, bool> OnLabelChangeQuery;
        private Func<CoroutineID, string, IEnumerator> OnLabel;

		private Action<Unlock, IUnlockDataProvider> OnUnlock;
		#endregion

		/// <summary>
		/// One provider is reused for every unlock; RunNext points it at the current context just
		/// before each OnUnlock call.
		/// </summary>
		private RenpyContextDataProvider m_ContextUnlockData;

		#region Show/Transform Execution
        /// <summary>
        /// PostLoad jumps to this label. A return from a block with this label skips
        /// PopLocalContext.
        /// </summary>
        public const string k_AfterLoad = "after_load";
		/// <summary>
		/// Context variable holding the time an ATL block started. The timeout goto compares
		/// Time.time against it.
		/// </summary>
		public const string k_CurrentBlockStartTime = "blockstarttime";

        /// <summary>
        /// Shared buffer that is overwritten on every string-call show and then stored under
        /// k_ShowString.
        /// </summary>
        private static DataValue s_ReusableShowString = default;

        /// <summary>
        /// The DataValues below are written under k_ShowOp into the variables passed to ATL blocks.
        /// They mark which phase is being started: main, onshow, onreplace or onhide.
        /// ShouldRunImageOnBlock compares against them with Equals.
        /// </summary>
        public const string k_MainBlock = "main";
        private static readonly DataValue k_ResuableMainBlock = new DataValue(k_MainBlock);
        public const string k_OnShow = "onshow";
        private static readonly DataValue k_ReusableShow = new DataValue(k_OnShow);
        public const string k_OnHide = "onhide";
        private static readonly DataValue k_ReusableHide = new DataValue(k_OnHide);
        public const string k_OnReplace = "onreplace";
        private static readonly DataValue k_ReusableReplace = new DataValue(k_OnReplace);
        public const string k_ShowOp = "showop";
        public const string k_ShowString = "showstr";
        /// <summary>
        /// Transform label used when a layer show names no transform of its own.
        /// </summary>
        public const string k_ResetLayer = "resetlayer";

        /// <summary>
        /// Reused Hide whose Name is overwritten before each end-of-block cull in RunNext.
        /// </summary>
        private static readonly Hide k_ReusableHideInstance = new Hide("", false);
        /// <summary>
        /// Cleared and refilled by every show and hide, then passed as newExecutionVariables.
        /// RunShowInstruction changes the k_ShowOp entry between its first and second round of
        /// block starts, so the order of those steps matters.
        /// </summary>
        private readonly Dictionary<string, DataValue> m_ScratchNewContextExecutionVariables = new Dictionary<string, DataValue>();
		
		/// <summary>
		/// Layer names left visible by HideLayerExcept while a with transition plays on the wipe
		/// image.
		/// </summary>
		private readonly string[] HideExcept = new string[] { "transitions", "scratch" };

		#endregion

		#endregion  // #region Private
		#endregion  // #region Member Variables

		#region Constructor

		/// <summary>
		/// Only stores the root context. No coroutine starts until Run or PostLoad.
		/// </summary>
		public RenpyScriptExecution(RenpyExecutionContext executionContext)
		{
            _executionContext = executionContext;
            m_ContextUnlockData = new RenpyContextDataProvider();

			// Hands RunCoroutine to BlockRunner so ATL blocks can run their lines through this
			// same interpreter.
			BlockRunner.Init(RunCoroutine);
		}

		/// <summary>
		/// Swaps the root context without starting or stopping any coroutine.
		/// </summary>
		public void SetContext(RenpyExecutionContext executionContext)
		{
            _executionContext = executionContext;
        }

        /// <summary>
        /// Stores every hook. The last three parameters default to null, and of those only OnReturn
        /// and OnReference are null-tested where they are called.
        /// </summary>
        public void SetCallbacks(
			Func<DialogueLine, IEnumerator> OnLine,
			Func<string, List<RenpyMenuInputEntry>, bool, IEnumerator> OnMenuInput,
			Func<RenpyMenuInputEntry> GetMenuInputSelection,
			Action<Show> OnShow,
			Action<Hide> OnHide,
			Func<Window, IEnumerator> OnWindow,
			Func<bool, string, IEnumerator> OnWindowAuto,
			Action<Scene> OnScene,
            Action<Play> OnPlay,
            Action<Stop> OnStop,
			Func<Queue, IEnumerator> OnQueue,

			Func<Function, ITransformable, IEnumerator> OnFunction,
			Func<OneLinePython, IEnumerator> OnOneLinePython,
			Func<InLinePython, IEnumerator> OnInlinePython,

			Func<string, ActiveImage> OnFetchImage,
			Func<string, Layer> OnFetchLayer,
            Func<string, bool> OnLabelChangeQuery,
            Func<CoroutineID, string, IEnumerator> OnLabel,
            Func<IEnumerator> OnReturn = null,
			Action<Unlock, IUnlockDataProvider> OnUnlock = null,
			Func<Reference, IEnumerator> OnReference = null
		)
		{
			this.OnLine = OnLine;
			this.OnMenuInput = OnMenuInput;
			this.GetMenuInputSelection = GetMenuInputSelection;

			this.OnShow = OnShow;
			this.OnHide = OnHide;

			this.OnWindow = OnWindow;
			this.OnWindowAuto = OnWindowAuto;

			this.OnScene = OnScene;
            this.OnPlay = OnPlay;
            this.OnStop = OnStop;
			this.OnQueue = OnQueue;

			this.OnFunction = OnFunction;
			this.OnOneLinePython = OnOneLinePython;
			this.OnInlinePython = OnInlinePython;

            this.OnReturn = OnReturn;
			this.OnReference = OnReference;
			this.OnFetchImage = OnFetchImage;
			this.OnFetchLayer = OnFetchLayer;

			this.OnUnlock = OnUnlock;
            this.OnLabelChangeQuery = OnLabelChangeQuery;
            this.OnLabel = OnLabel;
		}

		#endregion // #region Constructor

		#region Operational Functions

		public void JumpToHead()
		{
			// Moves the current callstack frame back to its first line.
			_executionContext.callstack.GotoLine(0);
		}

		/// <summary>
		/// When performAfterLoad is true, the after_load label is pushed first, so it runs before
		/// the rest of the restored callstack.
		/// </summary>
		public void PostLoad(bool performAfterLoad)
		{
			if (performAfterLoad)
			{
				_executionContext.Jump(k_AfterLoad);
			}
			StartExecution();
		}

		/// <summary>
		/// Sets Executing but starts no coroutine, unlike Run and PostLoad; an already running loop
		/// picks up the new label.
		/// </summary>
		public void Jump(string label)
		{
			_executionContext.Jump(label);
			Executing = true;
		}

		/// <summary>
		/// Resolves the label onto the root context, refreshes the tear and invert screens'
		/// dependencies, then starts the root coroutine.
		/// </summary>
		public void Run(string label)
		{
            _executionContext.Jump(label);
			
			RenpyScreenManager.Instance.GetScreen<RenpyTearScreenUI>(RenpyScreenID.TearScreen).SetDependencies();
			RenpyScreenManager.Instance.GetScreen<RenpyInvertScreenUI>(RenpyScreenID.InvertScreen).SetDependencies();

			// Only for this label, an overlay canvas prefab is loaded from resources and
			// instantiated if it exists.
			if (label == "sm1")
			{
				GameObject prefab = Renpy.Resources.Load<GameObject>("overlaycanvas");

				if (prefab != null)
				{
					GameObject.Instantiate(prefab, Vector3.zero, Quaternion.identity);
				}
			} 

            StartExecution();
        }

		/// <summary>
		/// Unwinds the callstack to the given label and drops local variables. Execution is not
		/// restarted.
		/// </summary>
		public void PopToLabel(string label)
		{
            _executionContext.callstack.PopToLabel(label);
            _executionContext.ClearLocalVariables();
        }

		public void StopExecution()
		{
			Executing = false;
        }

		public void Rewind()
		{
			// Only the top frame is rewound; an empty callstack makes this a no-op.
			if (_executionContext.callstack.callstack.Count > 0)
			{
				_executionContext.callstack.callstack.Peek().Rewind();
			}
		}

		/// <summary>
		/// The root coroutine runs at depth 0 and is flagged for destruction on load and for
		/// stopping on revert.
		/// </summary>
		private void StartExecution()
		{
			Executing = true;
			CoroutineID coroutineTag = CoroutineManager.AllocateCoroutine(CoroutineFlags.OnComponentDestroyOnLoad | CoroutineFlags.StopOnRevert);
			IEnumerator coroutine = RunCoroutine(_executionContext, 0, coroutineTag, false);
			CoroutineManager.StartCoroutine(coroutineTag, coroutine);
		}

		#endregion // #region Operational Functions

		#region Runtime Execution

		/// <summary>
		/// Each pass runs one RunNext to the end of its current block. The loop stops when
		/// Executing is false, the callstack has finished or a return to the launcher is requested.
		/// Reaching the end at depth 0 triggers a warning, because the root is expected to leave
		/// through a return. The coroutine id is then unregistered.
		/// </summary>
		private IEnumerator RunCoroutine(RenpyExecutionContext executionContext, int executionDepth, CoroutineID coroutineId, bool unpausable)
        {
            while (Executing && (!executionContext.callstack.HasFinished() && !RenpyMainBase.ShouldReturnToLauncher))
			{
                yield return RunNext(executionContext, executionDepth, coroutineId, unpausable);
			}

            if (executionDepth == 0)
            {
                Debug.LogWarning($"unregistering coroutine {coroutineId} at execution depth 0, this might be a missing return!");
            }
            CoroutineManager.UnregisterCoroutine(coroutineId);
		}

        /// <summary>
        /// Throws if there is no target. Otherwise it starts the block one depth level below the
        /// caller, which means any end-of-block return handling is not run for ATL blocks.
        /// </summary>
        private void RunATLBlockOnNewContext(
			in (RenpyBlock block, int startLine) blockTuple,
			RenpyCallParameter[] parameters,
			in ATLBlockType type,
			RenpyExecutionContext currentContext, 
			int executionDepth,
			ITransformable transformable,
			bool isHiding = false,
			bool allowAutoFocus = false,
            bool unPausable = false,
			Dictionary<string, DataValue> newExecutionVariables = null
		)
        {
			if (transformable == null)
			{
				throw new InvalidOperationException("Starting an ATL block with no transformable");
			}

            executionDepth++;
			transformable.BlockRunner.StartBlock(type, currentContext, executionDepth, blockTuple, parameters, transformable, isHiding, allowAutoFocus, unPausable, newExecutionVariables);
		}

		/// <summary>
		/// Applies a queued image load and calls only Immediate, without waiting on Update. It
		/// throws if the callstack has no transformable or object.
		/// </summary>
		private void RenpyLoadImageImmediate(RenpyLoadImage renpyLoadImage, RenpyExecutionContext executionContext)
		{
			ITransformable transformable = executionContext.callstack.Transformable;

			if (transformable == null)
			{
				throw new InvalidOperationException("ATL operating on a callstack with no Transformable");
			}

			if (transformable.Object == null)
			{
				throw new InvalidOperationException("ATL operating on a callstack with no Transformable GameObject");
			}

			renpyLoadImage.Apply(executionContext);
			renpyLoadImage.Immediate(transformable.Object, transformable.Transform);
		}

		private IEnumerator RunNext(RenpyExecutionContext executionContext, int executionDepth, CoroutineID coroutineId, bool unpausable)
		{
			// Each pass handles exactly one line. The loop exits only through the yield break
			// statements, at block end or on a launcher return.
			while (executionContext.callstack != null)
			{
				// While a save is being processed, the coroutine waits frame by frame unless it
				// was started as unpausable.
				while (Renpy.Saves.Processing && !unpausable)
				{
					yield return null;
				}
                Line nextLine = executionContext.callstack.Next();
                m_CurrentlyExecutingExecutionContext = executionContext;
				m_CurrentlyExecutingExecutionDepth = executionDepth;

				// Display lines are only queued here, but they still fall through to the dispatch
				// below.
				if (nextLine is IDisplayable || nextLine is RenpyShow || nextLine is RenpyHide || nextLine is RenpyScene || (nextLine is Expression expr && expr.WaitInteraction))
				{
					executionContext.transitionQueue.Add(nextLine);
				}
				else if (!(nextLine is RenpyWith))
				{
					if (executionContext.transitionQueue.Count == 1 && executionContext.transitionQueue[0] is RenpyLoadImage renpyLoadImage)
					{
						RenpyLoadImageImmediate(renpyLoadImage, executionContext);
						executionContext.transitionQueue.Clear();
					}
				}

				// A null line means the block has no lines left.
				if (nextLine == null)
				{
					// Only the root context flushes pending transitions and calls OnReturn here;
					// ATL blocks at deeper levels skip both.
					if (executionDepth == 0)
					{
						if (executionContext.HasPendingTransitions)
						{
							yield return RunHandleWithNone();
						}
						if (OnReturn != null)
						{
							yield return OnReturn();
						}
					}

					// IsHiding is read before and after SetFinished. The cull below runs only when
					// finishing the block turned hiding off, that is, when a hide animation has
					// just completed.
					bool wasHiding = executionContext.callstack.Transformable.IsHiding;

					executionContext.callstack.SetFinished(true);

					if (wasHiding && !executionContext.callstack.Transformable.IsHiding) // Cull hiding objects after main block has finished
					{
						k_ReusableHideInstance.Name = executionContext.callstack.Transformable.Name;
						OnHide(k_ReusableHideInstance);
					}

					// Control returns to RunCoroutine, which now sees the callstack as finished.
					yield break;
				}

				// Non-waiting expressions run now for their side effects. If one produces a Line,
				// that line replaces nextLine and is dispatched by the branches below; otherwise
				// it reaches the empty Expression branch.
				if (nextLine is Expression evaluatedExpression && !evaluatedExpression.WaitInteraction)
				{
					DataValue value = ExpressionRuntime.Execute(evaluatedExpression.Expr, executionContext);

					if (value.IsObject<Line>())
					{
						nextLine = value.GetObjectAs<Line>();
					}
				}

				// Post-renderable lines are prepared against the block's target and registered
				// with its BlockRunner. If the line is also a transform, it runs like any other
				// transform.
				if (nextLine is IPostRenderable postRenderableLine)
				{
					ITransformable transformable = executionContext.callstack.Transformable;

					if (transformable == null)
					{
						throw new InvalidOperationException("ATL operating on a callstack with no Transformable");
					}

					if (transformable.Object == null)
					{
						throw new InvalidOperationException("ATL operating on a callstack with no Transformable GameObject");
					}

					postRenderableLine.Prepare(transformable);

					transformable.BlockRunner.AddPostRenderable(postRenderableLine);

					if (nextLine is ITransform atl && RunTransformInstruction(atl, transformable, executionContext))
					{
						yield return atl.Update(transformable.Object, transformable.Transform);
					}
				}
				else if (nextLine is RenpyMenuInput)
				{
                    // menu statements could have clickable images in the choices
                    // at this point, all images in the menu will have "started" "onshow"
                    // let's force those transitions to completion so that images don't "pop" into being
                    if (executionContext.HasPendingTransitions)
                    {
                        yield return HandleWith(null, executionContext, executionDepth);
                    }

					RenpyMenuInput menuInput = nextLine as RenpyMenuInput;
					// An entry stays in the menu when it has no condition, or when its condition
					// evaluates true.
					var filteredEntries = new List<RenpyMenuInputEntry>(menuInput.entries.Count);

					for (int i = 0; i < menuInput.entries.Count; i++)
					{
						RenpyMenuInputEntry entry = menuInput.entries[i];

						if (entry.compiledExpression != null && entry.compiledExpression.instructions.Count > 0)
						{
							DataValue result = ExpressionRuntime.Execute(entry.compiledExpression, executionContext);

							if (!result.GetBool())
							{
								continue;
							}
						}

						filteredEntries.Add(entry);
					}
					yield return OnMenuInput(menuInput.parentLabel, filteredEntries, menuInput.hideWindow);

					// After the menu finishes, the chosen entry's target line is jumped to, unless
					// the game is quitting to main.
					if (!Renpy.ContextControl.IsQuitToMain)
					{
                        RenpyMenuInputEntry selection = GetMenuInputSelection();
						executionContext.callstack.GotoLine(selection.gotoLineTarget);
					}
				}
				else if (nextLine is IterableContainer)
				{
				}
				else if (nextLine is RenpyGoToLineUnless lineUnless)
				{
					// The jump happens when the condition is false. For example, a false condition
					// on an if-block jumps past that block; a true one falls into it.
					DataValue evaluation = ExpressionRuntime.Execute(lineUnless.CompiledExpression, executionContext);

					if (!evaluation.GetBool())
					{
						executionContext.callstack.GotoLine(lineUnless.TargetLine);
					}
				}
				else if (nextLine is RenpyForkGoToLine forkLine)
				{
					// The fork gets its own context on the same transformable, with a copy of the
					// current top frame. ParentJump picks which side jumps: when true, the parent
					// moves to TargetLine and the fork continues from the next line; when false,
					// the fork jumps instead.
					RenpyExecutionContext forkedContext = executionContext.CreateForkedExecutionContext(executionContext.callstack.Transformable);
					forkedContext.callstack.CloneLastCallstackEntry(executionContext.callstack);

					if (forkLine.ParentJump)
					{
						executionContext.callstack.GotoLine(forkLine.TargetLine);
					}
					else
					{
						forkedContext.callstack.GotoLine(forkLine.TargetLine);
					}

					CoroutineID forkedCoroutineId = CoroutineManager.AllocateCoroutine();

                    // The parent and fork coroutine ids are recorded on the target's BlockRunner.
                    // The fork then runs at depth + 1 without waiting on the parent.
                    if (forkedContext.callstack.Transformable != null)
                    {
                        forkedContext.callstack.Transformable.BlockRunner.AddForkedCoroutine(coroutineId, forkedCoroutineId);
                    }
					IEnumerator coroutine = RunCoroutine(forkedContext, executionDepth + 1, forkedCoroutineId, unpausable);
					CoroutineManager.StartCoroutine(forkedCoroutineId, coroutine);
				}
				else if (nextLine is RenpyGoToLine gotoLine)
				{
					executionContext.callstack.GotoLine(gotoLine.TargetLine);
				}
				else if (nextLine is RenpyGoToLineTimeout atlineTimeout)
				{
					// Elapsed block time is checked only when this line is reached. For example,
					// with a block start of 10.0, a timeout of 2 and Time.time of 12.5, 2.5 > 2,
					// so the jump is taken; at 11.0 execution falls through.
					if (Time.time - executionContext.GetVariableFloat(k_CurrentBlockStartTime) > atlineTimeout.timeout)
					{
						executionContext.callstack.GotoLine(atlineTimeout.TargetLine);
					}
				}
				else if (nextLine is RenpyNOP)
				{
				}
				else if (nextLine is RenpyGoTo gotoLabel)
				{
					// A plain jump records the label it leaves and pops its frame, so the target
					// replaces it. A call keeps the frame so a later return resumes here.
					string previousLabel = executionContext.callstack.callstack.Peek().GetBlock().Label;

					if (!gotoLabel.IsCall)
					{
						m_PreviousLabel = previousLabel;
						executionContext.callstack.PopBlock();
					}

					string target = gotoLabel.targetLabel;

					// With no literal label, the target comes from evaluating the goto's
					// expression as a string.
					if (string.IsNullOrEmpty(target))
					{
						target = ExpressionRuntime.Execute(gotoLabel.targetExpression, executionContext).GetString();
					}

					// These hard-coded labels start credit helpers. For the second one, execution
					// waits for the returned duration before the label is resolved.
					if (target == "credits")
					{
						BaseCreditsManager.Awaken();
					}
                    else if (target == "credits2")
                    {
                        float creditsDuration = (float)BaseCreditsManager.StartCredits();
                        yield return new WaitForSeconds(creditsDuration);
                    }

					(RenpyBlock block, int line) jumpTarget;
					// The target block is pushed first, so OnLabel and ApplyParameters work on the
					// new frame.
					if (executionContext.script.TryResolveLabel(target, out jumpTarget))
					{
						executionContext.callstack.PushBlock(jumpTarget.block, jumpTarget.line);
                        // This label waits for the credits duration and skips both the host's
                        // label-change hook and call parameters.
                        if (target == "pluscredits_start")
                        {
                            float creditsDuration = (float)CreditsStarter.StartCredits();
                            yield return new WaitForSeconds(creditsDuration);
                        }
                        else
                        {
                            // The host decides whether a label change needs its OnLabel coroutine,
                            // which this coroutine then waits for.
                            if (OnLabelChangeQuery(target))
                            {
                                CoroutineID id = CoroutineManager.AllocateCoroutine();
                                // there may be outstanding transitions in the current context, complete those first
                                // because they may reference a different context after the label change
                                if (executionContext.HasPendingTransitions)
                                {
                                    yield return HandleWith(null, executionContext, executionDepth);
                                }
                                IEnumerator coroutine = OnLabel(id, target);
                                yield return CoroutineManager.StartCoroutineEx(id, coroutine);
                            }

                            if (gotoLabel.IsCall)
                            {
                                executionContext.ApplyParameters(gotoLabel.callParameters, jumpTarget.block, jumpTarget.line);
                            }
                        }
					}
					else
					{
						// For a jump, the current frame has already been popped at this point,
						// even though the target was not found.
						Debug.LogWarning("Could not RenpyGoTo jump label: " + target);
					}
				}
				else if (nextLine is RenpyReturn)
				{
					// Pending display changes are flushed before the frame that queued them is
					// popped.
					if (executionContext.HasPendingTransitions)
					{
						yield return RunHandleWithNone();
					}

					string jumpSource = executionContext.callstack.callstack.Peek().GetBlock().Label;

					if (jumpSource != k_AfterLoad)
					{
						executionContext.PopLocalContext();
					}

					executionContext.callstack.PopBlock();

					// When the active label returns, the host is told which label is now running.
					// That is the new top frame's label, or m_PreviousLabel when the callstack is
					// empty.
					if (jumpSource == Renpy.Resources.ActiveLabel)
					{
						if (executionContext.callstack.callstack.Count == 0)
						{
                            if (OnLabelChangeQuery(m_PreviousLabel))
							{
								CoroutineID id = CoroutineManager.AllocateCoroutine();
								IEnumerator coroutine = OnLabel(id, m_PreviousLabel);
								yield return CoroutineManager.StartCoroutineEx(id, coroutine);
							}
						}
						else
						{
							string newLabel = executionContext.callstack.callstack.Peek().GetBlock().Label;

                            if (OnLabelChangeQuery(newLabel))
							{
								CoroutineID id = CoroutineManager.AllocateCoroutine();
								IEnumerator coroutine = OnLabel(id, newLabel);
								yield return CoroutineManager.StartCoroutineEx(id, coroutine);
							}
						}
					}
				}
				else if (nextLine is RenpyWith with)
				{
					// The queue is scanned for a scene so HandleWith can hide the window and flag
					// the transition as a scene transition.
					bool containsSceneTransition = false;
					List<Line> transitionQueue = executionContext.transitionQueue;
					for (int i = 0; i < transitionQueue.Count; ++i)
                    {
						if (transitionQueue[i] is RenpyScene)
                        {
                            containsSceneTransition = true;
                            break;
                        }
                    }
                    
                    yield return HandleWith(with, executionContext, executionDepth, containsSceneTransition);

					// A transition other than None is played after HandleWith has captured the
					// before image and applied the queue. The after image is rendered, the canvas
					// reference is set to 1280x720, the main camera is used and all layers except
					// HideExcept are hidden. The wipe then blends from before to after, and the
					// layers are shown again once it ends.
					if (with.WithData != "None")
					{
						yield return Renpy.OffscreenRenderer.RenderAfter();

						Renpy.Images.ToggleLayersOffscreen();

						CanvasScaler canvasScaler = RenpyScreenManager.Instance.GameUICanvas.GetComponent<CanvasScaler>();

						if (canvasScaler != null)
						{
							canvasScaler.referenceResolution = new Vector2(1280, 720);
						}

						Renpy.ContextControl.SetUserInterfaceCamera(RenpyCameraType.Main);
						Renpy.Images.HideLayerExcept(HideExcept);

						ActiveImage wipe = SetupWipeWith(executionContext, with, true, containsSceneTransition);

						if (with.Transition.Immediate(wipe.Object, wipe.Transform))
						{
							yield return with.Transition.Update(wipe.Object, wipe.Transform);
						}

						wipe.Object.SetActive(false);

						Renpy.Images.ShowAllLayers();
					}
				}
				else if (nextLine is RenpyPause pause)
				{
                    // Queued display changes are applied first, so they appear before the wait
                    // starts.
                    if (executionContext.HasPendingTransitions)
                    {
                        yield return HandleWith(null, executionContext, executionDepth);
                    }

					pause.Apply(executionContext);

					yield return pause.Update(null, null); // Pause doesn't need transform data
				}
				else if (nextLine is ITransform atl && !(nextLine is RenpyLoadImage))
				{
					ITransformable transformable = executionContext.callstack.Transformable;

					// Update is only waited on when RunTransformInstruction reports that the
					// transform needs more than one frame.
					if (RunTransformInstruction(atl, transformable, executionContext))
					{
						yield return atl.Update(transformable.Object, transformable.Transform);
					}
				}
				else if (nextLine is IApply applyLine)
				{
					applyLine.Apply(executionContext);
				}
				else if (nextLine is WaitForScreen waitScreen)
				{
					// An empty screen name waits until no screen at all is showing. Otherwise the
					// screen id is resolved once and the wait lasts until that screen closes.
					if (string.IsNullOrEmpty(waitScreen.screen))
					{
						yield return new WaitUntil(() =>
						{
							return !RenpyScreenManager.Instance.IsAnyScreenShowing();
						});
					}
					else
					{
						RenpyScreenID screenID = RenpyScreenManager.Instance.GetScreenIDFromString(waitScreen.screen);

						yield return new WaitUntil(() =>
						{
							return !RenpyScreenManager.Instance.IsScreenShowing(screenID);
						});
					}
				}
				else if (nextLine is WindowAuto windowAuto)
				{
					// A null enumerator from the host means nothing needs to be waited on.
					IEnumerator windowDisplay = OnWindowAuto(windowAuto.show, windowAuto.command);

					if (windowDisplay != null)
					{
						yield return windowDisplay;
					}
				}
				else if (nextLine is IWrappable wrappableLine)
				{
					// Wrappable lines are turned into script-line objects against the script, then
					// sent to the matching host hook.
					IScriptLine resolved = wrappableLine.ToWrapper(executionContext.script);

					if (resolved is DialogueLine line)
					{
                        // there may be outstanding transitions in the current context, complete those first
                        // so that images don't "pop" onscreen because HandleWith() is never called
                        if (executionContext.HasPendingTransitions)
                        {
                            yield return HandleWith(null, executionContext, executionDepth);
                        }

                        // When the speaker's character entry names an image and the line's variant
                        // differs from the image's current one, the asset is switched on the same
                        // layer. For example, image "girl" with variant "smile" becomes "girl
                        // smile", and that image's ATL block is started.
                        if (executionContext.script.Characters.Contains(line.Tag))
						{
							string imageName = executionContext.script.Characters.GetValue(line.Tag).image;
							ActiveImage image = OnFetchImage(imageName);


							if (image != null && !string.IsNullOrEmpty(line.Variant) && image.Variant != line.Variant)
							{
                                string combinedImageName = imageName + " " + line.Variant;

								image.ChangeImageAsset(combinedImageName, image.Transform.Layer);


                                var imageBlock = executionContext.script.ResolveLabel(combinedImageName);

								RunATLBlockOnNewContext(imageBlock, RenpyCallParameter.Empty, ATLBlockType.Image, executionContext, executionDepth, image, false);

							}
						}

						yield return OnLine(line);
					}
					else if (resolved is Reference refLine)
					{
						// With no hook set, the reference's own Action is invoked directly
						// instead.
						if (OnReference != null)
						{
							yield return OnReference(refLine);
						}
						else
						{
							refLine.Action.Invoke();
						}
					}
					else if (resolved is Window win)
					{
						IEnumerator button = OnWindow(win);

						if (button != null)
						{
							yield return button;
						}
					}
                    else if (resolved is Play play)
                    {
                        OnPlay(play);
                    }
                    else if (resolved is Stop stop)
                    {
                        OnStop(stop);
                    }
					else if (resolved is Queue queue)
					{
						yield return OnQueue(queue);
					}
					else if (resolved is Function func)
					{
						yield return OnFunction(func, executionContext.callstack.Transformable);
					}
					else if (resolved is OneLinePython onelinePython)
					{
						IEnumerator execution = OnOneLinePython(onelinePython);

						if (execution != null)
						{
							yield return execution;
						}
					}
					else if (resolved is InLinePython inlinePython)
					{
						yield return OnInlinePython(inlinePython);
					}
					else if (resolved is Unlock unlock)
					{
						// The shared provider is pointed at this context before the host reads
						// unlock data from it.
						m_ContextUnlockData.SetExectionContext(executionContext);
						OnUnlock(unlock, m_ContextUnlockData);
					}
				}
				else if (nextLine is Expression)
				{
				}
				else
				{
					throw new Exception($"Unknown line: {nextLine}");
				}
                // This check runs after every line, so a return to the launcher ends the block
                // without waiting for it to finish.
                if (RenpyMainBase.ShouldReturnToLauncher)
                {
                    yield break;
                }
            }
		}

		/// <summary>
		/// Apply always runs. The result is true when the caller should wait on Update: Immediate's
		/// own result, or true when there is no transformable or object.
		/// </summary>
		private static bool RunTransformInstruction(ITransform transform, ITransformable transformable, RenpyExecutionContext executionContext)
		{
			transform.Apply(executionContext);

			if (transformable == null)
			{
				return true;
			}

			if (transformable.Object == null)
			{
				return true;
			}

			return transform.Immediate(transformable.Object, transformable.Transform);
		}

		/// <summary>
		/// Applies every queued display line, with the optional transition wrapped around them.
		/// When a transition is given, the before frame is captured and the wipe is set up first.
		/// The queue is then processed in order and cleared, and afterwards the layers and UI
		/// camera switch to the offscreen target so the after frame can be rendered.
		/// </summary>
		private IEnumerator HandleWith(RenpyWith with, RenpyExecutionContext executionContext, int executionDepth, bool containsSceneTransition = false)
		{
			Renpy.OffscreenRenderer.ResizeRenderTargetsIfRequired();

			bool toggleOffscreen = false;
			List<Line> transitionQueue = executionContext.transitionQueue;

			// Scene changes first hide the dialogue window through OnWindowAuto.
			if (containsSceneTransition)
            {
                IEnumerator windowDisplay = OnWindowAuto(false, "scene");

                if (windowDisplay != null)
                {
                    yield return windowDisplay;
                }
            }

			// A real transition sets the canvas reference to ScreenHelper's size and renders the
			// before frame. The navigation screen is then hidden and the wipe is prepared, with To
			// also set to the before frame.
			if (with != null && with.WithData != "None")
			{
				CanvasScaler canvasScaler = RenpyScreenManager.Instance.GameUICanvas.GetComponent<CanvasScaler>();

				if (canvasScaler != null)
				{
					canvasScaler.referenceResolution = new Vector2(ScreenHelper.UIScalerWidth(), ScreenHelper.UIScalerHeight());
				}

				yield return Renpy.OffscreenRenderer.RenderBefore();

				RenpyScreenManager.Instance.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen).OnPerformHide();

				ActiveImage wipe = SetupWipeWith(executionContext, with, false, containsSceneTransition);

				with.Transition.Immediate(wipe.Object, wipe.Transform);
				toggleOffscreen = true;
			}

			for (int i = 0; i < transitionQueue.Count; i++)
			{
				Line transitionLine = transitionQueue[i];

				if (transitionLine is Expression expr)
				{
					// Waiting expressions are evaluated only now. Any Line they return is handled
					// like a queued line.
					DataValue value = ExpressionRuntime.Execute(expr.Expr, executionContext);

					if (value.IsObject<Line>())
					{
						transitionLine = value.GetObjectAs<Line>();
					}
				}
				
				if (transitionLine is RenpyLoadImage renpyLoadImage)
				{
					ITransformable transformable = executionContext.callstack.Transformable;

					if (transformable == null)
					{
						throw new InvalidOperationException("ATL operating on a callstack with no Transformable");
					}

					if (transformable.Object == null)
					{
						throw new InvalidOperationException("ATL operating on a callstack with no Transformable GameObject");
					}

					renpyLoadImage.Apply(executionContext);

					// Unlike the lone-load shortcut in RunNext, Update is waited on here when
					// Immediate asks for it.
					if (renpyLoadImage.Immediate(transformable.Object, transformable.Transform))
					{
						yield return renpyLoadImage.Update(transformable.Object, transformable.Transform);
					}
				}
				else if (transitionLine is IWrappable renpyTransitionCandidate)
				{
					IScriptLine resolved = renpyTransitionCandidate.ToWrapper(executionContext.script);

					if (resolved is Show renpyShow)
					{
						// This one asset name advances the lyrics helper instead of showing an
						// image.
						if (renpyShow.AssetName == "monika_credits_text")
						{
							PrecreditsLyrics.ShowNext();
						}
						else
						{
							RunShowInstruction(renpyShow, executionContext, executionDepth);
						}
					}
					else if (resolved is Hide renpyHide)
					{
						// Objects are marked as hiding only when no transition is playing.
						RunHideInstruction(renpyHide, executionContext, executionDepth, !toggleOffscreen);
					}
					else if (resolved is Scene renpyScene)
					{
						// Current images are moved to the stash before the scene, unless a
						// multiple transition is in progress.
						if (!MultipleTransition.IsProcessing)
						{
							Renpy.MoveToStash();
						}
						
						OnScene(renpyScene);
						ActiveImage image = OnFetchImage(renpyScene.Layer);
						image.Transform.Initialize(executionContext);

						// The scene image becomes the context's transformable, so later ATL lines
						// in this context act on it.
						executionContext.callstack.SetTransformable(image);

						string imageName = renpyScene.AssetName.Trim();

						var jumpTarget = executionContext.script.ResolveLabel(imageName);

						RunATLBlockOnNewContext(jumpTarget, RenpyCallParameter.Empty, ATLBlockType.Image, executionContext, executionDepth, image);
					}
				}
			}

			transitionQueue.Clear();

			// Layers and the UI camera are switched to the offscreen target, so the with branch in
			// RunNext can render the after frame.
			if (toggleOffscreen)
			{
				Renpy.Images.ToggleLayersOffscreen();
				Renpy.ContextControl.SetUserInterfaceCamera(RenpyCameraType.OffScreenRenderTarget);
			}

			// The first-display flag is set on the first flush and never again.
			if (!Renpy.ContextControl.FirstDisplayCompleted)
			{
				Renpy.ContextControl.FirstDisplayComplete();
			}
		}

		/// <summary>
		/// Layers get their transform only, with k_ResetLayer as the fallback name. An image is
		/// looked up both before and after OnShow: a missing earlier lookup means a new image,
		/// which gets a fresh transform and the onshow phase, while an existing one gets onreplace.
		/// The first round starts the transform block and then the image block with showop main.
		/// The second round, for images only, sets the phase and starts the transform block again,
		/// then the image block only if ShouldRunImageOnBlock allows it.
		/// </summary>
		public void RunShowInstruction(Show show, RenpyExecutionContext executionContext, int executionDepth)
		{
            bool hasImageBlock = executionContext.script.TryResolveLabel(show.AssetName, out (RenpyBlock block, int startLine) imageBlockJumpTarget);

            m_ScratchNewContextExecutionVariables.Clear();
            m_ScratchNewContextExecutionVariables[k_ShowOp] = k_ResuableMainBlock;
            DataValue? secondShowOp = null;

            ITransformable transformable = null;
            string transformName;

			if (show.IsLayer)
            {
                Layer layer = OnFetchLayer(show.Name);
                layer.Transform.Initialize(executionContext);

                transformable = layer;
            }
            else
            {
                ActiveImage image = OnFetchImage(show.Name);

                OnShow(show);
                ActiveImage activeImage = OnFetchImage(show.Name);

                transformable = activeImage;

                secondShowOp = k_ReusableReplace;

                if (image == null)
                {
                    secondShowOp = k_ReusableShow;

                    activeImage.Transform.Initialize(executionContext);
                }
            }

			if (show.IsStringCall)
			{
				// For a string-call show, the evaluated string is stored under showstr so the
				// started blocks can read it.
				s_ReusableShowString.SetString(ExpressionRuntime.Execute(show.StringCall, executionContext).GetString());
				executionContext.SetVariable(k_ShowString, s_ReusableShowString);
			}

            transformName = show.TransformName;

            if (string.IsNullOrEmpty(transformName) && show.IsLayer)
            {
                transformName = k_ResetLayer;
            }

            if (!string.IsNullOrEmpty(transformName) && executionContext.script.TryResolveLabel(transformName, out (RenpyBlock block, int startLine) transformBlockJumpTarget))
            {
                RunATLBlockOnNewContext(transformBlockJumpTarget, show.TransformCallParameters, ATLBlockType.Transform, executionContext, executionDepth, 
                    transformable, false, show.AllowAutoFocus, show.Unpausable, m_ScratchNewContextExecutionVariables);
            }

            if (hasImageBlock)
            {
                RunATLBlockOnNewContext(imageBlockJumpTarget, RenpyCallParameter.Empty, ATLBlockType.Image, executionContext, executionDepth,
					transformable, false, false, show.Unpausable, m_ScratchNewContextExecutionVariables);
			}

            // For example, a new image "a" with transform "left" starts left and a under main,
            // then left under onshow, then a again only if a's block has a show handler.
            if (secondShowOp.HasValue)
            {
                m_ScratchNewContextExecutionVariables[k_ShowOp] = secondShowOp.Value;
                if (!string.IsNullOrEmpty(transformName) && executionContext.script.TryResolveLabel(transformName, out transformBlockJumpTarget))
                {
                    RunATLBlockOnNewContext(transformBlockJumpTarget, show.TransformCallParameters, ATLBlockType.Transform, executionContext, executionDepth,
                        transformable, false, show.AllowAutoFocus, show.Unpausable, m_ScratchNewContextExecutionVariables);
                }

                if (hasImageBlock && ShouldRunImageOnBlock(imageBlockJumpTarget.block, secondShowOp.Value))
                {
                    RunATLBlockOnNewContext(imageBlockJumpTarget, RenpyCallParameter.Empty, ATLBlockType.Image, executionContext, executionDepth,
                        transformable, false, false, show.Unpausable, m_ScratchNewContextExecutionVariables);
                }
            }
        }

        /// <summary>
        /// Only the onshow and onreplace phases are checked; any other value returns false.
        /// </summary>
        private static bool ShouldRunImageOnBlock(RenpyBlock block, DataValue onShowOp)
        {
            // some statements and images won't have both show and replace blocks

            if (onShowOp.Equals(k_ReusableShow))
            {
                return block.HasShow;
            }
			else if (onShowOp.Equals(k_ReusableReplace))
            {
                return block.HasReplace;
            }

            return false;
        }

		public void RunHideInstruction(Hide hide, RenpyExecutionContext executionContext, int executionDepth, bool setIsHiding = true)
		{
			// Screens are hidden through the screen manager, and no ATL runs for them.
			if (hide.IsScreen)
			{
                RenpyScreenID screenID = RenpyScreenManager.Instance.GetScreenIDFromString(hide.Name);
                RenpyScreenManager.Instance.RequestHideScreen(screenID);
                return;
			}
			
			ActiveImage image = OnFetchImage(hide.Name);

			if (image == null)
			{
				Debug.LogWarning("Failed to hide non-existent image: " + hide.Name);
				return;
			}

			// The image's recorded image block and transform block are each started in the onhide
			// phase, but only when they resolve and have a hide handler. OnHide is then called at
			// once, whether or not any hide block started.
			m_ScratchNewContextExecutionVariables.Clear();
			m_ScratchNewContextExecutionVariables[k_ShowOp] = k_ReusableHide;

			if (!string.IsNullOrEmpty(image.BlockRunner.ImageBlockName) && executionContext.script.TryResolveLabel(image.BlockRunner.ImageBlockName, out (RenpyBlock block, int startLine) imageBlockJumpTarget))
			{
                if (imageBlockJumpTarget.block.HasHide)
                {
					RunATLBlockOnNewContext(imageBlockJumpTarget, RenpyCallParameter.Empty, ATLBlockType.Image, executionContext, executionDepth, image, setIsHiding, false, false, m_ScratchNewContextExecutionVariables);				
                }
			}

			if (!string.IsNullOrEmpty(image.BlockRunner.TransformBlockName) && executionContext.script.TryResolveLabel(image.BlockRunner.TransformBlockName, out (RenpyBlock block, int startLine) transformBlockJumpTarget))
			{
                if (transformBlockJumpTarget.block.HasHide)
                {
					RunATLBlockOnNewContext(transformBlockJumpTarget, image.BlockRunner.TransformBlockParameters, ATLBlockType.Transform, executionContext, executionDepth, image, setIsHiding, false, false, m_ScratchNewContextExecutionVariables);
				}
			}

			OnHide(hide);
		}

        /// <summary>
        /// Runs a show or hide against the root context at depth 1, outside any coroutine. Other
        /// line types are ignored.
        /// </summary>
        public void RunScriptLine(IScriptLine line)
        {
            if (line is Show show)
            {
                RunShowInstruction(show, _executionContext, 1);
            }
			else if (line is Hide hide)
			{
				RunHideInstruction(hide, _executionContext, 1);
			}
		}

		/// <summary>
		/// Returns the context that most recently ran a line, not necessarily the root context; it
		/// is null until the first line runs.
		/// </summary>
		public RenpyExecutionContext GetContext()
		{
			return m_CurrentlyExecutingExecutionContext;
		}

		/// <summary>
		/// Flushes pending transitions with no visual transition, using the cached context and
		/// depth.
		/// </summary>
		public IEnumerator RunHandleWithNone()
		{
			return HandleWith(null, m_CurrentlyExecutingExecutionContext, m_CurrentlyExecutingExecutionDepth);
		}

		/// <summary>
		/// Steps run in this order: apply the with, flag scene stashing, reset the wipe image's
		/// transform, initialise the transition, activate the wipe, set its sources, then apply the
		/// with again. With hasAfter false both From and To are the before frame, which holds the
		/// old picture while changes are made; with true it blends to the after frame.
		/// </summary>
		private ActiveImage SetupWipeWith(RenpyExecutionContext executionContext, RenpyWith with, bool hasAfter, bool containsSceneTransition = false)
		{
			with.Apply(executionContext);
			with.Transition.IsStashSceneTransition = containsSceneTransition;

			ActiveImage wipe = OnFetchImage("wipe");
			wipe.Transform.Initialize(executionContext);

			with.Transition.Initialize(executionContext);

			wipe.Object.SetActive(true);

			with.Transition.From = Renpy.OffscreenRenderer.Before;
			with.Transition.To = hasAfter ? Renpy.OffscreenRenderer.After : Renpy.OffscreenRenderer.Before;

			with.Transition.Apply(executionContext);

			return wipe;
		}
		#endregion // #region Runtime Execution
	}
}
