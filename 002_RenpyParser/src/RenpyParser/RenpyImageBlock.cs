/*
 * A named block for image definitions that passes its label to RenpyBlock and sets nothing else.
 */
namespace RenpyParser
{
    public class RenpyImageBlock : RenpyBlock
    {
        public bool NestedShowBlock { get; }

        public string Data { get; }

        public RenpyImageBlock(string label) : base(label)
        {
        }
    }
}
