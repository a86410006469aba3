using System;
using UnityEngine.Serialization;

namespace RenpyParser
{
    /// <summary>
    /// Records a define's type, its argument strings and a method or variable name, and RenpyDefine
    /// pairs that record with a key. The text is fetched by key from the script's globals and
    /// interpolated when ToInterpolate is set.
    /// </summary>
    [Serializable]
    public struct DefineData {
        public string[] args;
        public RenpyDefineType defineType;
        public string methodOrVariableName;

        public DefineData(string[] args, RenpyDefineType defineType, string methodOrVariableName) {
            this.args = args;
            this.defineType = defineType;
            this.methodOrVariableName = methodOrVariableName;
        }
    }

    [Serializable]
    class RenpyDefine :
        Line,
        ITextual
    {
        public RenpyDefine(string key, DefineData value, bool to_interpolate)
        {
            Key = key;
            Value = value;
            ToInterpolate = to_interpolate;
        }

        public string Key { get; }
        public DefineData Value { get; }
        public bool ToInterpolate { get; }

        public string GetInterpolatedText(string tag, RenpyScript renpyScript)
        {
            return renpyScript.GetGlobalText(Key, ToInterpolate);
        }

        /// <summary>
        /// Valid only when methodOrVariableName is null or empty.
        /// </summary>
        public override bool IsValid()
        {
            return string.IsNullOrEmpty(Value.methodOrVariableName); ;
        }
    }
}
