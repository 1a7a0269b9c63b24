/*
 * Picks the info searcher for each search request: a YouTube link is looked up through the video's
 * own page and Last.fm; text, an artist's top tracks and an album's tracks go to the iTunes search
 * in the interface language. The language is read at each request, as the user may change it.
 */
using System;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Search.Apple;
using VALMEBEX.Player.Logic.Search.Requests;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher;

namespace VALMEBEX.Player.UI.Search
{
    public class InfoSearcherContextDependedFactory : IInfoSearcherFactory
    {
        private readonly IApplicationContext _applicationContext;

        public InfoSearcherContextDependedFactory(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
        }

        public IInfoSearcher Create(Type searchRequestType)
        {
            if (searchRequestType == typeof(YoutubeUrlSearchRequest))
            {
                return new YoutubeUrlInfoSearcher(new YoutubeUrlTrackInfoLastFmProvider());
            }

            return new AppleTunesInfoSearcher(_applicationContext.GlobalContext.TranslationManager.CurrentLanguage.TwoLetterISOLanguageName);
        }
    }
}
