/*
 * Declares creating an IContentSearcher without any arguments.
 */
namespace VALMEBEX.Player.Logic.Search
{
    using VALMEBEX.Player.PluginCommons;
    
    public interface IContentSearcherFactory
    {
        IContentSearcher Create();
    }
}
