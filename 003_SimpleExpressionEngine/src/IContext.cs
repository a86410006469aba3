/*
 * Callback contract the engine uses to read and write variables and object attributes, and to call
 * functions and methods. Each resolve or call method returns whether it handled the request and
 * passes its result through the out value.
 */
using System.Collections.Generic;

namespace SimpleExpressionEngine
{
    public interface IContext
    {
        bool ResolveVariable(string name, out DataValue value);
        void SetVariable(string name, DataValue value);
        /// <summary>
        /// Positional arguments arrive in order, and named arguments are keyed by the name written
        /// in the call.
        /// </summary>
        bool CallFunction(string name, DataValue[] arguments, Dictionary<string, DataValue> namedArguments, out DataValue outputValue);
        bool ResolveAttribute(DataValue objRef, string name, out DataValue value);
        void SetAttribute(DataValue objRef, string name, DataValue value);
        bool CallMethod(DataValue objRef, string name, DataValue[] arguments, Dictionary<string, DataValue> namedArguments, out DataValue outputValue);
    }
}
