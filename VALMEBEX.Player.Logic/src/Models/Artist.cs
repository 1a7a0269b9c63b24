/*
 * Holds an artist's fixed name and its cover for views to bind to. The cover properties notify
 * only when the value changes, and the image is compared by reference.
 */
using System;

using VALMEBEX.Player.Logic.Images;

namespace VALMEBEX.Player.Logic.Models
{
    public class Artist : ModelBase
    {
        public Artist(string name)
        {
            // An empty name is rejected as well as a null one, and both are reported as
            // ArgumentNullException. The name cannot change afterwards.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            
            Name = name;
        }

        public string Name { get; private set; }
        public IImage Cover { get { return _cover; } set { if (ReferenceEquals(_cover, value)) return; _cover = value; NotifyPropertyChanged("Cover"); } }
        public string CoverUrl { get { return _coverUrl; } set { if (_coverUrl == value) return; _coverUrl = value; NotifyPropertyChanged("CoverUrl"); } }

        private IImage _cover;
        private string _coverUrl;
    }
}
