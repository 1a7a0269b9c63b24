/*
 * A marker interface for events; it has no members.
 */
namespace VALMEBEX.Player.SCollector
{
    public interface IEvent
    {
    }
}
