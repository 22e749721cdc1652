/*
 * Shows the info window: owned by the main Navisworks window, bound to a new InfoViewModel, with a
 * logo loaded from the plugin's Images folder in roaming AppData. The folder comes from the
 * assembly title's last dot-separated part, which names both the Navisworks and plugin folders.
 * Hyperlinks in the window open in the system's default browser.
 */
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using ObneTix.Navisworks.UI.ViewModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Autodesk.Windows;

namespace ObneTix.Navisworks.UI.Views
{
    public partial class InfoView : Window
    {
        /// <summary>
        /// Takes no arguments; all displayed data comes from InfoViewModel.
        /// </summary>
        public InfoView()
        {
            InitializeComponent();

            // Set the owner of this window to the main Navisworks window.
            var helper = new WindowInteropHelper(this);
            // Owned by the Navisworks main window so it stays above it and minimizes with it.
            helper.Owner = ComponentManager.ApplicationWindow;

            // Set the DataContext for the InfoView window.
            this.DataContext = new InfoViewModel();

            // Called after InitializeComponent, since LogoImage exists only once the XAML has
            // loaded.
            LoadLogoImage();
        }

        /// <summary>
        /// Every failure, from an empty version to a missing file or a decode error, ends in a
        /// message box, so the constructor never throws from here.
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

                // Checked first so a missing file gets a message naming the full path it looked
                // for.
                if (File.Exists(imagePath))
                {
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
            // The roaming AppData folder of the current user, the root of the plugin path.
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
            // "ObneTix.Navisworks.2024" gives "2024". A missing attribute gives null, which the
            // caller reports.
            return titleAttribute?.Title.Split('.').Last();
        }

        /// <summary>
        /// WPF hyperlinks do not open a browser on their own inside a Window, so this handler
        /// launches the URI through the shell.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Open the link in the default web browser.
            Process.Start(new ProcessStartInfo(e.Uri.OriginalString) { UseShellExecute = true });
            // Marks the event as handled so no other handler processes the same navigation.
            e.Handled = true;
        }
    }
}
