/*
 * Models a music genre by name, with its list of top artists and three loading flags a view can
 * bind to. Each flag raises PropertyChanged only when its value actually changes. The flags are
 * set independently, so nothing here keeps them from being true at the same time.
 */
using System;
using System.Collections.ObjectModel;

namespace VALMEBEX.Player.Logic.Models
{
    public class Genre : ModelBase
    {
        bool _isLoading;
        bool _isLoaded;
        bool _isLoadingFailed;

        public Genre(string name)
        {
            // A null name and an empty name are both rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            Name = name;
            // The collection is created once and only its contents change, so bindings to it stay
            // valid.
            TopArtists = new ObservableCollection<Artist>();
        }

        public string Name { get; private set; }
        public ObservableCollection<Artist> TopArtists { get; private set; }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                if (_isLoading == value)
                {
                    return;
                }
                _isLoading = value;

                NotifyPropertyChanged("IsLoading");
            }
        }

        public bool IsLoaded
        {
            get
            {
                return _isLoaded;
            }
            set
            {
                if (_isLoaded == value)
                {
                    return;
                }
                _isLoaded = value;

                NotifyPropertyChanged("IsLoaded");
            }
        }

        public bool IsLoadingFailed
        {
            get
            {
                return _isLoadingFailed;
            }
            set
            {
                if (_isLoadingFailed == value)
                {
                    return;
                }
                _isLoadingFailed = value;

                NotifyPropertyChanged("IsLoadingFailed");
            }
        }
    }
}
