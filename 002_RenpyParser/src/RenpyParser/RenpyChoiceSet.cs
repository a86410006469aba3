/*
 * A container for the lines of one choice set under a parent block; IsValid always returns true,
 * though the Validate inherited from Container still rejects empty contents.
 */
using System;

namespace RenpyParser
{
    [Serializable]
    class RenpyChoiceSet :
        IterableContainer
    {
        public RenpyChoiceSet()
        {
            InitializeContainer();
        }

        public RenpyChoiceSet(RenpyBlock parent)
            : this()
        {
            Parent = parent;
        }

        public override bool IsValid()
        {
            return true;
        }

        public string ToString()
        {
            return "CHOICE: ";
        }
    }
}
