/*
 * Declares a single Next call that returns an integer bounded by a caller-given maximum.
 */
namespace VALMEBEX.Player.Logic.Mobile.Models
{
    public interface IRandomProvider
    {
        int Next(int max);
    }
}
