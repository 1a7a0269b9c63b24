/*
 * A mutable width-and-height pair, copied by value on every assignment.
 */
namespace VALMEBEX.Player.Logic.Images
{
  public struct ImageSize
  {
    public ImageSize(int width, int height)
      : this()
    {
      Width = width;
      Height = height;
    }

    public int Width { get; set; }

    public int Height { get; set; }
  }
}
