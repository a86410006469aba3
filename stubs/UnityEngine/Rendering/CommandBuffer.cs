// Stand-in for the Unity engine (not the real engine): UnityEngine.Rendering command buffers that record nothing.
namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(Texture texture) { this.texture = texture; }
        internal Texture texture { get; }
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);
    }

    public class CommandBuffer
    {
        public void Blit(Texture source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
    }
}
