// STAND-IN for XNA 3.1's ResolveTexture2D and GraphicsDevice.ResolveBackBuffer, which MonoGame 3.8
// lacks: a plain Texture2D that ResolveBackBuffer fills with MonoGame's GetBackBufferData.
namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>A texture the back buffer is copied into.</summary>
    public class ResolveTexture2D : Texture2D
    {
        public ResolveTexture2D(GraphicsDevice device, int width, int height, int numberLevels, SurfaceFormat format)
            : base(device, width, height, numberLevels > 1, format) { }
    }

    public static class CResolveBackBuffer
    {
        /// <summary>Copies the back buffer into the texture (same size and format).</summary>
        public static void ResolveBackBuffer(this GraphicsDevice device, ResolveTexture2D texture)
        {
            Color[] data = new Color[texture.Width * texture.Height];
            device.GetBackBufferData(data);
            texture.SetData(data);
        }
    }
}
