/*
 * Reports through IsNeedContinueSearching whether the list is scrolled within 50 units of its
 * bottom, and pushes that flag into the DataContext's property of the same name. Each new
 * DataContext resets scrolling to the top. Wheel input anywhere in the control is redirected to
 * the scroll viewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace VALMEBEX.Player.UI.Views
{
    /// <summary>
    ///     Interaction logic for SearchResultView.xaml
    /// </summary>
    public partial class SearchResultView
    {
        #region Dependency Properties

        /// <summary>
        /// Stays false until a scroll change reports that the bottom is near.
        /// </summary>
        public static readonly DependencyProperty IsNeedContinueSearchingProperty =
            DependencyProperty.Register("IsNeedContinueSearching", typeof (bool), typeof (SearchResultView),
                new PropertyMetadata(false));

        #endregion

        #region Public Properties

        public bool IsNeedContinueSearching
        {
            get { return (bool) GetValue(IsNeedContinueSearchingProperty); }
            set { SetValue(IsNeedContinueSearchingProperty, value); }
        }

        #endregion

        #region Constructor

        public SearchResultView()
        {
            InitializeComponent();
            ScrollContainer.ScrollChanged += ScrollContainerScrollChanged;
        }

        #endregion

        #region Override Methods

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property != FrameworkElement.DataContextProperty) return;

            // OneWayToSource writes the flag into the data source without reading it back, and
            // rebinding replaces the binding to the old DataContext.
            var binding = new Binding("IsNeedContinueSearching") {Source = DataContext, Mode = BindingMode.OneWayToSource};
            SetBinding(IsNeedContinueSearchingProperty, binding);
            ScrollContainer.ScrollToTop();
        }

        #endregion

        #region Methods

        private void ScrollContainerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            // For example, ScrollableHeight 400 and VerticalOffset 370 leave 30, which is under
            // 50, so the flag becomes true.
            double distanceToBottom = scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset;
            if (scrollViewer != null && distanceToBottom < 50)
            {
                // SetCurrentValue keeps the binding, whereas SetValue would replace it and stop
                // updates from reaching the source.
                SetCurrentValue(IsNeedContinueSearchingProperty, true);
            }
            else
            {
                SetCurrentValue(IsNeedContinueSearchingProperty, false);
            }
        }
        #endregion

        private void UserControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Handling the original stops the inner ListBox from scrolling on the wheel itself,
            // and a copy goes to ScrollContainer instead.
            e.Handled = true;
            // create an event with the correct routed event
            var scrollEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            scrollEvent.RoutedEvent = MouseWheelEvent;
            // set the source of the event as the control which you are overriding the scroll operation for
            scrollEvent.Source = sender;
            // raise the event on the scroll viewer so that it scrolls the content
            ScrollContainer.RaiseEvent(scrollEvent);
        }
    }
}
