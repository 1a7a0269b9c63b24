/*
 * Supplies translated strings from a ResourceManager over .resx resources and reports the fixed
 * set of cultures the interface offers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace VALMEBEX.Player.UI.LanguageManager
{
    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(string baseName, Assembly assembly)
        {
            _resourceManager = new ResourceManager(baseName, assembly);
        }

        public ResxTranslationProvider(ResourceManager resourceManager)
        {
            if(resourceManager == null)
            {
                throw new ArgumentNullException("resourceManager");
            }

            _resourceManager = resourceManager;
        }

        public object Translate(string key)
        {
            // GetString looks the key up for the current UI culture, falls back through parent
            // cultures to the neutral resources, and returns null when no resource has that key.
            return _resourceManager.GetString(key);
        }

        public IEnumerable<CultureInfo> Languages
        {
            get
            {
                // New CultureInfo objects are built on every enumeration, always in this order, so
                // callers get the same four cultures each time.
                yield return new CultureInfo("en-US");
                yield return new CultureInfo("es-ES");
                yield return new CultureInfo("pt-BR");
                yield return new CultureInfo("it-IT");
            }
        }
    }
}
