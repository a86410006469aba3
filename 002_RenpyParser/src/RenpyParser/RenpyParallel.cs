/*
 * A container for the lines of a parallel block. Both constructors initialise the container; the
 * second also sets the parent block. The block is always valid.
 */
namespace RenpyParser
{
    using System;


    [Serializable]
    class RenpyParallel : IterableContainer
    {
        public RenpyParallel()
        {
            InitializeContainer();
        }

        public RenpyParallel(RenpyBlock parent):this()
        {
            Parent = parent;
        }

        public override bool IsValid()
        {
            return true;
        }

        public string ToString()
        {
            return "PARALLEL: ";
        }
    }
}
