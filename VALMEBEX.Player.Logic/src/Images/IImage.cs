/*
 * Wraps a platform image object along with its width, height and combined size.
 */
namespace VALMEBEX.Player.Logic.Images
{
    public interface IImage
    {
        object NativeImage { get; }
        int Width { get; }
        int Height { get; }
        ImageSize Size { get; }
    }
}
