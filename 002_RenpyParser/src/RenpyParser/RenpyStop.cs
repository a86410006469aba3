/*
 * Carries a stop command: ToWrapper returns the stored Stop object, and the line is valid only
 * when StopData is non-empty.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;
    using UnityEngine.Serialization;

    [Serializable]
    public class RenpyStop : Line, IWrappable
    {
        public Stop stop;

        public string StopData { get; }

        public override bool IsValid()
        {
            return !string.IsNullOrEmpty(StopData);
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return stop;
        }
    }
}
