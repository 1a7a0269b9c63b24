/*
 * Declares one attached double property, SecondValue, with a default of 0.0. It is marked
 * AffectsRender, so an element can hold a second number and is redrawn whenever that number
 * changes.
 */
using System.Windows;

namespace VALMEBEX.Miscellaneous.Win.Controls
{
    public class DoubleProgressBar
    {
        public static readonly DependencyProperty SecondValueProperty =
                DependencyProperty.RegisterAttached("SecondValue", typeof(double),
                typeof(DoubleProgressBar), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        
        public static void SetSecondValue(UIElement element, double value)
        {
            element.SetValue(SecondValueProperty, value);
        }

        public static double GetSecondValue(UIElement element)
        {
            return (double)element.GetValue(SecondValueProperty);
        }
    }
}
