/*
 * An empty dummy line that adds nothing to DummyLine, standing for a no-op in the script.
 */
namespace RenpyParser
{
    using System;


    [Serializable]
    public class RenpyNOP : DummyLine
    {
    }
}
