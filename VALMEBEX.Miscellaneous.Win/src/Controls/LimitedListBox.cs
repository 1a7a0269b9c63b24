/*
 * Declares two attached properties: MaxRows (int, default 0) and ShowAll (bool, default false).
 * Both can be read and written on any DependencyObject. Their metadata has no AffectsRender flag
 * and no change callback, so setting them does not by itself start a layout or render pass.
 */
using System.Windows;

namespace VALMEBEX.Miscellaneous.Win.Controls
{
    public class LimitedListBox
    {
        /// <summary>
        /// An element that never sets this reads 0.
        /// </summary>
        public static readonly DependencyProperty MaxRowsProperty =
            DependencyProperty.RegisterAttached("MaxRows", typeof(int), typeof(LimitedListBox),
            new PropertyMetadata(0));

        public static readonly DependencyProperty ShowAllProperty = 
            DependencyProperty.RegisterAttached("ShowAll", typeof(bool), typeof(LimitedListBox),
            new PropertyMetadata(false));

        public static void SetMaxRows(DependencyObject dependencyObject, int value)
        {
            dependencyObject.SetValue(MaxRowsProperty, value);
        }

        public static int GetMaxRows(DependencyObject dependencyObject)
        {
            return (int)dependencyObject.GetValue(MaxRowsProperty);
        }

        public static void SetShowAll(DependencyObject dependencyObject, bool value)
        {
            dependencyObject.SetValue(ShowAllProperty, value);
        }

        public static bool GetShowAll(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(ShowAllProperty);
        }
    }
}
