/*
 * Builds the address of the payment page in the FastSpring store: the product page (the button
 * id, or the default product) with the user's parameters appended.
 */
using System;

namespace VALMEBEX.Player.UI.Licensing
{
    public class FastSpringPaymentLinkGenerator
    {
        private const string ProductUrlTemplate = "https://sites.fastspring.example/valmebex/instant/{0}?{1}";
        private const string DefaultProduct = "tracksunlimited";

        private readonly FastSpringAdvancedPaymentParameterBuilder _parameterBuilder;

        public FastSpringPaymentLinkGenerator(FastSpringAdvancedPaymentParameterBuilder parameterBuilder)
        {
            _parameterBuilder = parameterBuilder;
        }

        public string Generate(string buttonId)
        {
            var product = string.IsNullOrEmpty(buttonId) ? DefaultProduct : buttonId;
            return string.Format(ProductUrlTemplate, Uri.EscapeDataString(product), _parameterBuilder.Build());
        }
    }

    /// <summary>
    /// The query that tells the store who pays and from which version: the user id goes as the
    /// referrer, the version as a tag.
    /// </summary>
    public class FastSpringAdvancedPaymentParameterBuilder
    {
        private readonly Guid _userId;
        private readonly string _appVersion;

        public FastSpringAdvancedPaymentParameterBuilder(Guid userId, string appVersion)
        {
            _userId = userId;
            _appVersion = appVersion;
        }

        public string Build()
        {
            return "referrer=" + _userId.ToString("N") + "&tags=" + Uri.EscapeDataString("version=" + _appVersion);
        }
    }
}
