// Stand-in for the Unity engine (not the real engine): UnityEngine.Object (placeholder until the object model lands).
namespace UnityEngine
{
    public class Object
    {
    }
}
