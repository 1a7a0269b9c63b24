/*
 * Keeps the caller's list of cacheable objects and clears them all together by calling ClearCache
 * on each one in list order.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using System;
    using System.Collections.Generic;

    public class CacheController
    {
        private List<ICacheble> _cachebleObjects;

        public CacheController(List<ICacheble> cachebleObjects)
        {
            if (cachebleObjects == null)
            {
                throw new ArgumentNullException("cachebleObjects");
            }

            // The list is stored by reference, so objects the caller adds to it later are cleared
            // too.
            _cachebleObjects = cachebleObjects;
        }

        public void ClearCache()
        {
            foreach (var cachebleObject in _cachebleObjects)
            {
                cachebleObject.ClearCache();
            }
        }
    }
}
