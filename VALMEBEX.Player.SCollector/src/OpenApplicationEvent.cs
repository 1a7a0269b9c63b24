/*
 * Marker event that GoogleAnalyticsSender reports as an application open.
 */
namespace VALMEBEX.Player.SCollector
{
    public class OpenApplicationEvent : IEvent
    {
    }
}
