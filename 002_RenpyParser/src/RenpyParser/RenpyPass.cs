/*
 * An empty dummy line that adds nothing to DummyLine, standing for a pass statement.
 */
namespace RenpyParser
{
    using System;


    [Serializable]
    class RenpyPass : DummyLine
    {
    }
}
