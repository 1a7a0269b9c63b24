/*
 * Each language member carries its culture code in a System.ComponentModel Description attribute.
 */
using System.ComponentModel;

namespace VALMEBEX.Player.UI.Settings
{
    public enum SupportedCulture
    {
        [Description("en-US")]
        en_US,
          [Description("es-ES")]
        es_ES,
          [Description("pt-BR")]
        pt_BR,
          [Description("it-IT")]
        it_IT,
           [Description("de-DE")]
        de_DE,
          /// <summary>
          /// This member's Description is the neutral code "fr", not the regional code its name
          /// suggests.
          /// </summary>
          [Description("fr")]
        fr_FR,
        [Description("nl")]
        nl,
          [Description("Unknown")]
        Unknown
    }
}
