/*
 * Raises delegates so that a null delegate does nothing and each subscriber is called on its own.
 * Any exception from one handler is caught and dropped, so the remaining handlers still run. The
 * typed Raise extension methods all pass their arguments to one shared loop, so callers can write
 * SomeEvent.Raise(...) on an event field that may have no subscribers.
 */
using System;
using System.ComponentModel;
using VALMEBEX.Player.PluginCommons;


namespace VALMEBEX.Miscellaneous.Tools
{
    public static class EventsHelper
    {
        static void UnsafeRaise(Delegate del, params object[] args)
        {
            if (del == null)
                return;

            // Walking the invocation list, instead of invoking the multicast delegate once, stops
            // a throwing handler from skipping the handlers after it.
            foreach (Delegate d in del.GetInvocationList())
            {
                try 
	            {
                    d.DynamicInvoke(args);
	            }
                catch (Exception) { }
            }
        }

        public static void Raise(this Action action) { UnsafeRaise(action); }
        public static void Raise(this GenericEventHandler del) { UnsafeRaise(del); }
        public static void Raise<T>(this GenericEventHandler<T> del, T t) { UnsafeRaise(del, t); }
        public static void Raise<T, U>(this GenericEventHandler<T, U> del, T t, U u) { UnsafeRaise(del, t, u); }
        public static void Raise<T, U, V>(this GenericEventHandler<T, U, V> del, T t, U u, V v) { UnsafeRaise(del, t, u, v); }
        public static void Raise(this EventHandler del, object sender, EventArgs args) { UnsafeRaise(del, sender, args); }
        public static void Raise<T>(this EventHandler<T> del, object sender, T args) where T : EventArgs { UnsafeRaise(del, sender, args); }
        public static void Raise(this PropertyChangedEventHandler del, object sender, PropertyChangedEventArgs args) { UnsafeRaise(del, sender, args); }
    }
}
