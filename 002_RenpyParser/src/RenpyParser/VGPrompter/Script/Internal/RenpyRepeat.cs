/*
 * Marks a repeat point in a script and carries no data.
 */
using RenpyParser;

namespace RenPyParser.VGPrompter.Script.Internal
{
    public class RenpyRepeat : RenpyParser.Line
    {
        public RenpyRepeat()
        {
        }
    }
}
