/*
 * Edits of a bound collection, and other work (Sync), made on the dispatcher's thread: inline when
 * already there, else posted there and waited for, so the caller sees it done when the call
 * returns. (Posting and waiting, not Invoke: Mono's Dispatcher cannot Invoke from another thread.)
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Threading;

namespace VALMEBEX.Player.UI.Tools
{
    public static class CollectionSyncExtensions
    {
        public static void SyncAdd<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, T item)
        {
            Sync(dispatcher, () => collection.Add(item));
        }

        public static void SyncInsert<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, int index, T item)
        {
            Sync(dispatcher, () => collection.Insert(index, item));
        }

        public static void SyncRemove<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, T item)
        {
            Sync(dispatcher, () => collection.Remove(item));
        }

        public static void SyncMove<T>(this ObservableCollection<T> collection, Dispatcher dispatcher, int oldIndex, int newIndex)
        {
            Sync(dispatcher, () => collection.Move(oldIndex, newIndex));
        }

        public static void SyncClear<T>(this ObservableCollection<T> collection, Dispatcher dispatcher)
        {
            Sync(dispatcher, collection.Clear);
        }

        public static void Sync(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                using (var done = new ManualResetEventSlim())
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        try
                        {
                            action();
                        }
                        finally
                        {
                            done.Set();
                        }
                    }));
                    done.Wait();
                }
            }
        }
    }
}
