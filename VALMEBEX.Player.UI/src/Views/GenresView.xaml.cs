/*
 * Genre browser that tells its data context whether the user has scrolled near the bottom. A
 * DataContext change rebinds IsNeedContinueSearching and scrolls up, and scroll events then
 * recompute the flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace VALMEBEX.Player.UI.Views
{
	public partial class GenresView : UserControl
	{
		public static readonly DependencyProperty IsNeedContinueSearchingProperty =
										   DependencyProperty.Register(
											"IsNeedContinueSearching",
											typeof(bool),
											typeof(GenresView),
											new PropertyMetadata(false));

		public bool IsNeedContinueSearching
		{
			get { return (bool)GetValue(IsNeedContinueSearchingProperty); }
			set { SetValue(IsNeedContinueSearchingProperty, value); }
		}

		public GenresView()
		{
			InitializeComponent();

			ScrollContainer.ScrollChanged += ScrollContainerScrollChanged;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == DataContextProperty)
			{
				// Rebuilt on each DataContext change so the flag reaches the current context,
				// replacing the earlier binding.
				var newBinding = new Binding("IsNeedContinueSearching");
				newBinding.Source = DataContext;
				newBinding.Mode = BindingMode.OneWayToSource;
				SetBinding(IsNeedContinueSearchingProperty, newBinding);

				ScrollContainer.ScrollToTop();
			}
		}

		private void ScrollContainerScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			var scrollViewer = sender as ScrollViewer;
			// Example: ScrollableHeight 1000 and VerticalOffset 960 give 40, under 50, so true;
			// offset 900 gives 100, so false.
			double distanceToBottom = scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset;

			if (scrollViewer != null && distanceToBottom < 50)
			{
				// SetCurrentValue, unlike SetValue, keeps the OneWayToSource binding in place.
				SetCurrentValue(IsNeedContinueSearchingProperty, true);
			}
			else
			{
				SetCurrentValue(IsNeedContinueSearchingProperty, false);
			}
		}

		private void UserControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Re-raised on ScrollContainer so the wheel scrolls it whatever child is under the
			// pointer.
			e.Handled = true;
			var eventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
								{
									RoutedEvent = MouseWheelEvent,
									Source = sender
								};
			ScrollContainer.RaiseEvent(eventArgs);
		}

		private void TabListBoxOnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Each tab starts from the top.
			ScrollContainer.ScrollToTop();
		}
	}
}
