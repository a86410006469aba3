/*
 * Holds a jump to a line index paired with a timeout value; both are public fields behind
 * properties so they serialise, and the line is always valid.
 */
namespace RenpyParser
{
    using System;


    [Serializable]
    public class RenpyGoToLineTimeout : Line
    {
        public int targetLine;
        public float timeout;

        public RenpyGoToLineTimeout(int targetLine, float timeout)
        {
            TargetLine = targetLine;
            Timeout = timeout;
        }

        public override bool IsValid()
        {
            return true;
        }

        public int TargetLine { get => targetLine; set => targetLine = value; }
        public float Timeout { get => timeout; set => timeout = value; }
    }
}
