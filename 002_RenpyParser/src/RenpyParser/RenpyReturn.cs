/*
 * An empty dummy line that adds nothing to DummyLine, standing for a return statement.
 */
namespace RenpyParser
{
    using System;


    [Serializable]
    public class RenpyReturn : DummyLine
    {
    }
}
