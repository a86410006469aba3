/*
 * One option of a menu: the id of its text, whether that text is interpolated, an optional
 * condition (empty means always shown) and the lines it runs when picked.
 */
namespace RenpyParser
{
    using System;
    using SimpleExpressionEngine;

    [Serializable]
    public class RenpyMenuChoice : IterableContainer
    {
        public int TextID { get; }
        public bool ToInterpolate { get; }
        public CompiledExpression condition;

        public RenpyMenuChoice(int textID, bool toInterpolate, CompiledExpression condition, RenpyBlock parent = null)
        {
            InitializeContainer();
            TextID = textID;
            ToInterpolate = toInterpolate;
            this.condition = condition;
            Parent = parent;
        }

        public override bool IsValid()
        {
            return TextID != 0;
        }
    }
}
