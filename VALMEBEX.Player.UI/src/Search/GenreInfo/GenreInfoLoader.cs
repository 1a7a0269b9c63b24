/*
 * Loads a genre's top artists from Last.fm's tag.gettopartists in the background, with each
 * artist's picture address, and adds them on the GUI thread. A genre that is loading or loaded
 * is left alone; a failed one may be loaded again.
 */
using System;
using System.Threading.Tasks;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Threading;
using SharpJSON;

namespace VALMEBEX.Player.UI.Search.GenreInfo
{
    public class GenreInfoLoader : IGenreInfoLoader
    {
        private const string TopArtistsUrlTemplate = "http://ws.audioscrobbler.com/2.0/?method=tag.gettopartists&format=json&tag={0}&limit={1}&api_key={2}";

        private readonly int _maxTopArtists;

        public GenreInfoLoader(int maxTopArtists)
        {
            _maxTopArtists = maxTopArtists;
        }

        public void LoadInfoFor(Genre genre)
        {
            if (genre.IsLoading || genre.IsLoaded)
            {
                return;
            }

            genre.IsLoading = true;
            genre.IsLoadingFailed = false;
            Task.Factory.StartNew(() => Load(genre));
        }

        private void Load(Genre genre)
        {
            try
            {
                var url = string.Format(TopArtistsUrlTemplate, Uri.EscapeDataString(genre.Name), _maxTopArtists, LastFmApiKeyStorage.GetKey());
                var artists = new JSONObject(WebHelper.GetAllWebContentAsText(url)).GetJSONObject("topartists").GetJSONArray("artist");
                for (int i = 0; i < artists.Length; i++)
                {
                    var artistJson = artists.GetJSONObject(i);
                    var artist = new Artist(artistJson.GetString("name")) { CoverUrl = GetLargestImageUrl(artistJson.GetJSONArray("image")) };
                    GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => genre.TopArtists.Add(artist));
                }
                genre.IsLoaded = true;
            }
            catch (Exception)
            {
                genre.IsLoadingFailed = true;
            }
            finally
            {
                genre.IsLoading = false;
            }
        }

        /// <summary>
        /// Last.fm lists the pictures from the smallest up; the last one that has an address wins.
        /// </summary>
        private static string GetLargestImageUrl(JSONArray images)
        {
            string url = null;
            for (int i = 0; i < images.Length; i++)
            {
                var imageUrl = images.GetJSONObject(i).GetString("#text");
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    url = imageUrl;
                }
            }
            return url;
        }
    }
}
