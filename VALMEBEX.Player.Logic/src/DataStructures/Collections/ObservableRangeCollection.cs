/*
 * Adds bulk add and remove to an observable collection. Each range call edits the inner Items list
 * directly, which raises no per-item events, then sends one Count change, one indexer change and a
 * single Reset. A Reset carries no NewItems or OldItems, so listeners must rescan the whole
 * collection.
 */
namespace VALMEBEX.Player.Logic.DataStructures.Collections
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Collections.Specialized;
  using System.ComponentModel;
  
  public class ObservableRangeCollection<T> : ObservableCollection<T>
  {
    public void AddRange(IEnumerable<T> collection)
    {
      if (collection == null)
      {
        throw new ArgumentNullException("collection");
      }

      foreach (T i in collection)
      {
        Items.Add(i);
      }

      OnPropertyChanged(new PropertyChangedEventArgs("Count"));
      OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public void RemoveRange(IEnumerable<T> collection)
    {
      if (collection == null)
      {
        throw new ArgumentNullException("collection");
      }

      // Removes only the first match for each given item and silently skips items that are absent.
      foreach (T i in collection)
      {
        Items.Remove(i);
      }

      OnPropertyChanged(new PropertyChangedEventArgs("Count"));
      OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public ObservableRangeCollection()
    {
    }

    public ObservableRangeCollection(IEnumerable<T> collection)
      : base(collection)
    {
    }
  }
}
