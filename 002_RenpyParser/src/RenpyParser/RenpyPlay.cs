/*
 * Carries a play command: ToWrapper returns the stored Play object, and the line is valid only
 * when PlayData is non-empty.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;

    [Serializable]
    public class RenpyPlay : Line, IWrappable
    {
        public string PlayData { get; }

        public Play play;


        public override bool IsValid()
        {
            return !string.IsNullOrEmpty(PlayData);
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return play;
        }
    }
}
