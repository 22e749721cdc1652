/*
 * Login dialog that collects a user name, password and region, fills the region list from the API
 * service, and loads its logo and help images from the plugin folder under the user's roaming
 * application data. The constructor loads both images and then starts the region fetch, which can
 * finish after the constructor returns. The caller shows the window as a dialog and reads
 * Username, Password and SelectedRegion once DialogResult is true, which the login button sets
 * only when a region is chosen. The remaining handlers toggle placeholder hints and open web
 * addresses through the system shell.
 */
using ObneTix.Navisworks.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Application = Autodesk.Navisworks.Api.Application;

namespace ObneTix.Navisworks.UI.Views
{
    /// <summary>
    /// Interaction logic for LoginWindowView.xaml
    /// </summary>
    public partial class LoginWindowView : Window
    {
        private readonly ApiService _apiService;
        /// <summary>
        /// Filled by LoadRegions and used as the combo box source; it stays null until the fetch
        /// completes.
        /// </summary>
        private List<RegionInfo> _regions;
        public string Username { get; private set; }
        public string Password { get; private set; }
        public RegionInfo SelectedRegion { get; private set; }

        public LoginWindowView()
        {
            this.InitializeComponent();

            _apiService = new ApiService();
            // Making the Navisworks main window the owner keeps this dialog in front of it.
            var helper = new WindowInteropHelper(this);
            helper.Owner = Autodesk.Windows.ComponentManager.ApplicationWindow;

            // Each image loader reports its own problems in a message box and returns, so the
            // constructor always continues; LoadRegions is async void and returns at its first
            // await, so the window can appear before the regions arrive.
            LoadLogoImage();
            LoadHelpImage();
            LoadRegions();
        }

        private async void LoadRegions()
        {
            try
            {
                // Because the await sits inside the try, any exception from the service lands in
                // the catch below; an async void method has no caller that could receive it.
                _regions = await _apiService.GetRegions();
                this.RegionComboBox.ItemsSource = _regions;
                // An empty list leaves nothing selected, so pressing login then reports that a
                // region must be chosen.
                if (_regions.Any())
                {
                    this.RegionComboBox.SelectedIndex = 0;  // Set the default selected index to 0
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load regions: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Event handlers for the username hint
        private void UsernameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only a blank box changes the hint here; when text is present the hint stays as
            // LostFocus last left it.
            if (string.IsNullOrWhiteSpace(UsernameTextBox.Text))
            {
                UsernameHintTb.Visibility = Visibility.Collapsed;
            }
        }

        private void UsernameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UsernameTextBox.Text))
            {
                UsernameHintTb.Visibility = Visibility.Visible;
            }
        }

        // Event handlers for the password hint
        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Unlike the user name box, the password hint is hidden on every focus, whatever the
            // box holds.
            PasswordHintTb.Visibility = Visibility.Collapsed;
        }

        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // A password box exposes no Text property, so its Password is checked; a blank or
            // whitespace-only entry brings the hint back.
            if (string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                PasswordHintTb.Visibility = Visibility.Visible;
            }
        }

        private string GetAssemblyTitle()
        {
            var attr = Assembly.GetExecutingAssembly()
                              .GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                              .OfType<AssemblyTitleAttribute>()
                              .FirstOrDefault();

            return attr?.Title;
        }

        private void LoadHelpImage()
        {
            try
            {
                var version = GetNavisworksVersion();

                // A null version (no title attribute) or an empty one stops the load with a
                // message instead of building a folder path.
                if (string.IsNullOrEmpty(version))
                {
                    MessageBox.Show("Version is empty. Check AssemblyInfo.cs", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var pluginDir = GetPluginDirectory(version);
                var imagePath = System.IO.Path.Combine(pluginDir, "Images", "help.png");

                // Checking first turns a missing file into a message that names the full path; the
                // absolute file URI then lets BitmapImage read it from disk.
                if (System.IO.File.Exists(imagePath))
                {
                    HelpImage.Source = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                }
                else
                {
                    MessageBox.Show($"Help image not found: {imagePath}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is shown instead of propagating into the
                // constructor.
                MessageBox.Show($"Exception loading help image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadLogoImage()
        {
            try
            {
                var version = GetNavisworksVersion();

                if (string.IsNullOrEmpty(version))
                {
                    MessageBox.Show("Version is empty. Check AssemblyInfo.cs", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var pluginDir = GetPluginDirectory(version);
                var imagePath = System.IO.Path.Combine(pluginDir, "Images", "ObneTix Transparent Background.png");

                if (System.IO.File.Exists(imagePath))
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

        /// <summary>
        /// Example: version "24" gives %AppData%\Autodesk\Navisworks Manage
        /// 24\Plugins\ObneTix.Navisworks.24.
        /// </summary>
        private string GetPluginDirectory(string version)
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                              "Autodesk",
                              "Navisworks Manage " + version,
                              "Plugins",
                              "ObneTix.Navisworks." + version);
        }

        /// <summary>
        /// The version is the text after the last dot of the assembly title, so
        /// "ObneTix.Navisworks.24" yields "24". A title with no dot yields the whole title. The
        /// result is null when the title attribute is absent.
        /// </summary>
        private string GetNavisworksVersion()
        {
            var attr = Assembly.GetExecutingAssembly()
                               .GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                               .OfType<AssemblyTitleAttribute>()
                               .FirstOrDefault();

            return attr?.Title.Split('.').Last();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            this.Username = this.UsernameTextBox.Text;
            this.Password = this.PasswordBox.Password;
            this.SelectedRegion = this.RegionComboBox.SelectedItem as RegionInfo;

            // Without a region the dialog stays open and DialogResult stays unset, so the caller
            // never proceeds with a null region.
            if (this.SelectedRegion == null)
            {
                MessageBox.Show("Please select a region.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // DialogResult can only be set on a window opened with ShowDialog; true tells the
            // caller the three properties hold the entered values.
            this.DialogResult = true;
            this.Close();
        }

        private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var region = this.RegionComboBox.SelectedItem as RegionInfo;

            if (region == null)
            {
                MessageBox.Show("Please select a region first.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Whitespace counts as no address. UseShellExecute lets the operating system open the
            // address with its default handler rather than run it as a program.
            if (!string.IsNullOrWhiteSpace(region.ForgotPasswordURL))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(region.ForgotPasswordURL)
                {
                    UseShellExecute = true
                });
            }
            else
            {
                MessageBox.Show("Forgot password URL is not available for the selected region.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled stops it from routing further after the shell has opened
            // the link.
            e.Handled = true;
        }
    }
}
