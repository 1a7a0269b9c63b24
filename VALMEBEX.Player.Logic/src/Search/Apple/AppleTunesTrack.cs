/*
 * A search-result track that adds a track number and a store country code to the base Track. Each
 * setter raises a change notification only when the value actually differs.
 */
using VALMEBEX.Player.InfoSearch.Models;

namespace VALMEBEX.Player.Logic.Search.Apple
{
    public class AppleTunesTrack : Track
    {
        #region Private fields

        private int _trackNumber;
        private string _country;

        #endregion


        #region Public properties

        public int TrackNumber
        {
            get { return _trackNumber; }
            set
            {
                // Comparing first means assigning the same value again raises no PropertyChanged
                // event.
                if (_trackNumber == value)
                    return;
                _trackNumber = value;
                OnPropertyChanged("TrackNumber");
            }
        }

        public string Country
        {
            get { return _country; }
            set
            {
                if (_country == value)
                    return;
                _country = value;
                OnPropertyChanged("Country");
            }
        }

        #endregion
    }
}
