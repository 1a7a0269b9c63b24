/*
 * Declares creating an IInfoSearcher suited to a given search request type.
 */
namespace VALMEBEX.Player.Logic.Search
{
    using System;

    using VALMEBEX.Player.PluginCommons;
    
    public interface IInfoSearcherFactory
    {
        IInfoSearcher Create(Type searchRequestType);
    }
}
