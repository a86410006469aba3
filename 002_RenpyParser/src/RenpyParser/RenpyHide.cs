/*
 * Carries a hide command: ToWrapper returns the stored Hide object as is, and the line is always
 * valid, whatever HideData holds.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;
    using UnityEngine.Serialization;

    [Serializable]
    public class RenpyHide : Line, IWrappable
    {
        public string HideData;

        public Hide hide;

        public override bool IsValid()
        {
            return true;
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return hide;
        }
    }
}
