namespace VALMEBEX.Player.UI.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The program's images: the unknown album cover and the tag icons (Resources.resx).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("VALMEBEX.Player.UI.Properties.Resources", typeof(Resources).Assembly);
                }
                return _resourceManager;
            }
        }

        internal static Bitmap ImgUnknownAlbumCover
        {
            get { return (Bitmap)ResourceManager.GetObject("ImgUnknownAlbumCover"); }
        }
    }
}
