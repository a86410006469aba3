/*
 * Context that answers every lookup and call with one shared empty-string value and ignores all
 * writes, so expressions can run without a real environment.
 */
using System.Collections.Generic;

namespace SimpleExpressionEngine
{
    public class NullContext : IContext
    {
        public static readonly NullContext Null = new NullContext();
        public static readonly DataValue DefaultString = new DataValue("");

        /// <summary>
        /// Returns true for every name, so unknown variable names never throw.
        /// </summary>
        public bool ResolveVariable(string name, out DataValue value)
        {
            value = DefaultString;
            return true;
        }

        /// <summary>
        /// Discards the value; later reads still return DefaultString.
        /// </summary>
        public void SetVariable(string name, DataValue value)
        {
        }

        public bool CallFunction(string name, DataValue[] arguments, Dictionary<string, DataValue> namedArguments, out DataValue outputValue)
        {
            outputValue = DefaultString;
            return true;
        }

        public bool ResolveAttribute(DataValue objRef, string name, out DataValue value)
        {
            value = DefaultString;
            return true;
        }
        public void SetAttribute(DataValue objRef, string name, DataValue value)
        {
            
        }

        /// <summary>
        /// Ignores the object, name and arguments and reports success.
        /// </summary>
        public bool CallMethod(DataValue objRef, string name, DataValue[] arguments,
            Dictionary<string, DataValue> namedArguments, out DataValue outputValue)
        {
            outputValue = DefaultString;
            return true;
        }
    }
}
