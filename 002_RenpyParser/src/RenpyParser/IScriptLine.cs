/*
 * Defines two contracts. The first is for objects that write their own state to a stream and
 * rebuild it on load. The second is for a provider that maps source text, or a numeric string id,
 * to its localised form. Saving and loading go through a supplied IFormatter, and Load also
 * receives the execution context and the Blocks so that an object can reattach to the script.
 */
using System.Runtime.CompilerServices;

namespace RenpyParser
{
    using System.IO;
    using UnityEngine;
    using SimpleExpressionEngine;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using RenPyParser.VGPrompter.DataHolders;

    /// <summary>
    /// Marks the runtime commands that script lines turn into (ToWrapper).
    /// </summary>
    public interface IScriptLine
    {
    }

    public interface ISaveable
    {
        /// <summary>
        /// Override this to save the data. 
        /// Do NOT relay on having the line with proper data here. Store as much data as you need to recreate.
        /// Make sure to fallback on method save all fails.
        /// </summary>
        void Save(Stream stream, IFormatter formatter);

        /// <summary>
        /// Override this to recreate anything that is not trivial (not basic types) 
        /// NOTE: use (this) rather than "current script line" because the current script line pointer is not set yet.
        /// NOTE 2 (this is confusing)  
        ///     In RawText, we want to restore the new outcome, but probably want everything else left as the save 
        ///       i.e. rather than restoring scriptline, we want the data members loaded only
        ///     In Block, we want to load the new scriptline (including the state etc)
        ///     in Repeat we may have to do something different... 
        ///     Yay!
        /// </summary>
        void Load(Stream stream, IFormatter formatter,RenpyExecutionContext context,Blocks blocks);

        /// <summary>
        /// PostLoad takes no stream or context, so anything it needs must already have been kept
        /// during Load.
        /// </summary>
        void PostLoad();
    }

    public enum LocalisedStringPostProcessing
    {
        None,
        ReplaceLineBreaks,
    }
    
    public interface ILocalisedTextProvider
    {
        /// <summary>
        /// Both overloads default the processing to None and the label to "persistent", so a caller
        /// can pass only the text or the id; the two forms differ only in how the source string is
        /// identified.
        /// </summary>
        string GetLocalisedString(string originalString, 
            LocalisedStringPostProcessing requiredProcessing = LocalisedStringPostProcessing.None,
            string label = "persistent", 
            bool ignoreSymbolsForEnglish = false);
        
        string GetLocalisedString(int originalStringID,
            LocalisedStringPostProcessing requiredProcessing = LocalisedStringPostProcessing.None,
            string label = "persistent", 
            bool ignoreSymbolsForEnglish = false);
    }
}
