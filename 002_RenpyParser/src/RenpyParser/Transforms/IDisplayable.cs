/*
 * A line that puts something on screen (an image, a solid, a text...): it runs like any ATL
 * transform, and the script queues it until the next "with".
 */
namespace RenPyParser.Transforms
{
    public interface IDisplayable : ITransform
    {
    }
}
