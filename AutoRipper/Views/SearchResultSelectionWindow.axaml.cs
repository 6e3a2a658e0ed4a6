/*
 * Shows a list of search results in a dialog, preselects the first one, and lets the user pick one
 * or cancel. Select or a double-tap stores the chosen item and closes with true, while Cancel
 * closes with false. Each SearchResultItem holds display fields plus the caller's original object.
 * A static helper downloads poster images through one shared HttpClient and returns null on
 * failure.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Collections.Generic;
using System; 
using Avalonia.Media.Imaging; 
using System.Net.Http; 
using System.Threading.Tasks; 

namespace AutoRipper.Views
{
    public class SearchResultItem
    {
        public string Title { get; set; } = "";
        public string Year { get; set; } = "";
        public string AdditionalInfo { get; set; } = "";
        public string PosterUrl { get; set; } = "";
        public Bitmap? PosterBitmap { get; set; }
        public object? OriginalData { get; set; }

        /// <summary>
        /// Example: Title "Alien", Year "1979" and empty AdditionalInfo give "Alien (1979)".
        /// </summary>
        public string DisplayText => !string.IsNullOrEmpty(AdditionalInfo) 
            ? $"{Title} ({Year}) - {AdditionalInfo}" 
            : $"{Title} ({Year})";
            
        /// <summary>
        /// Static, so every poster load reuses one client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(); 

        public static async Task<Bitmap?> LoadPosterAsync(string url) 
        {
            // Returns null for empty URLs and the literal "N/A" without making a request.
            if (string.IsNullOrEmpty(url) || url == "N/A") return null;
            
            try 
            {
                using var response = await _httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    using var stream = await response.Content.ReadAsStreamAsync();
                    // The bitmap is built from the stream before the using blocks dispose the
                    // stream and response.
                    return new Bitmap(stream);
                }
            }
            catch (Exception)
            {
                // Silently fail on poster load errors
            }
            return null;
        }
    }

    public partial class SearchResultSelectionWindow : Window
    {
        private ListBox? _resultsListBox;
        private Button? _selectButton;
        private Button? _cancelButton;
        
        public SearchResultItem? SelectedResult { get; private set; }
        public bool DialogResult { get; private set; }

        public SearchResultSelectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// this() runs first, so the list box exists before SetupResults binds to it.
        /// </summary>
        public SearchResultSelectionWindow(List<SearchResultItem> results) : this()
        {
            SetupResults(results);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            // Get references to controls
            _resultsListBox = this.FindControl<ListBox>("ResultsListBox");
            _selectButton = this.FindControl<Button>("SelectButton");
            _cancelButton = this.FindControl<Button>("CancelButton");

            // Wire up events
            _selectButton!.Click += SelectButton_Click!;
            _cancelButton!.Click += CancelButton_Click!;
            _resultsListBox!.DoubleTapped += ResultsListBox_DoubleTapped!;
        }

        private void SetupResults(List<SearchResultItem> results)
        {
            _resultsListBox!.ItemsSource = results;
            // With an empty list nothing is selected, so Select does nothing until the user
            // cancels.
            if (results.Count > 0)
            {
                _resultsListBox.SelectedIndex = 0;
            }
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            // If nothing is selected, SelectedIndex is -1 and the dialog stays open.
            if (_resultsListBox?.SelectedIndex >= 0)
            {
                var selectedItem = _resultsListBox.SelectedItem as SearchResultItem;
                if (selectedItem != null)
                {
                    SelectedResult = selectedItem;
                    DialogResult = true;
                    // Close(true) hands true back to whoever awaits the dialog, alongside
                    // DialogResult.
                    Close(true);
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close(false);
        }

        private void ResultsListBox_DoubleTapped(object sender, RoutedEventArgs e)
        {
            // Reuses the Select handler, so the same selection checks apply.
            SelectButton_Click(sender, e);
        }
    }
}
