/*
 * Holds one album's details and its track list for views to bind to. Each settable property
 * returns early when the new value equals the stored one. Otherwise it stores the value and raises
 * a change notification named after the property, so views refresh only on real changes. Strings
 * and the nullable year compare by value, but Cover compares by reference, so a different image
 * object with the same content still notifies. The unknown-album and unknown-artist flags can only
 * be set through the constructor.
 */
using System.Collections.ObjectModel;

using VALMEBEX.Player.Logic.Images;

namespace VALMEBEX.Player.Logic.Models
{
    public class Album : ModelBase
    {
        public Album(string name, string artistName, int? year = null, bool isUnknownAlbum = false, bool isUnknownArtist = false)
        {
            Name = name;
            ArtistName = artistName;
            Year = year;            
            IsUnknownAlbum = isUnknownAlbum;
            IsUnknownArtist = isUnknownArtist;
            // Tracks is created once here and never replaced, so views follow additions through
            // the collection's own change events.
            Tracks = new ObservableCollection<Track>();                    
        }
      
        public string Name { get { return _name; } set { if (_name == value) return; _name = value; NotifyPropertyChanged("Name"); } }
        public string ArtistName { get { return _artistName; } set { if (_artistName == value) return; _artistName = value; NotifyPropertyChanged("ArtistName"); } }
        public int? Year { get { return _year; } set { if (_year == value) return; _year = value; NotifyPropertyChanged("Year"); } }
        public IImage Cover { get { return _cover; } set { if (ReferenceEquals(_cover, value)) return; _cover = value; NotifyPropertyChanged("Cover"); } }
        public bool IsUnknownAlbum { get { return _isUnknownAlbum; } private set { if (_isUnknownAlbum == value) return; _isUnknownAlbum = value; NotifyPropertyChanged("IsUnknownAlbum"); } }
        public string CoverUrl { get { return _coverUrl; } set { if (_coverUrl == value) return; _coverUrl = value; NotifyPropertyChanged("CoverUrl"); } }
        public string LargeCoverUrl { get { return _largeCoverUrl; } set { if (_largeCoverUrl == value) return; _largeCoverUrl = value; NotifyPropertyChanged("LargeCoverUrl"); } }
        public bool IsUnknownArtist { get { return _isUnknownArtist; } private set { if (_isUnknownArtist == value) return; _isUnknownArtist = value; NotifyPropertyChanged("IsUnknownArtist"); } }
        public ObservableCollection<Track> Tracks { get; private set; }

        private string _name;
        private string _artistName;
        private string _coverUrl;
        private string _largeCoverUrl;
        private int? _year;
        private IImage _cover;
        private bool _isUnknownAlbum;
        private bool _isUnknownArtist;
    }
}
