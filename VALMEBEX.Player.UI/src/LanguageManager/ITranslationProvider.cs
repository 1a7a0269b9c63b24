/*
 * Translates a key into an object and lists the languages offered.
 */
using System.Collections.Generic;
using System.Globalization;

namespace VALMEBEX.Player.UI.LanguageManager
{
    public interface ITranslationProvider
    {
        object Translate(string key);

        IEnumerable<CultureInfo> Languages { get; }
    }
}
