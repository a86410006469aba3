/*
 * Carries an unlock command: the constructor builds an Unlock from the raw text, ToWrapper returns
 * that same object, and the line is always valid.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;
    using UnityEngine.Serialization;

    [Serializable]
    public class RenpyUnlock : Line, IWrappable
    {
        public string UnlockData;

        public Unlock unlock;

        public RenpyUnlock(string unlockData)
        {
            UnlockData = unlockData;
            unlock = new Unlock(unlockData);
        }

        public override bool IsValid()
        {
            return true;
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return unlock;
        }
    }
}
