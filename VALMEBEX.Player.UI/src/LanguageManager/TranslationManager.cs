/*
 * The process-wide translator: hands keys to the provider for the current interface language and
 * announces a change of language through LanguageChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace VALMEBEX.Player.UI.LanguageManager
{
    public class TranslationManager
    {
        private static readonly TranslationManager _instance = new TranslationManager();

        private CultureInfo _currentLanguage;

        public static TranslationManager Instance
        {
            get { return _instance; }
        }

        public event EventHandler LanguageChanged;

        public ITranslationProvider TranslationProvider { get; set; }

        /// <summary>
        /// Until a language is set, the UI culture of the calling thread. Setting it makes the
        /// language the UI culture of this thread and of threads started later, so the resources
        /// are read in it.
        /// </summary>
        public CultureInfo CurrentLanguage
        {
            get { return _currentLanguage ?? Thread.CurrentThread.CurrentUICulture; }
            set
            {
                if (value.Equals(_currentLanguage))
                {
                    return;
                }

                _currentLanguage = value;
                Thread.CurrentThread.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
                var handler = LanguageChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        public IEnumerable<CultureInfo> Languages
        {
            get { return TranslationProvider != null ? TranslationProvider.Languages : Enumerable.Empty<CultureInfo>(); }
        }

        /// <summary>
        /// A key with no translation comes back as "!key!", so callers always get a string.
        /// </summary>
        public object Translate(string key)
        {
            var translation = TranslationProvider != null ? TranslationProvider.Translate(key) : null;
            return translation ?? string.Format("!{0}!", key);
        }
    }
}
