/*
 * Declares two attached boolean properties, IsBusy and IsBusyAdditional, that any UIElement can
 * carry. Each defaults to false and is marked AffectsRender, so changing either one makes the
 * element render again.
 */
using System.Windows;

namespace VALMEBEX.Miscellaneous.Win.Controls
{
    public class BusyControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.RegisterAttached("IsBusy", typeof(bool),
                      typeof(BusyControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Registered the same way as IsBusy but stored separately, so setting one flag leaves the
        /// other unchanged.
        /// </summary>
        public static readonly DependencyProperty IsBusyAdditionalProperty = DependencyProperty.RegisterAttached(
                            "IsBusyAdditional", typeof(bool), typeof(BusyControl),
                            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetIsBusy(UIElement element, bool value)
        {
            element.SetValue(IsBusyProperty, value);
        }

        public static bool GetIsBusy(UIElement element)
        {
            return (bool)element.GetValue(IsBusyProperty);
        }

        public static void SetIsBusyAdditional(UIElement element, bool value)
        {
            element.SetValue(IsBusyAdditionalProperty, value);
        }

        public static bool GetIsBusyAdditional(UIElement element)
        {
            return (bool)element.GetValue(IsBusyAdditionalProperty);
        }
    }
}
