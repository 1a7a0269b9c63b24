namespace VALMEBEX.Player.UI.Properties
{
    using System.Resources;

    /// <summary>
    /// The interface strings (Player_UI.resx and its es-ES, pt-BR and it-IT translations).
    /// </summary>
    internal class Player_UI
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("VALMEBEX.Player.UI.Properties.Player_UI", typeof(Player_UI).Assembly);
                }
                return _resourceManager;
            }
        }
    }
}
