namespace VALMEBEX.Player.Logic.DataStructures.Collections
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Collections.Specialized;
  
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

      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new List<T>(collection)));
    }

    public void RemoveRange(IEnumerable<T> collection)
    {
      if (collection == null)
      {
        throw new ArgumentNullException("collection");
      }

      foreach (T i in collection)
      {
        Items.Remove(i);
      }

      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new List<T>(collection)));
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
