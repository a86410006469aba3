/*
 * Marks a jump to a line index, with a flag for jumping to the parent; public fields back the
 * properties so they serialise, and the line is always valid.
 */
namespace RenpyParser
{
    using System;

    [Serializable]
    public class RenpyForkGoToLine : Line
    {
        public int targetLine;
        public bool parentJump;

        public RenpyForkGoToLine(int targetLine, bool parentJump)
        {
            TargetLine = targetLine;
            ParentJump = parentJump;
        }

        public override bool IsValid()
        {
            return true;
        }

        public int TargetLine { get => targetLine; set => targetLine = value; }

        public bool ParentJump { get => parentJump; set => parentJump = value; }
    }
}
