/*
 * Carries a show command: the constructor builds a Show from the raw text, ToWrapper returns that
 * same object, and the line is always valid, even for empty text.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;
    using UnityEngine.Serialization;

    [Serializable]
    public class RenpyShow : Line, IWrappable
    {
        public string ShowData;

        public Show show;

        public RenpyShow(string showData)
        {
            ShowData = showData;
            show = new Show(showData);
        }

        public override bool IsValid()
        {
            return true;
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return show;
        }
    }
}
