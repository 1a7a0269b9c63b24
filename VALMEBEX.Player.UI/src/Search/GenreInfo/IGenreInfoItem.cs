/*
 * A bindable genre entry with a name, settable top artists and a searching flag. GetInfo takes no
 * arguments and returns nothing, so its results can arrive only through TopArtists, the events or
 * property changes.
 */
using VALMEBEX.Miscellaneous.Interface;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace VALMEBEX.Player.UI.Search.GenreInfo
{
    public interface IGenreInfoItem : INotifyPropertyChanged
    {
        string Name { get; }

        ObservableCollection<Artist> TopArtists { get; set; }
        
        bool IsSearching { get; set; }

        event EventHandler Completed;

        event EventHandler ErrorOccurred;

        void GetInfo();
    }
}
