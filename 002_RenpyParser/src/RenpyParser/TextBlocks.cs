/*
 * Declares serializable data holders for script definitions: a named float variable with an argv
 * field, and a method with its argument names, a return flag and body lines.
 */
using SimpleExpressionEngine;

namespace RenpyParser
{
    using RenpyParser;
    using System.Runtime.Serialization.Formatters;
    using System;
    public enum RenpyDefineType
    {
        VARIABLE,
        FUNCTIONCALL,
    }

    [Serializable]
    public struct RenpyVariable
    {
        public int argv;
        public string name;
        public float value;
    };

    [Serializable]
    public struct Method
    {
        public string name;
        public string[] argNames;
        public bool hasReturn;
        public string[] body;
    }
}
