/*
 * The binding source TranslateExtension makes for one key: Value is the key's text in the current
 * language, and a language change tells the binding to read it again.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace VALMEBEX.Player.UI.LanguageManager
{
    public class TranslationData : IWeakEventListener, INotifyPropertyChanged
    {
        private readonly string _key;

        public TranslationData(string key)
        {
            _key = key;
            LanguageChangedEventManager.AddListener(TranslationManager.Instance, this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public object Value
        {
            get { return TranslationManager.Instance.Translate(_key); }
        }

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType != typeof(LanguageChangedEventManager))
            {
                return false;
            }

            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs("Value"));
            }
            return true;
        }
    }
}
