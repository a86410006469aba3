/*
 * An if/elif/else chain: its contents are the Conditional branches in order.
 */
namespace RenpyParser
{
    using System;

    [Serializable]
    class RenpyIfElse : IterableContainer
    {
        public RenpyIfElse()
        {
            InitializeContainer();
        }

        public RenpyIfElse(RenpyBlock parent) : this()
        {
            Parent = parent;
        }

        public override bool IsValid()
        {
            return true;
        }
    }
}
