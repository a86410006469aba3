/*
 * Because this is a Flags enum, a block can carry several attributes at once; for example, Show |
 * Replace is 5, and None (0) means no flag is set.
 */
using System;

namespace RenpyParser
{
    [Flags]
    public enum RenpyBlockAttributes
    {
        None = 0,
        Show = 1,
        Hide = 2,
        Replace = 4,
    };
}
