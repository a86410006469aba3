/*
 * Holds the variable state for running a Ren'Py-style script: a global tree of nested dictionaries
 * addressed by dotted names, a stack of local scopes for calls, a cache from function names to the
 * library object that answered them, and the callstack and queued transitions. InitializeContext
 * must run first; it sets up proxy libraries, then audio, globals, defaults and styles in that
 * order. Lookups check local scopes by exact name before walking the global tree segment by
 * segment. Forking shares the global dictionary but copies the local scopes. Save and Load write
 * and read, in order, the fork flag, the local scopes, the globals (only when not forked, and
 * without persistent and audio), and then the callstack. The Style types below resolve properties
 * through a parent chain, and StyleDefinitions merges same-named definitions collected during
 * parsing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using RenPyParser.Transforms;
using RenpyParser;
using RenpyParser.ProxyLib;
using SimpleExpressionEngine;
using UnityEngine;

namespace RenPyParser.VGPrompter.DataHolders
{
    /// <summary>
    /// Overrides the expression engine's reflection context so that variable reads, writes and
    /// function calls in script expressions resolve against this state and the library objects
    /// given at construction.
    /// </summary>
    public class RenpyExecutionContext : ExpressionReflectionContext, IContextAccess
    {
        /// <summary>
        /// Local scopes with the innermost on top; Stack enumerates top-first, so lookups and
        /// replacements find the innermost match and an inner name hides an outer one.
        /// </summary>
        private Stack<Dictionary<string, DataValue>> m_LocalVariables;
        /// <summary>
        /// Global variable tree: each dotted segment maps to a nested Dictionary&lt;string,
        /// DataValue&gt; wrapped in a DataValue, e.g. "style.default" lives under ["style"] then
        /// ["default"]. The "persistent" and "audio" entries also live here and are handled
        /// separately by save and load.
        /// </summary>
        private Dictionary<string, DataValue> m_ExecutionVariables;
        /// <summary>
        /// Keyed by string.GetHashCode of the function name and pointing at the library object
        /// whose method last answered that name; a hit is tried first, and a failed call falls back
        /// to the full search.
        /// </summary>
        private Dictionary<int, object> m_KnownFunctionCache = new Dictionary<int, object>();

        /// <summary>
        /// Searched by CallFunction for nested classes and methods; entries implementing
        /// IRenpyProxyLib are set up in InitializeContext.
        /// </summary>
        private object[] m_LibObjects;
        private IContextControl m_ContextControl;

        /// <summary>
        /// Set only on contexts made by CreateForkedExecutionContext; such contexts share their
        /// parent's global dictionary, so Save skips writing it and Load skips rebuilding it.
        /// </summary>
        private bool m_IsForked;

        public RenpyCallstack callstack;
        public RenpyScript script;

        public List<Line> transitionQueue;

        public bool HasPendingTransitions { get { return transitionQueue.Count > 0; } }

        /// <summary>
        /// Key of the persistent dictionary; it survives ClearAllVariables and Load, and it is
        /// written on its own by SavePersistent.
        /// </summary>
        private const string k_Persistent = "persistent";
        /// <summary>
        /// Dotted path read by LoadPersistent and copied into the "player" variable.
        /// </summary>
        private const string k_PersistentPlayer = "persistent.playername";
        private const string k_Player = "player";

        /// <summary>
        /// Key of the audio dictionary built from AudioDefines; SerialiseScope leaves it out, and
        /// Load restores it after rebuilding the globals.
        /// </summary>
        private const string k_Audio = "audio";

        /// <summary>
        /// Returns 0 for blank or whitespace-only tags and for missing keys. The persistent entry
        /// itself must exist, or the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public float GetFloatFromPersistent(string tag)
        {
            if (string.IsNullOrEmpty(tag) || string.IsNullOrWhiteSpace(tag))
            {
                return 0.0f;
            }
            DataValue data = m_ExecutionVariables[k_Persistent];
            Dictionary<string, DataValue> dict = data.GetObjectAs<Dictionary<string, DataValue>>();
            if (dict.ContainsKey(tag))
                return dict[tag].GetFloat();
            return 0.0f;
        }

        /// <summary>
        /// Generic form of the persistent read: default(T) for blank tags or missing keys,
        /// otherwise the stored value converted with GetObjectAs&lt;T&gt;.
        /// </summary>
        public T GetFromPersistent<T>(string tag)
        {
            if (string.IsNullOrEmpty(tag) || string.IsNullOrWhiteSpace(tag))
            {
                return default(T);
            }
            DataValue data = m_ExecutionVariables[k_Persistent];
            Dictionary<string, DataValue> dict = data.GetObjectAs<Dictionary<string, DataValue>>();
            if (dict.ContainsKey(tag))
                return dict[tag].GetObjectAs<T>();
            return default(T);
        }

        /// <summary>
        /// Root context with empty global and local storage and a callstack with no transformable.
        /// No local scope is pushed here, so SetCurrentLocalVariable and CurrentLocalVariableExists
        /// need a PushLocalContext first, because Stack.Peek throws InvalidOperationException on an
        /// empty stack.
        /// </summary>
        public RenpyExecutionContext(object[] libObjects, IContextControl control, RenpyScript _script)
        {
            m_LibObjects = libObjects;
            m_ExecutionVariables = new Dictionary<string, DataValue>();
            m_LocalVariables = new Stack<Dictionary<string, DataValue>>();
            m_ContextControl = control;
            callstack = new RenpyCallstack(null);
            script = _script;
            transitionQueue = new List<Line>();
        }

        /// <summary>
        /// Fork constructor: it takes the parent's global dictionary by reference, so global writes
        /// made in either context are visible to both. Locals start empty and are filled by
        /// CreateForkedExecutionContext.
        /// </summary>
        private RenpyExecutionContext(Dictionary<string, DataValue> executionVariables, object[] libObjects, IContextControl control, RenpyScript _script, ITransformable itransformable)
        {
            m_ExecutionVariables = executionVariables;
            m_LibObjects = libObjects;
            m_LocalVariables = new Stack<Dictionary<string, DataValue>>();
            m_ContextControl = control;
            callstack = new RenpyCallstack(itransformable);
            script = _script;
            transitionQueue = new List<Line>();
        }

        /// <summary>
        /// Passes a dialog event to a script-defined callback. If "m.display_args" resolves to a
        /// dictionary with a "callback" entry, the callback is called with the event string and its
        /// result is returned as a bool; otherwise the result is false. The lookup goes through
        /// Renpy.CurrentContext, while the call goes through this instance.
        /// </summary>
        public bool HandleDialogEvent(string evt)
        {
            DataValue m_displayArgs;
            if (Renpy.CurrentContext.ResolveVariable("m.display_args", out m_displayArgs))
            {
                Dictionary<string, DataValue> dict = m_displayArgs.GetObject() as Dictionary<string, DataValue>;
                if (dict != null && dict.ContainsKey("callback"))
                {
                    DataValue retValue;
                    CallMethod(m_displayArgs, "callback", new DataValue[] { new DataValue(evt) }, null, out retValue);
                    return retValue.GetBool();
                }
            }

            return false;
        }

        #region RenpyExecutionContext( initialisation )
        /// <summary>
        /// Registers this context as the current one first, so expressions evaluated during setup
        /// resolve against it. Globals are loaded before defaults, and defaults use
        /// ignoreNewDefinitions, so a default never overwrites a key already present in its
        /// dictionary scope. Styles come last so that style expressions can read those variables.
        /// </summary>
        public void InitializeContext(AudioDefines audioDefines, Defaults defaults, Defaults globals, StyleDefinitions styles)
        {
            UpdateCurrentContextReference();

            // A single MockLoadSave instance is shared by every proxy library set up in this pass.
            var loadSave = new MockLoadSave(0);
            foreach (var libObject in m_LibObjects)
            {
                var proxyLib = libObject as IRenpyProxyLib;
                if (proxyLib != null)
                {
                    proxyLib.SetupProxyLib(m_ContextControl, loadSave);
                }
            }

            InitialiseWithAudioDefines(audioDefines);
            InitialiseWithVariablesObject(globals, false);
            InitialiseWithVariablesObject(defaults, true);
            InitialiseWithStyles(styles);
        }

        /// <summary>
        /// Replaces any existing "audio" entry with a dictionary of the define names and their
        /// values.
        /// </summary>
        private void InitialiseWithAudioDefines(AudioDefines defines)
        {
            Dictionary<string, DataValue> audioDictionary = new Dictionary<string, DataValue>();
            m_ExecutionVariables[k_Audio] = new DataValue(audioDictionary);

            foreach (var kvp in defines.GetDictionary())
            {
                audioDictionary[kvp.Key] = new DataValue(kvp.Value);
            }
        }

        /// <summary>
        /// Ensures the "style" scope exists, then stores each built Style under
        /// "style.&lt;name&gt;". Parent links are resolved only after every style is stored, so a
        /// style may name a parent that appears later in the list.
        /// </summary>
        private void InitialiseWithStyles(StyleDefinitions styles)
        {
            AddScope("style");

            foreach (var major in styles.styles)
            {
                var sty = Style.FromStyleDefinition(major, this);
                SetVariableObject("style." + sty.name, sty);
            }

            SetupParentStyles();
        }

        /// <summary>
        /// Links every Style in the "style" scope to its parent by name. It runs again after Load
        /// because parentStyle is NonSerialized and is therefore empty after deserialisation. A
        /// missing or non-dictionary scope is skipped.
        /// </summary>
        private void SetupParentStyles()
        {
            object val;
            if(TryGetVariableObject("style", out val))
            {
                var dict = val as Dictionary<string,DataValue>;
                if(dict != null)
                {
                    foreach (var t in dict.Values)
                    {
                        Style sty = t.GetObjectAs<Style>();
                        if(sty != null)
                            sty.SetupParentStyle(dict);
                    }
                }
            }
        }

        /// <summary>
        /// Scopes are created first so that dotted declarations such as "a.b" find their parent
        /// dictionary; FindScopeObject throws when an intermediate segment is missing.
        /// </summary>
        private void InitialiseWithVariablesObject(Defaults variableContainer, bool ignoreNewDefinitions)
        {
            InitialiseScopesWithVariablesObject(variableContainer);
            InitialiseVariablesWithVariablesObject(variableContainer, ignoreNewDefinitions);
        }

        /// <summary>
        /// Walks the dotted name and creates an empty dictionary for each missing segment, the last
        /// one included; e.g. "gui.text" on an empty tree creates ["gui"] and then ["gui"]["text"].
        /// Existing dictionary segments are reused, so a repeated call changes nothing, and a
        /// segment holding a non-dictionary value throws InvalidDataException.
        /// </summary>
        private void CreateScopeWithVariable(string fullVariable)
        {
            Dictionary<string, DataValue> currentLayer = m_ExecutionVariables;
            string[] parts = fullVariable.Split('.');
            foreach (var property in parts)
            {
                DataValue lastValue;
                if (!currentLayer.TryGetValue(property, out lastValue))
                {
                    Dictionary<string, DataValue> objectDict = new Dictionary<string, DataValue>();
                    currentLayer[property] = new DataValue(objectDict);
                    currentLayer = objectDict;
                }
                else
                {
                    Dictionary<string, DataValue> objectDict = lastValue.GetObject() as Dictionary<string, DataValue>;
                    if (objectDict == null)
                    {
                        throw new InvalidDataException(String.Format("Scope {0} conflicts with an existing object on subscope {1}. Previous definition is of type {2}", fullVariable, property, lastValue.GetSystemType()));
                    }
                    currentLayer = objectDict;
                }
            }
        }

        private void InitialiseScopesWithVariablesObject(Defaults variableContainer)
        {
            foreach (var scope in variableContainer.scopes)
            {
                CreateScopeWithVariable(scope);
            }
        }

        /// <summary>
        /// Builds a context that shares the globals, library objects, control and script but has
        /// its own callstack bound to itransformable. Each local scope goes into a new dictionary
        /// holding DataValue.Clone copies of the values, and a fresh empty scope is pushed on top
        /// for the fork's own locals.
        /// </summary>
        public RenpyExecutionContext CreateForkedExecutionContext(ITransformable itransformable)
        {
            RenpyExecutionContext context = new RenpyExecutionContext(m_ExecutionVariables, m_LibObjects, m_ContextControl, script, itransformable);
            context.m_IsForked = true;

            // Enumerable.Reverse yields the scopes bottom-first, so pushing them in that order
            // keeps the outermost scope at the bottom, as in the source.
            foreach (var oldLocalContext in m_LocalVariables.Reverse())
            {
                Dictionary<string, DataValue> newLocalContext = new Dictionary<string, DataValue>();
                foreach (var kvp in oldLocalContext)
                {
                    if(!newLocalContext.ContainsKey(kvp.Key))
                        newLocalContext[kvp.Key] = kvp.Value.Clone();
                }
                context.m_LocalVariables.Push(newLocalContext);
            }
            context.PushLocalContext();

            return context;
        }
        #endregion


        #region Variable/scope management
        /// <summary>
        /// Splits a dotted name into its parent scope object and its final segment; e.g.
        /// "style.default.color" resolves "style" and then "default", returns that object and sets
        /// variableName to "color". A name without a dot returns the global dictionary itself. A
        /// missing intermediate segment throws InvalidDataException; the final segment is not
        /// checked here.
        /// </summary>
        private object FindScopeObject(string fullVariableName, out string variableName)
        {
            object scopeObject = m_ExecutionVariables;
            if (fullVariableName.IndexOf('.') == -1)
            {
                variableName = fullVariableName;
            }
            else
            {
                string[] varNames = fullVariableName.Split('.');
                variableName = varNames[varNames.Length - 1];

                for (int i = 0; i < varNames.Length - 1; i++)
                {
                    DataValue nextScopeObject;
                    if (!ResolveAttributeWithObject(scopeObject, varNames[i], out nextScopeObject))
                    {
                        throw new InvalidDataException("Can't find variable " + fullVariableName);
                    }
                    scopeObject = nextScopeObject.GetObject();
                }
            }
            return scopeObject;
        }
        #endregion

        /// <summary>
        /// Each declaration is evaluated through the container, with this context passed in, and
        /// stored with SetVariable. Declarations for which TryGetValue fails are skipped, and
        /// ignoreNewDefinitions keeps keys that already exist in dictionary scopes.
        /// </summary>
        private void InitialiseVariablesWithVariablesObject(Defaults variableContainer, bool ignoreNewDefinitions)
        {
            foreach (var declaration in variableContainer.declarations)
            {
                DataValue variableValue;
                if (variableContainer.TryGetValue(declaration, this, out variableValue))
                {
                    SetVariable(declaration.name, variableValue, ignoreNewDefinitions);
                }
            }
        }

        protected override object[] GetLibraryObjects()
        {
            return m_LibObjects;
        }

        /// <summary>
        /// Locals shadow globals. Local scopes are searched by the exact full name, dots included,
        /// before the global tree is walked. A missing intermediate scope throws instead of
        /// returning false; only a missing final segment is left to ResolveAttributeWithObject.
        /// </summary>
        public override bool ResolveVariable(string fullName, out DataValue value)
        {
            if (TryGetLocalVariable(fullName, out value))
            {
                return true;
            }

            string variableName;
            object scopeObject = FindScopeObject(fullName, out variableName);
            return ResolveAttributeWithObject(scopeObject, variableName, out value);
        }

        /// <summary>
        /// Resolution order: the cached object for this name, then for each library object a public
        /// nested class of that name whose constructor passes the length check, then a method on
        /// the object itself. Only method hits are cached; constructor hits are not. On failure
        /// outputValue is reset and false is returned.
        /// </summary>
        public override bool CallFunction(string name, DataValue[] arguments, Dictionary<string, DataValue> namedArgument, out DataValue outputValue)
        {
            int nameHash = name.GetHashCode();

            object fromCache;
            if (m_KnownFunctionCache.TryGetValue(nameHash, out fromCache))
            {
                // A cached object that rejects this particular call falls through to the full
                // search instead of failing.
                if (CallMethodWithObject(fromCache, name, arguments, namedArgument, out outputValue))
                {
                    return true;
                }
            }

            for (int i = 0; i < m_LibObjects.Length; i ++)
            {
                // Look for nested classes first
                Type constructor = m_LibObjects[i].GetType().GetNestedType(name);
                if (constructor != null && constructor.IsClass)
                {
                    ConstructorInfo[] constructors = constructor.GetConstructors();
                    for (int j = 0; j < constructors.Length; j ++)
                    {
                        if (CheckParametersLengthCompatibility(constructors[j].GetParameters(), arguments, namedArgument))
                        {
                            if (CallConstructor(constructors[j], name, arguments, namedArgument, out outputValue))
                            {
                                return true;
                            }
                        }
                    }
                }

                if (CallMethodWithObject(m_LibObjects[i], name, arguments, namedArgument, out outputValue))
                {
                    // Later calls with the same name try this object first.
                    m_KnownFunctionCache[nameHash] = m_LibObjects[i];
                    return true;
                }
            }

            outputValue = default(DataValue);
            outputValue.ResetData();
            return false;
        }

        /// <summary>
        /// Makes this instance and its control Renpy's current context; InitializeContext does this
        /// before any setup evaluation.
        /// </summary>
        protected override void UpdateCurrentContextReference()
        {
            Renpy.SetCurrentContext(this, m_ContextControl);
        }

        #region Public data setters
        /// <summary>
        /// Each setter overwrites through SetVariable with ignoreNewDefinitions false, and an
        /// existing local with the same exact name takes priority over the global path.
        /// </summary>
        public void SetVariableFloat(string fullName, float value)
        {
            SetVariable(fullName, new DataValue(value), false);
        }

        public void SetVariableString(string fullName, string value)
        {
            SetVariable(fullName, new DataValue(value), false);
        }

        public void SetVariableObject(string fullName, object value)
        {
            SetVariable(fullName, new DataValue(value), false);
        }

        /// <summary>
        /// Same as CreateScopeWithVariable: it does nothing for existing dictionary scopes and
        /// throws if a segment holds a non-dictionary value.
        /// </summary>
        public void AddScope(string scopeName)
        {
            CreateScopeWithVariable(scopeName);
        }
        #endregion

        #region Public data accessors
        /// <summary>
        /// A missing final segment reads as false here, while the typed getters below throw
        /// InvalidDataException; a missing intermediate scope still throws from FindScopeObject.
        /// </summary>
        public bool GetVariableBool(string fullName)
        {
            DataValue variable;
            return ResolveVariable(fullName, out variable) ? variable.GetBool() : false;
        }

        public float GetVariableFloat(string fullName)
        {
            DataValue variable;
            if (!ResolveVariable(fullName, out variable))
            {
                throw new InvalidDataException("Can't find variable " + fullName);
            }
            return variable.GetFloat();
        }

        public string GetVariableString(string fullName)
        {
            DataValue variable;
            if (!ResolveVariable(fullName, out variable))
            {
                throw new InvalidDataException("Can't find variable " + fullName);
            }
            return variable.GetString();
        }

        /// <summary>
        /// With mustExist false, a missing variable returns null, which cannot be told apart from a
        /// stored null.
        /// </summary>
        public object GetVariableObject(string fullName, bool mustExist = false)
        {
            DataValue variable;
            if (!ResolveVariable(fullName, out variable))
            {
                if (mustExist)
                {
                    throw new InvalidDataException("Can't find variable " + fullName);
                }
                else
                {
                    return null;
                }
            }
            return variable.GetObject();
        }

        public UnityEngine.Color GetVariableColor(string fullName)
        {
            DataValue variable;
            if (!ResolveVariable(fullName, out variable))
            {
                throw new InvalidDataException("Can't find variable " + fullName);
            }
            return variable.GetAsColor();
        }

        /// <summary>
        /// Casts the result of GetVariableObject with mustExist false, so a missing variable gives
        /// null.
        /// </summary>
        public T GetVariableObjectAs<T>(string fullname)
        {
            return (T)GetVariableObject(fullname);
        }

        /// <summary>
        /// The Try getters return false with a default (0, empty string or null) when the final
        /// segment is missing; a missing intermediate scope still throws.
        /// </summary>
        public bool TryGetVariableFloat(string fullName, out float retVal)
        {
            DataValue variable;
            if (!ResolveVariable(fullName, out variable))
            {
                retVal = 0.0f;
                return false;
            }
            retVal = variable.GetFloat();
            return true;
        }

        public bool TryGetVariableString(string fullName, out string retVal)
        {
            DataValue variable;
            if (!ResolveVariable(fullName, out variable))
            {
                retVal = string.Empty;
                return false;
            }
            retVal = variable.GetString();
            return true;
        }

        public bool TryGetVariableObject(string fullName, out object retVal)
        {
            DataValue variable;
            if (!ResolveVariable(fullName, out variable))
            {
                retVal = null;
                return false;
            }
            retVal = variable.GetObject();
            return true;
        }
        #endregion

        #region Variable management
        /// <summary>
        /// The base override always overwrites, because ignoreNewDefinitions is false.
        /// </summary>
        public override void SetVariable(string fullName, DataValue value)
        {
            SetVariable(fullName, value, false);
        }

        /// <summary>
        /// An existing local anywhere in the stack with this exact name is replaced first;
        /// otherwise the value is set on the parent scope object. ignoreNewDefinitions protects
        /// only an existing key in a dictionary scope; for other scope objects the attribute is
        /// always set. New names never become locals here, which is what SetCurrentLocalVariable is
        /// for.
        /// </summary>
        public void SetVariable(string fullName, DataValue value, bool ignoreNewDefinitions)
        {
            if (TryReplaceLocalVariable(fullName, value))
            {
                return;
            }

            string variableName;
            object scopeObject = FindScopeObject(fullName, out variableName);
            var dic = scopeObject as Dictionary<string, DataValue>;
            if(!ignoreNewDefinitions || dic == null || !dic.ContainsKey(variableName))
                SetAttributeWithObject(scopeObject, variableName, value);
        }

        /// <summary>
        /// Searches top-down and the first match wins; names are compared whole, without splitting
        /// on dots.
        /// </summary>
        public bool TryGetLocalVariable(string name, out DataValue value)
        {
            foreach (var localContext in m_LocalVariables)
            {
                if (localContext.TryGetValue(name, out value))
                {
                    return true;
                }
            }
            value = default(DataValue);
            return false;
        }

        /// <summary>
        /// Replaces the value in the innermost scope that already holds the name and never adds a
        /// new name.
        /// </summary>
        public bool TryReplaceLocalVariable(string name, DataValue value)
        {
            foreach (var localContext in m_LocalVariables)
            {
                if (localContext.ContainsKey(name))
                {
                    localContext[name] = value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes to the top scope only, so a name here hides the same name in outer scopes.
        /// </summary>
        public void SetCurrentLocalVariable(string name, DataValue value)
        {
            m_LocalVariables.Peek()[name] = value;
        }

        public bool CurrentLocalVariableExists(string name)
        {
            return m_LocalVariables.Peek().ContainsKey(name);
        }

        /// <summary>
        /// Each push pairs with a PopLocalContext; ApplyParameters pushes on a call and PopCall
        /// pops on return.
        /// </summary>
        public void PushLocalContext()
        {
            m_LocalVariables.Push(new Dictionary<string, DataValue>());
        }

        public void PopLocalContext()
        {
            m_LocalVariables.Pop();
        }
        #endregion

        /// <summary>
        /// Writes only the persistent DataValue, in the shape LoadPersistent reads back.
        /// </summary>
        public void SavePersistent(Stream stream, IFormatter formatter)
        {
            DataValue persistent = m_ExecutionVariables[k_Persistent];
            formatter.Serialize(stream, persistent);
        }

        /// <summary>
        /// If the stream yields anything other than a DataValue, nothing changes. Otherwise
        /// persistent is replaced and persistent.playername is copied into "player" through
        /// Renpy.CurrentContext; GetVariableString throws if playername cannot be found.
        /// </summary>
        public void LoadPersistent(Stream stream, IFormatter formatter) {
            DataValue persistent;
            var newData = formatter.Deserialize(stream);
                if (newData is DataValue)
                {
                persistent = (DataValue)newData;
                }
                else
                {
                    return;
                }
            m_ExecutionVariables[k_Persistent] = persistent;

            Renpy.CurrentContext.SetVariableString(k_Player, Renpy.CurrentContext.GetVariableString(k_PersistentPlayer));
        }

        /// <summary>
        /// Stream layout, in order: fork flag, local scope count, each scope top-first, the global
        /// scope (only when not forked), then the callstack. Load reads the same order.
        /// SerialisationCheckForYield is awaited between stages.
        /// </summary>
        public async Task Save(Stream stream, IFormatter formatter)
        {
            int localContextCount = m_LocalVariables.Count;
            formatter.Serialize(stream, m_IsForked);
            formatter.Serialize(stream, localContextCount);
            if (localContextCount > 0)
            {
                foreach (var context in m_LocalVariables)
                {
                    formatter.Serialize(stream, context);
                }
            }

            await RenpyMainBase.SerialisationCheckForYield();

            if (!m_IsForked)
            {
                await SerialiseScope(stream, formatter, m_ExecutionVariables);
            }

            
            callstack.Save(stream, formatter);
        }

        /// <summary>
        /// The count written leaves out persistent and audio, so that DeserialiseScope reads
        /// exactly the pairs written; e.g. six keys including both give a count of four. The yield
        /// check is awaited for every key, skipped ones included.
        /// </summary>
        public async Task SerialiseScope(Stream stream, IFormatter formatter, Dictionary<string, DataValue> scope)
        {
            int scopeCount = scope.ContainsKey(k_Persistent) ? scope.Count - 1 : scope.Count;
            if (scope.ContainsKey(k_Audio))
            {
                scopeCount--;
            }
            formatter.Serialize(stream, scopeCount);

            
            foreach (var kvp in scope)
            {
                if (kvp.Key != k_Persistent && kvp.Key != k_Audio)
                {
                    formatter.Serialize(stream, kvp);
                }
                await RenpyMainBase.SerialisationCheckForYield();
            }
        }

        /// <summary>
        /// Reads the count and then that many key/value pairs, overwriting same-named keys; keys
        /// absent from the stream are kept. Any exception is logged and then rethrown.
        /// </summary>
        public void DeserialiseScope(Stream stream, IFormatter formatter, Dictionary<string, DataValue> scope)
        {
            try
            {
                int scopeCount = (int)formatter.Deserialize(stream);
                for (int i = 0; i < scopeCount; i++)
                {
                    var kvp = (KeyValuePair<string, DataValue>)formatter.Deserialize(stream);
                    
                    scope[kvp.Key] = kvp.Value;
                    
                }
            }
            catch (Exception e)
            {
                Debug.LogError(string.Format("Exception while deserializing scope: {0}", e));
                throw e;
            }
        }

        /// <summary>
        /// Expects a stream written by Save. For a non-forked context the globals are cleared and
        /// rebuilt with InitializeContext from the script data, so defaults and styles exist before
        /// the saved values overlay them. Persistent and audio are put back afterwards, because
        /// Clear and InitializeContext would otherwise lose or replace them. Forked contexts keep
        /// the shared globals untouched.
        /// </summary>
        public void Load(Stream stream, IFormatter formatter, Blocks blocks)
        {
            m_LocalVariables.Clear();
            m_IsForked = (bool)formatter.Deserialize(stream);
            int localContextCount = (int)formatter.Deserialize(stream);
            if (localContextCount > 0)
            {
                var localContextList = new List<Dictionary<string, DataValue>>(localContextCount);
                for (int i = 0; i < localContextCount; i++)
                {
                    // Entries that are not dictionaries become null through the "as" cast.
                    localContextList.Add(formatter.Deserialize(stream) as Dictionary<string, DataValue>);
                }
                // Scopes were written top-first, so they are pushed last-to-first; e.g. saved [A
                // top, B, C bottom] gives pushes C, B, A, leaving A on top again.
                for (int i = localContextCount - 1; i >= 0; i--)
                {
                    m_LocalVariables.Push(localContextList[i]);
                }
            }

            if (!m_IsForked)
            {
                // Both keys must exist before Load, or the indexer throws KeyNotFoundException.
                DataValue persistent = m_ExecutionVariables[k_Persistent];
                
                DataValue audio = m_ExecutionVariables[k_Audio];

                m_ExecutionVariables.Clear();

                var renpyMainBase = Renpy.ContextControl as RenpyMainBase;
                InitializeContext(renpyMainBase.RenpyScript.AudioDefines, renpyMainBase.RenpyScript.Defaults, renpyMainBase.RenpyScript.Globals, renpyMainBase.RenpyScript.Styles);
                Renpy.ResetExecutionVariables();
                DeserialiseScope(stream, formatter, m_ExecutionVariables);
                m_ExecutionVariables[k_Persistent] = persistent;
                m_ExecutionVariables[k_Audio] = audio;
            }

            // Runs for forked contexts too, because parent links are NonSerialized.
            SetupParentStyles();

            // Read last because Save wrote it last.
            callstack.Load(stream, formatter, blocks);
        }

        /// <summary>
        /// Resolves the label to a block and line index in the script, pushes it on the callstack,
        /// reports the label change (null becomes ""), and clears the finished flag so execution
        /// resumes if the stack had run out. No local scope is pushed here, unlike a call through
        /// ApplyParameters.
        /// </summary>
        public void Jump(string label)
        {
            (var newBlock, var index) = script.ResolveLabel(label);

            callstack.PushBlock(newBlock, index);

            Renpy.Resources.ChangeLabelSync(label ?? "");
            if (callstack.HasFinished())
            {
                callstack.SetFinished(false);
            }
        }

        public bool HasReturnOnStack()
        {
            // We start with 0 as default callstack location, so if we have more than that, we have things to pop
            return callstack.callstack.Count > 1;
        }

        /// <summary>
        /// Pops the local scope and the block together, undoing the scope ApplyParameters pushed
        /// for the call. It throws when only the base entry remains.
        /// </summary>
        public void PopCall()
        {
            if (!HasReturnOnStack())
            {
                throw new InvalidOperationException("Cannot pop callstack, nothing to pop");
            }

            PopLocalContext();
            callstack.PopBlock();
        }

        public bool QuitToMain { get; set; }

        public void ApplyParameters(RenpyCallParameter[] callParameters, RenpyBlock block, int blockLineNumber)
        {
            PushLocalContext();
            RenpyCallParameter[] parameters = null;
            if (blockLineNumber == 0)
            {
                parameters = block.callParameters;
            }
            else
            {
                var nextLine = callstack.PeekAhead(1);
                if (nextLine is RenpyLabelEntryPoint)
                {
                    parameters = ((RenpyLabelEntryPoint)nextLine).entryPoint.callParameters;
                }
                else
                {
                    throw new ArgumentException("Can't find parameters block");
                }
            }

            bool bEncounteredNamedParam = false;
            for (int i = 0; i < callParameters.Length; i++)
            {
                DataValue val = ExpressionRuntime.Execute(callParameters[i].expression, this);
                if (callParameters[i].hasPairValue)
                {
                    SetCurrentLocalVariable(callParameters[i].name, val);
                    bEncounteredNamedParam = true;
                }
                else
                {
                    if (bEncounteredNamedParam)
                    {
                        throw new ArgumentException("Positional parameters can't appear after named parameters");
                    }
                    if (i < 0 || i >= parameters.Length)
                    {
                        throw new ArgumentException(String.Format("Failed to call with position parameters, calling {0} index {1}", block.Label, i));
                    }
                    SetCurrentLocalVariable(parameters[i].name, val);
                }

            }

            for (int i = 0; i < parameters.Length; i++)
            {
                if (!CurrentLocalVariableExists(parameters[i].name))
                {
                    if (parameters[i].hasPairValue)
                    {
                        DataValue val = ExpressionRuntime.Execute(parameters[i].expression, this);
                        SetCurrentLocalVariable(parameters[i].name, val);
                    }
                    else
                    {
                        throw new ArgumentException("Parameter " + parameters[i].name + " unassigned in call");
                    }
                }
            }
        }

        /// <summary>
        /// Leaves no scopes at all, so Peek-based calls throw until a PushLocalContext.
        /// </summary>
        public void ClearLocalVariables()
        {
            m_LocalVariables.Clear();
        }

        /// <summary>
        /// Keeps only persistent: audio, styles and every scope are gone until InitializeContext
        /// runs again. The persistent entry must exist.
        /// </summary>
        public void ClearAllVariables()
        {
            DataValue persistent = m_ExecutionVariables[k_Persistent];
            m_ExecutionVariables.Clear();
            m_ExecutionVariables[k_Persistent] = persistent;
            m_LocalVariables.Clear();
        }
    }

    /// <summary>
    /// Serializable named style whose parentStyle link is NonSerialized and is restored by name
    /// through SetupParentStyle.
    /// </summary>
    [System.Serializable]
    public class Style
    {
        public string name;
        public string parentStyleName;
        [System.NonSerialized]
        private Style parentStyle;

        /// <summary>
        /// Holds only the values set on this style; parents are consulted only during lookup.
        /// </summary>
        private Dictionary<StylePropertyId, DataValue> styleProperties;

        public Style()
        {
            styleProperties = new Dictionary<StylePropertyId, DataValue>();
        }

        /// <summary>
        /// Looks up parentStyleName in the style dictionary; if it is absent and the name starts
        /// with "gui_", it retries without the prefix, e.g. "gui_button" becomes "button". When
        /// both lookups fail, parentStyle is left as it was and a warning is logged if it is null.
        /// An empty parent name does nothing.
        /// </summary>
        public void SetupParentStyle(Dictionary<string, DataValue> styleDictionary)
        {
            if(!string.IsNullOrEmpty(parentStyleName))
            {
                const string firstPassPrefix = "gui_";
                DataValue val;
                if(styleDictionary.TryGetValue(parentStyleName, out val))
                {
                    parentStyle = val.GetObjectAs<Style>();
                }
                else
                {
                    if (parentStyleName.StartsWith(firstPassPrefix))
                    {
                        var extracted = parentStyleName.Substring(firstPassPrefix.Length);
                        if (styleDictionary.TryGetValue(extracted, out val))
                        {
                            parentStyle = val.GetObjectAs<Style>();
                        }
                    }

                    
                }

                if(parentStyle == null)
                {
                    Debug.LogWarning("Couldn't find parent style '"+parentStyleName+"'");
                }
            }
        }

        /// <summary>
        /// Colour properties are converted with ConvertToColor before they are stored; setting the
        /// same id again replaces the earlier value.
        /// </summary>
        public void SetPropertyFromValue(StylePropertyId propertyId, DataValue value)
        {
            switch (propertyId)
            {
                case StylePropertyId.color:
                case StylePropertyId.hover_color:
                case StylePropertyId.foreground:
                case StylePropertyId.selected_color:
                    value.ConvertToColor();
                    break;
            }

            styleProperties[propertyId] = value;
        }

        /// <summary>
        /// Lookup order: this style's propertyId, then its fallback id, then the parent chain with
        /// the same pair; _COUNT means no fallback. E.g. if a child sets only the fallback and its
        /// parent sets the primary, the child's fallback value wins.
        /// </summary>
        public bool GetPropertyValue(StylePropertyId propertyId, out DataValue value, StylePropertyId fallbackPropertyId = StylePropertyId._COUNT)
        {
            if(styleProperties.TryGetValue(propertyId, out value))
                return true;

            if(fallbackPropertyId != StylePropertyId._COUNT && styleProperties.TryGetValue(fallbackPropertyId, out value))
            {
                return true;
            }

            return parentStyle != null && parentStyle.GetPropertyValue(propertyId, out value, fallbackPropertyId);
        }

        /// <summary>
        /// A found value that IsNone counts as absent: the method returns false with the default.
        /// The typed readers below follow the same rule.
        /// </summary>
        public bool GetPropertyValueAsFloat(StylePropertyId propertyId, out float value)
        {
            DataValue val;
            if (!GetPropertyValue(propertyId, out val) || val.IsNone())
            {
                value = 0.0f;
                return false;
            }

            value = val.GetFloat();
            return true;
        }

        public bool GetPropertyValueAsString(StylePropertyId propertyId, out string value)
        {
            DataValue val;
            if (!GetPropertyValue(propertyId, out val) || val.IsNone())
            {
                value = string.Empty;
                return false;
            }

            value = val.GetString();
            return true;
        }

        public bool GetPropertyValueAsObject(StylePropertyId propertyId, out object value)
        {
            DataValue val;
            if (!GetPropertyValue(propertyId, out val) || val.IsNone())
            {
                value = null;
                return false;
            }

            value = val.GetObject();
            return true;
        }


        public bool GetPropertyValueAsBool(StylePropertyId propertyId, out bool value)
        {
            DataValue val;
            if (!GetPropertyValue(propertyId, out val) || val.IsNone())
            {
                value = false;
                return false;
            }

            value = val.GetBool();
            return true;
        }
        /// <summary>
        /// Reuses a Style already stored at "style.&lt;name&gt;", so redefining it updates that
        /// object in place; otherwise it creates a new one. The parent name is replaced only when
        /// the definition gives one. The "properties" entry is evaluated to a dictionary from
        /// property ids to values, and each pair is applied; any other entry is evaluated and set
        /// only when its expression is non-empty, and an empty one is logged as an error.
        /// </summary>
        public static Style FromStyleDefinition(StyleDefinition definition, RenpyExecutionContext context)
        {
            Style sty = null;

            object def;
            if(context.TryGetVariableObject("style."+definition.name, out def))
            {
                sty = def as Style;
            }

            if(sty == null)
                sty = new Style();

            sty.name = definition.name;
            if(!string.IsNullOrEmpty(definition.parentStyle))
            {
                sty.parentStyleName = definition.parentStyle;
            }

            foreach (var t in definition.properties)
            {
                if ((!t.expression.IsEmpty()) && t.propertyId != StylePropertyId.properties)
                {
                    var val = ExpressionRuntime.Execute(t.expression, context);
                    sty.SetPropertyFromValue(t.propertyId, val);
                }
                else if(t.propertyId == StylePropertyId.properties)
                {
                    var val = ExpressionRuntime.Execute(t.expression, context);
                    var dict = val.GetObjectAs<Dictionary<StylePropertyId, DataValue>>();
                    foreach (var kvp in dict)
                    {
                        sty.SetPropertyFromValue(kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    Debug.LogError(string.Format("Unsupported control property: {0}", t.propertyId));
                }
            }

            return sty;
        }

        public Style GetParentStyle()
        {
            return parentStyle;
        }

        /// <summary>
        /// Sets both the link and the name, so a later SetupParentStyle resolves to the same style.
        /// </summary>
        public void SetParentStyle(Style style)
        {
            parentStyle = style;
            parentStyleName = style.name;
        }
    }

    /// <summary>
    /// Compiles the expression when the string is non-empty; otherwise expression keeps its
    /// default.
    /// </summary>
    [System.Serializable]
    public class StyleProperty
    {
        public StylePropertyId propertyId;
        public CompiledExpression expression;

        public StyleProperty(StylePropertyId propertyId, string expressionStr)
        {
            this.propertyId = propertyId;
            if (!string.IsNullOrEmpty(expressionStr))
            {
                expression = SimpleExpressionEngine.Parser.Compile(expressionStr);
            }
        }
    }

    /// <summary>
    /// Parse-time record of a style. Add parses the property name case-insensitively into
    /// StylePropertyId, and Enum.Parse throws ArgumentException for unknown names.
    /// </summary>
    [System.Serializable]
    public class StyleDefinition
    {
        public string name;
        public string parentStyle;
        public List<StyleProperty> properties;

        public StyleDefinition()
        {
            properties = new List<StyleProperty>();
        }

        public void Add(string name, string expressionStr)
        {
            StylePropertyId propertyId = (StylePropertyId)Enum.Parse(typeof(StylePropertyId), name, true);
            properties.Add(new StyleProperty(propertyId, expressionStr));
        }
    }

    /// <summary>
    /// Unity asset that collects style definitions during parsing; OnParseBegin empties it before a
    /// new parse.
    /// </summary>
    public class StyleDefinitions : ScriptableObject
    {
        public List<StyleDefinition> styles;

        public StyleDefinitions()
        {
            styles = new List<StyleDefinition>();
        }

        public void OnParseBegin()
        {
            styles.Clear();
        }

        /// <summary>
        /// A new name is appended. For an existing name, a conflicting non-empty parent or
        /// properties on both sides makes the new definition replace the old, with a warning.
        /// Otherwise the two merge: the parent comes from the new definition if it gives one, and
        /// properties come from it if it has any. E.g. old {no parent, 3 props} plus new {parent
        /// "default", 0 props} keeps the 3 props and sets the parent to "default".
        /// </summary>
        public void Add(StyleDefinition definition)
        {
            int index = styles.FindIndex(ind => ind.name == definition.name);
            if (index >= 0)
            {
                StyleDefinition other = styles[index];
                bool defProps = definition.properties.Count > 0;
                bool defParentStyle = !string.IsNullOrEmpty(definition.parentStyle);
                if ((defParentStyle && !string.IsNullOrEmpty(other.parentStyle) && other.parentStyle != definition.parentStyle)
                    || (defProps && other.properties.Count > 0))
                {
                    // Overriding needed
                    styles[index] = definition;
                    Debug.LogWarning(String.Format("Style {0} already exists and cannot be merged, overriding instead", definition.name));
                }
                else
                {
                    if (defParentStyle)
                    {
                        other.parentStyle = definition.parentStyle;
                    }
                    if (defProps)
                    {
                        other.properties = definition.properties;
                    }
                }
            }
            else
            {
                styles.Add(definition);
            }
        }

        /// <summary>
        /// Copies only the list: the StyleDefinition objects stay shared with the source.
        /// </summary>
        public void SetAll(StyleDefinitions original)
        {
            styles = new List<StyleDefinition>(original.styles);
        }
    }
}
