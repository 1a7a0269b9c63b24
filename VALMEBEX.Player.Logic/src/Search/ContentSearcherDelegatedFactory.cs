/*
 * Creates searchers by calling the delegate given to the constructor, so each Create returns
 * whatever that delegate returns.
 */
using System;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Search
{
    public class ContentSearcherDelegatedFactory : IContentSearcherFactory
    {
        private readonly Func<IContentSearcher> _create;

        public ContentSearcherDelegatedFactory(Func<IContentSearcher> create)
        {
            _create = create;
        }

        public IContentSearcher Create()
        {
            return _create();
        }
    }
}
