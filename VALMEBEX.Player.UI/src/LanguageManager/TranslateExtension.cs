/*
 * XAML markup extension that turns a resource key into a one-way binding to the Value of a new
 * TranslationData for that key, so the bound property follows that object's change notifications.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace VALMEBEX.Player.UI.LanguageManager
{
    public class TranslateExtension : MarkupExtension
    {
        private string _key;

        public TranslateExtension(string key)
        {
            _key = key;
        }

        /// <summary>
        /// Lets XAML writers map Key back to the constructor argument.
        /// </summary>
        [ConstructorArgument("key")]
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = new Binding("Value")
            {
                Source = new TranslationData(_key),
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }
    }
}
