/*
 * A default statement holding a key and a value; its text is looked up by Key in the script's
 * globals rather than read from Value.
 */
namespace RenpyParser
{
    class RenpyDefault :
        Line,
        ITextual
    {
        public RenpyDefault(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }
        public bool ToInterpolate { get; }

        public string GetInterpolatedText(string tag, RenpyScript renpyScript)
        {
            return renpyScript.GetGlobalText(Key, ToInterpolate);
        }
    }
}
