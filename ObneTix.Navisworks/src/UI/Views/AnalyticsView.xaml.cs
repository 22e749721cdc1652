/*
 * Builds the analytics window: the constructor makes it a child of the main Navisworks window,
 * hands the chosen workspace, project and API service to an AnalyticsViewModel as its DataContext,
 * then loads a logo image from disk. The logo path is derived from the assembly title, whose last
 * dot-separated part names both the Navisworks folder and the plugin folder under roaming AppData.
 * Every failure while loading the logo is shown in a message box instead of being thrown, so the
 * window still opens without it.
 */
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using ObneTix.Navisworks.UI.ViewModel;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Autodesk.Windows;

namespace ObneTix.Navisworks.UI.Views
{
    public partial class AnalyticsView : Window
    {
        /// <summary>
        /// The three arguments are only passed on to the view model; the window itself keeps no
        /// reference to them.
        /// </summary>
        public AnalyticsView(WorkspaceData selectedWorkspace, Project selectedProject, ApiService apiService)
        {
            InitializeComponent();

            // Set the owner of this window to the main Navisworks window.
            var helper = new WindowInteropHelper(this);
            // Giving the window a Win32 owner keeps it above the Navisworks main window and lets
            // it minimize and close along with it.
            helper.Owner = ComponentManager.ApplicationWindow;

            // Set the DataContext for the AnalyticsView window.
            this.DataContext = new AnalyticsViewModel(selectedWorkspace, selectedProject, apiService);

            // Runs after InitializeComponent because it writes to LogoImage, a named element
            // created from the XAML.
            LoadLogoImage();
        }

        /// <summary>
        /// Stops at the first problem it finds (empty version, then missing file) and reports it;
        /// the exception handler also covers errors from the path lookups and image decoding.
        /// </summary>
        private void LoadLogoImage()
        {
            try
            {
                string version = GetNavisworksVersion();
                if (string.IsNullOrEmpty(version))
                {
                    MessageBox.Show("Version is empty. Check AssemblyInfo.cs", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The version must match both folder names, e.g. version "2024" gives
                // AppData\Autodesk\Navisworks Manage 2024\Plugins\ObneTix.Navisworks.2024\Images.
                string imagePath = Path.Combine(GetPluginDirectory(version), "Images", "ObneTix Transparent Background.png");

                if (File.Exists(imagePath))
                {
                    // An absolute file URI is needed here because the image lives outside the
                    // assembly resources, so a pack URI would not find it.
                    LogoImage.Source = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                }
                else
                {
                    MessageBox.Show($"Image not found: {imagePath}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private string GetPluginDirectory(string version)
        {
            // Resolves to the current user's roaming AppData folder, which is the root of the
            // plugin path built below.
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string navisworksPath = Path.Combine("Autodesk", $"Navisworks Manage {version}");
            string pluginSubPath = Path.Combine("Plugins", $"ObneTix.Navisworks.{version}");
            return Path.Combine(appDataPath, navisworksPath, pluginSubPath);
        }
        private string GetNavisworksVersion()
        {
            var titleAttribute = Assembly.GetExecutingAssembly()
                                         .GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                                         .OfType<AssemblyTitleAttribute>()
                                         .FirstOrDefault();
            // Keeps the text after the last dot of the assembly title, e.g.
            // "ObneTix.Navisworks.2024" gives "2024". A title with no dot is returned whole, and
            // a missing attribute gives null.
            return titleAttribute?.Title.Split('.').Last();
        }
    }
}
