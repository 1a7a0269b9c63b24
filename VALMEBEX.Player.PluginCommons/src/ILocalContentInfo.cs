/*
 * Content opened from a local file given by Path.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public interface ILocalContentInfo : IContentInfo
    {
        string Path { get; }
    }
}
