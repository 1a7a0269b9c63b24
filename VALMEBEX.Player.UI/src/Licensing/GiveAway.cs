/*
 * Keys handed out in give-aways, which the key form refuses. This build lists none.
 */
namespace VALMEBEX.Player.UI.Licensing
{
    public static class GiveAway
    {
        public static readonly string[] Keys = new string[0];
    }
}
