/*
 * Extends ListBox so that only the first VisibleItemsCount containers get the base preparation.
 * The containers after that are recorded in _hiddenObjects with their items instead. _showedItems
 * counts the prepared containers and is reset whenever IsShowAll changes. Turning IsShowAll on
 * prepares every recorded container and clears the record. Turning it off discards the generated
 * containers and refreshes Items, so containers pass through the limit again.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VALMEBEX.Miscellaneous.Win.Controls
{
  public class VisibleItemsCountListBox : ListBox
  {
    /// <summary>
    /// Registered without metadata, so the defaults are false and 0. With both defaults in place,
    /// no container gets the base preparation.
    /// </summary>
    public static DependencyProperty IsShowAllProperty = DependencyProperty.RegisterAttached("IsShowAll", typeof(bool), typeof(VisibleItemsCountListBox));
    public static DependencyProperty VisibleItemsCountProperty = DependencyProperty.RegisterAttached("VisibleItemsCount", typeof(int), typeof(VisibleItemsCountListBox));

    /// <summary>
    /// Number of containers given the base preparation since IsShowAll last changed. It is compared
    /// against VisibleItemsCount.
    /// </summary>
    private int _showedItems;
    Dictionary<DependencyObject, object> _hiddenObjects;

    public VisibleItemsCountListBox()
    {
      _hiddenObjects = new Dictionary<DependencyObject, object>();
      _showedItems = 0;
    }

    public static void SetIsShowAll(DependencyObject dependencyObject, bool value)
    {
      dependencyObject.SetValue(IsShowAllProperty, value);
    }

    public static bool GetIsShowAll(DependencyObject dependencyObject)
    {
      return (bool)dependencyObject.GetValue(IsShowAllProperty);
    }

    public static void SetVisibleItemsCount(DependencyObject dependencyObject, int value)
    {
      dependencyObject.SetValue(VisibleItemsCountProperty, value);
    }

    public static int GetVisibleItemsCount(DependencyObject dependencyObject)
    {
      return (int)dependencyObject.GetValue(VisibleItemsCountProperty);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnPropertyChanged(e);
      if (e.Property.Name == "IsShowAll")
      {
        // Reset before either branch so that containers prepared afterwards are counted from zero.
        _showedItems = 0;
        if ((bool)e.NewValue)
        {
          foreach (var item in _hiddenObjects)
          {
            base.PrepareContainerForItemOverride(item.Key, item.Value);
          }
          _hiddenObjects.Clear();
        }
        else
        {
          ((IItemContainerGenerator)this.ItemContainerGenerator).RemoveAll();
          // RemoveAll has discarded the generated containers, so refreshing the view lets new
          // containers be produced. Each one passes through PrepareContainerForItemOverride again
          // under the limit.
          this.Items.Refresh();
        }
      }
    }

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
      var isShowAll = (bool)this.GetValue(IsShowAllProperty);
      if (!isShowAll)
      {
        if (_showedItems < (int)this.GetValue(VisibleItemsCountProperty))
        {
          base.PrepareContainerForItemOverride(element, item);
          _showedItems++;
        }
        else
        {
          if (element != null)
          {
            // Uses the indexer rather than Add, so recording the same container twice replaces its
            // item instead of throwing.
            _hiddenObjects[element] = item;
          }
        }
      }
      else
      {
        base.PrepareContainerForItemOverride(element, item);
      }
    }
  }
}
