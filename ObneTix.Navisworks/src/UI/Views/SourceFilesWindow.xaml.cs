using System.Windows;

namespace ObneTix.Navisworks.UI.Views
{
    /// <summary>
    /// Interaction logic for SourceFilesWindow.xaml
    /// </summary>
    public partial class SourceFilesWindow : Window
    {
        /// <summary>
        /// Builds the window from its XAML layout, which holds only an empty grid.
        /// </summary>
        public SourceFilesWindow()
        {
            InitializeComponent();
        }
    }
}
