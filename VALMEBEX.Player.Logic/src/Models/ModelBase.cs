/*
 * Base for models that notify bindings of property changes by name.
 */
using System.ComponentModel;

namespace VALMEBEX.Player.Logic.Models
{
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            // The handler is copied first, so an unsubscribe on another thread between the check
            // and the call can't lead to invoking null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
