using System.Windows;
using System.Windows.Controls;
using VALMEBEX.Player.UI.ViewModels;

namespace VALMEBEX.Player.UI
{
    /// <summary>
    /// The main window: the web search tab with the genres over its results, and the history tab.
    /// Typing asks for suggestions; a suggestion clicked becomes the search, an artist alone a search
    /// of their top tracks.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            ((SearchViewModel)textBox.DataContext).SuggestCommand.Execute(textBox.Text);
        }

        private void OnSuggestionClick(object sender, RoutedEventArgs e)
        {
            var suggestion = (SuggestionViewModel)((FrameworkElement)sender).DataContext;
            var search = ((MainViewModel)DataContext).WebSearchViewModel;
            search.SearchText = suggestion.Text;
            search.SearchCommand.Execute(suggestion.HasArtistOnly ? suggestion.Text : null);
        }
    }
}
