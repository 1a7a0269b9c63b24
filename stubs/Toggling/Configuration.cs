/*
 * Stand-in for the feature-toggle library: the player asks Configuration.IsEnabled<T>() whether a
 * build feature is on. This build enables no toggle, and nothing can turn one on.
 */
namespace Toggling
{
    public static class Configuration
    {
        public static bool IsEnabled<T>()
        {
            return false;
        }
    }

    /// <summary>
    /// The free build's toggle: when on, every licence check passes. It is off in this build.
    /// </summary>
    public class FreeBuildToggle
    {
    }
}
