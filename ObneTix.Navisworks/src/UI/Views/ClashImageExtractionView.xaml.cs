/*
 * Shows a window whose button runs the clash image extraction and closes the window when it
 * finishes.
 */
using ObneTix.Navisworks.Models;
using System.Windows;

namespace ObneTix.Navisworks.UI.Views
{
    public partial class ClashImageExtractionView : Window
    {
        private readonly ClashImageExtractor _extractor;

        public ClashImageExtractionView()
        {
            InitializeComponent();
            _extractor = new ClashImageExtractor();
        }

        /// <summary>
        /// An async void handler: an exception thrown after the await is caught here, which keeps
        /// it from reaching the dispatcher.
        /// </summary>
        private async void ExtractImages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _extractor.ExtractClashImages();
                // Reached only if the extraction completes; on an error the window stays open so
                // the user can try again.
                Close();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error extracting clash images: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
