/*
 * Holds an unconditional jump to a line index; the public field backs TargetLine so it serialises,
 * and the line is always valid.
 */
namespace RenpyParser
{
    using System;


    [Serializable]
    public class RenpyGoToLine : Line
    {
        public int targetLine;

        public RenpyGoToLine(int targetLine)
        {
            TargetLine = targetLine;
        }

        public override bool IsValid()
        {
            return true;
        }

        public int TargetLine { get => targetLine; set => targetLine = value; }
    }
}
