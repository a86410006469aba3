/*
 * Runs a displayed item's animation script blocks as coroutines, with one slot for an image block
 * and one for a transform block. Each slot forks an execution context from its parent, pushes the
 * block at a given instruction and starts a coroutine through the static Run delegate, which Init
 * must set before any block starts. Coroutines forked while a block runs are recorded as its
 * children, so stopping, saving and hiding checks include them. Save writes the image slot and
 * then the transform slot, Load reads them in that order and rebuilds the contexts, and PostLoad
 * restarts their coroutines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenPyParser;
using RenPyParser.VGPrompter.DataHolders;
using RenpyParser;
using SimpleExpressionEngine;
using UnityEngine;
using UnityPS;

namespace RenPyParser.Transforms
{
    public class BlockRunner
    {
        /// <summary>
        /// Shared by every runner and null until Init is called. StartCoroutine calls it to build
        /// each block's coroutine body.
        /// </summary>
        static Func<RenpyExecutionContext, int, CoroutineID, bool, System.Collections.IEnumerator> Run;

        readonly BlockInfo m_ImageBlock = new BlockInfo();
        readonly BlockInfo m_TransformBlock = new BlockInfo();
        public bool TransformAllowAutoFocus => m_TransformBlock.AllowAutoFocus;
        public string ImageBlockName => m_ImageBlock.BlockName;
        public string TransformBlockName => m_TransformBlock.BlockName;
        public RenpyCallParameter[] ImageBlockParameters => m_ImageBlock.BlockParameters;
        public RenpyCallParameter[] TransformBlockParameters => m_TransformBlock.BlockParameters;

        /// <summary>
        /// Invoked in the order they were added by PostRender, and dropped by StopAllCoroutines and
        /// Reset.
        /// </summary>
        List<IPostRenderable> m_PostRenderables = new List<IPostRenderable>();

        public static void Init(Func<RenpyExecutionContext, int, CoroutineID, bool, System.Collections.IEnumerator> run){
            BlockRunner.Run = run;
        }

        /// <summary>
        /// Any type other than Image goes to the transform slot. Starting a block replaces whatever
        /// that slot was running, including its forked children.
        /// </summary>
        public void StartBlock(RenpyScriptExecution.ATLBlockType type, RenpyExecutionContext parentContext, int execDepth, (RenpyBlock block, int blockInstruction) blockDetails, RenpyCallParameter[] parameters, ITransformable transformable, bool isHiding, bool allowAutoFocus, bool unPausable, Dictionary<string, DataValue> localExecutionVariables=null){
            var info = type == RenpyScriptExecution.ATLBlockType.Image ? m_ImageBlock : m_TransformBlock;
            info.StartBlock(parentContext, execDepth, blockDetails, parameters, transformable, isHiding, allowAutoFocus, unPausable, localExecutionVariables);
        }

        public void StopAllCoroutines(){
            StopImageBlock();
            StopTransformBlock();
            m_PostRenderables.Clear();
        }

        /// <summary>
        /// The order here, image then transform, must match the order in Load.
        /// </summary>
        public void Save(Stream stream, IFormatter formatter){
            m_ImageBlock.Save(stream, formatter);
            m_TransformBlock.Save(stream, formatter);
        }

        /// <summary>
        /// Stops everything first so old coroutines do not keep driving the transformable. Load
        /// only rebuilds contexts; nothing runs until PostLoad.
        /// </summary>
        public void Load(Stream stream, IFormatter formatter, ITransformable transformable, RenpyExecutionContext parentContext, Blocks blocks){
            StopAllCoroutines();
            m_ImageBlock.Load(stream, formatter, transformable, parentContext, blocks);
            m_TransformBlock.Load(stream, formatter, transformable, parentContext, blocks);
        }

        public void PostLoad(){
            m_ImageBlock.PostLoad();
            m_TransformBlock.PostLoad();
        }

        protected void StopImageBlock(){
            m_ImageBlock.StopBlock();
        }

        protected void StopTransformBlock(){
            m_TransformBlock.StopBlock();
        }
        
        /// <summary>
        /// Once RestartOnLoad is cleared, a block whose callstack has finished and whose children
        /// have all ended counts as inactive, so Save stores no execution state for it.
        /// </summary>
        public void OnDialogueContinued(){
            m_ImageBlock.RestartOnLoad = false;
            m_TransformBlock.RestartOnLoad = false;
        }

        /// <summary>
        /// The parent may be a block's own coroutine or a child already registered, so nested forks
        /// chain onto the same slot. The transform slot is tried only if the image slot does not
        /// accept the child, and an unknown parent throws.
        /// </summary>
        public void AddForkedCoroutine(CoroutineID parentCoroutine, CoroutineID childCoroutine){
            var res = m_ImageBlock.TryAddRecursiveChild(parentCoroutine, childCoroutine);
            res = res || m_TransformBlock.TryAddRecursiveChild(parentCoroutine, childCoroutine);
            if(!res){
                throw new InvalidOperationException("Trying to add a child coroutine to a BlockRunner that has no knowledge of it's parent");
            }
        }

        public void AddPostRenderable(IPostRenderable postRenderable){
            m_PostRenderables.Add(postRenderable);
        }

        public void PostRender(bool showingNavigation){
            foreach(var postRenderable in m_PostRenderables){
                postRenderable.PostRender(showingNavigation);
            }
        }

        public bool IsHiding(){
            return m_ImageBlock.IsHiding() || m_TransformBlock.IsHiding();
        }

        /// <summary>
        /// StopAllCoroutines must run first, because BlockInfo.Reset clears ids without stopping
        /// their coroutines.
        /// </summary>
        public void Reset(){
            StopAllCoroutines();
            m_ImageBlock.Reset();
            m_TransformBlock.Reset();
        }

        /// <summary>
        /// One running block: its coroutine id, forked execution context, forked child coroutines
        /// and the data needed to save and rebuild it.
        /// </summary>
        class BlockInfo{
            public CoroutineID BlockId { get; private set; } = CoroutineID.InvalidCoroutineID;
            public string BlockName{ get; private set; }
            public RenpyCallParameter[] BlockParameters{ get; private set; }
            public bool AllowAutoFocus{ get; private set; }
            /// <summary>
            /// While true, Save treats a block with a live context as active even after its
            /// callstack has finished. StartBlock and Reset set it, and OnDialogueContinued clears
            /// it.
            /// </summary>
            public bool RestartOnLoad = true;
            int m_ExecutionDepth = 0;
            RenpyExecutionContext m_Context = null;
            List<CoroutineID> m_ForkedChildCoroutines = new List<CoroutineID>();
            int m_BlockInstruction = 0;
            bool m_IsHiding = false;
            string m_BlockOp = string.Empty;

            /// <summary>
            /// True only while a block started as hiding still has an unfinished callstack.
            /// </summary>
            public bool IsHiding(){
                return m_IsHiding && BlockId != CoroutineID.InvalidCoroutineID && m_Context != null &&
                       m_Context.callstack != null && !m_Context.callstack.HasFinished();
            }

            /// <summary>
            /// Decides whether Save writes execution state. It needs a coroutine and a callstack.
            /// After that, RestartOnLoad or an unfinished callstack is enough, and otherwise at
            /// least one forked child must still be active.
            /// </summary>
            bool IsActive(){
                if(BlockId == CoroutineID.InvalidCoroutineID || m_Context == null || m_Context.callstack == null){
                    return false;
                }

                if(RestartOnLoad || !m_Context.callstack.HasFinished()){
                    return true;
                }

                foreach(var child in m_ForkedChildCoroutines){
                    if(CoroutineManager.IsCoroutineActive(child)){
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// The coroutine survives screen transitions. BlockId is set before Run is called, so
            /// it matches the id handed to the block's execution.
            /// </summary>
            void StartCoroutine(){
                var coroutine = CoroutineManager.AllocateCoroutine(CoroutineFlags.SurviveScreenTransition);
                BlockId = coroutine;
                var imageExecution =
                    BlockRunner.Run(m_Context, m_ExecutionDepth, coroutine, Unpausable);
                CoroutineManager.StartCoroutine(coroutine, imageExecution);
            }

            /// <summary>
            /// StopBlock runs first so the previous coroutine, children and context are dropped.
            /// Unpausable and m_ExecutionDepth are set before StartCoroutine because it reads both.
            /// </summary>
            public void StartBlock(RenpyExecutionContext parentContext, int execDepth, (RenpyBlock block, int blockInstruction) blockDetails, RenpyCallParameter[] parameters, ITransformable transformable, bool isHiding, bool allowAutoFocus, bool unPausable, Dictionary<string, DataValue> localExecutionVariables=null){
                StopBlock();
                BlockName = blockDetails.block.Label;
                m_BlockInstruction = blockDetails.blockInstruction;
                BlockParameters = parameters;
                AllowAutoFocus = allowAutoFocus;
                Unpausable = unPausable;
                CreateBlockExecution(parentContext, blockDetails.block, blockDetails.blockInstruction, parameters, transformable, localExecutionVariables);
                m_ExecutionDepth = execDepth;
                m_IsHiding = isHiding;
                RestartOnLoad = true;
                StartCoroutine();
                // This is needed even if it's empty
                parentContext.TryGetVariableString("showop", out m_BlockOp);
            }

            public bool Unpausable{ get; private set; }

            public RenpyExecutionContext Context => m_Context;

            /// <summary>
            /// Nulls the context's callstack as well as the reference, so anything still holding
            /// the context sees no running block. Children are stopped even when no coroutine id is
            /// set.
            /// </summary>
            public void StopBlock(){
                if(BlockId != CoroutineID.InvalidCoroutineID){
                    CoroutineManager.StopCoroutine(BlockId);
                    BlockId = CoroutineID.InvalidCoroutineID;
                }

                foreach(var child in m_ForkedChildCoroutines){
                    CoroutineManager.StopCoroutine(child);
                }

                if(m_Context != null){
                    m_Context.callstack = null;
                }

                m_Context = null;
                m_ForkedChildCoroutines.Clear();
                m_IsHiding = false;
            }
            
            /// <summary>
            /// Layout: active flag, AllowAutoFocus, name (empty if null), parameter count and
            /// parameters (count 0 if null), then, only when active, showop, execution depth and
            /// start instruction. Load reads the fields in exactly this order.
            /// </summary>
            public void Save(Stream stream, IFormatter formatter){
                bool isActive = IsActive();
                formatter.Serialize(stream, isActive);
                formatter.Serialize(stream, AllowAutoFocus);
                formatter.Serialize(stream, BlockName ?? String.Empty);
                if(BlockParameters != null){
                    formatter.Serialize(stream, BlockParameters.Length);
                    foreach(var parameter in BlockParameters){
                        formatter.Serialize(stream, parameter);
                    }
                } else{
                    formatter.Serialize(stream, 0);
                }
                if(isActive){
                    formatter.Serialize(stream, m_BlockOp ?? String.Empty);
                    formatter.Serialize(stream, m_ExecutionDepth);
                    formatter.Serialize(stream, m_BlockInstruction);
                }
            }

            /// <summary>
            /// Parameters saved as null come back as an empty array. The context is rebuilt only
            /// for active blocks, and BlockId and RestartOnLoad are left unchanged.
            /// </summary>
            public void Load(Stream stream, IFormatter formatter, ITransformable transformable, RenpyExecutionContext parentContext, Blocks blocks){
                bool isActive = (bool) formatter.Deserialize(stream);
                m_Context = null;
                m_IsHiding = false;
            
                AllowAutoFocus = (bool) formatter.Deserialize(stream);
            
                BlockName = (string) formatter.Deserialize(stream);
                
                int numParams = (int) formatter.Deserialize(stream);
                BlockParameters = new RenpyCallParameter[numParams];
                for(int i = 0; i < numParams; i++){
                    BlockParameters[i] = (RenpyCallParameter) formatter.Deserialize(stream);
                }
                
                if(isActive){
                    m_BlockOp = (string) formatter.Deserialize(stream);
                    m_ExecutionDepth = (int)formatter.Deserialize(stream);
                    m_BlockInstruction = (int)formatter.Deserialize(stream);

                    // The block is found again by its saved name and pushed at its saved start
                    // instruction, so it re-runs from there.
                    var block = blocks.GetValue(BlockName);
                    CreateBlockExecution(parentContext, block, m_BlockInstruction, BlockParameters, transformable, null);
                }
            }

            /// <summary>
            /// Only slots whose Load built a context are restarted. The saved showop is put back
            /// into the fresh context before the coroutine starts.
            /// </summary>
            public void PostLoad(){
                // In here we're going to execute the saved transform again, so that we can build the call stack
                // from the start (I'm such a lazy programmer) without having to skip forward downt he call stack
                if(m_Context?.callstack != null){
                    m_Context.SetVariableString("showop", m_BlockOp);
                    StartCoroutine();
                }
            }
        
            /// <summary>
            /// Matches the parent against BlockId or any recorded child. Duplicate children are not
            /// filtered out.
            /// </summary>
            public bool TryAddRecursiveChild(CoroutineID parentCoroutine, CoroutineID childCoroutine){
                if(parentCoroutine == BlockId){
                    AddChild(childCoroutine);
                    return true;
                }
                foreach(var child in m_ForkedChildCoroutines){
                    if(child == parentCoroutine){
                        AddChild(childCoroutine);
                        return true;
                    }
                }

                return false;
            }

            void AddChild(CoroutineID childCoroutine){
                m_ForkedChildCoroutines.Add(childCoroutine);
            }
            
            /// <summary>
            /// The forked context is tied to the transformable. blockstarttime records Unity's
            /// Time.time when the context is created. Local variables are set after the call
            /// parameters are applied.
            /// </summary>
            void CreateBlockExecution(RenpyExecutionContext parentContext, RenpyBlock block, int blockInstruction, RenpyCallParameter[] parameters, ITransformable transformable, Dictionary<string, DataValue> localExecutionVariables=null){
                var imageContext =
                    parentContext.CreateForkedExecutionContext(transformable);
                imageContext.callstack.PushBlock(block, blockInstruction);
                imageContext.SetVariableFloat("blockstarttime", Time.time);
                imageContext.ApplyParameters(parameters,  block,  blockInstruction);
                if(localExecutionVariables != null){
                    foreach(var kvp in localExecutionVariables){
                        imageContext.SetCurrentLocalVariable(kvp.Key, kvp.Value);
                    }
                }
                m_Context = imageContext;
            }

            /// <summary>
            /// Clears every field without stopping coroutines; BlockRunner.Reset stops them
            /// beforehand.
            /// </summary>
            public void Reset(){
                BlockId = CoroutineID.InvalidCoroutineID;
                BlockName = String.Empty;
                BlockParameters = null;
                AllowAutoFocus = false;
                Unpausable = false;
                RestartOnLoad = true;
                m_ExecutionDepth = 0;
                m_Context = null;
                m_ForkedChildCoroutines.Clear();
                m_BlockInstruction = 0;
                m_IsHiding = false;
                m_BlockOp = string.Empty;
            }
            
        }

    }
}
