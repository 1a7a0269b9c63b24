/*
 * Void delegates taking zero to three arguments of any types, used for events.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public delegate void GenericEventHandler();

    public delegate void GenericEventHandler<T>(T t);

    public delegate void GenericEventHandler<T, U>(T t, U u);

    public delegate void GenericEventHandler<T, U, V>(T t, U u, V v);
}
