/*
 * Window for sync options bound to a SyncOptionsViewModel. The constructor sets the view model as
 * DataContext, loads a configure icon from the plugin folder, gives the view model a CloseAction
 * so it can close the window, and then starts the view model's InitializeAsync on a thread-pool
 * thread without waiting for it. While the view model reports IsExtracting, every attempt to close
 * the window is refused with a message.
 */
using ObneTix.Navisworks.UI.ViewModel;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Application = Autodesk.Navisworks.Api.Application;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace ObneTix.Navisworks.UI.Views
{
    public partial class SyncOptionsView : Window
    {
        private readonly SyncOptionsViewModel _viewModel;

        public SyncOptionsView(SyncOptionsViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
            _viewModel = viewModel;

            LoadConfigureImage();

            // Lets the view model close the window without holding a reference to the view.
            viewModel.CloseAction = () => this.Close();

            // Fire and forget
            Task.Run(async () => await _viewModel.InitializeAsync());
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Setting Cancel keeps the window open; this also blocks a close requested through
            // CloseAction while extraction runs.
            if (_viewModel.IsExtracting)
            {
                e.Cancel = true;
                MessageBox.Show("Extraction is in progress. Please wait for it to complete.",
                    "Extraction in Progress",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Uses the same version and path rules as the login window. For example, title
        /// "ObneTix.Navisworks.24" gives ...\Navisworks Manage
        /// 24\Plugins\ObneTix.Navisworks.24\Images\Configure_32px.png.
        /// </summary>
        private void LoadConfigureImage()
        {
            try
            {
                var version = GetNavisworksVersion();

                // Null means the assembly has no title attribute; either case stops with a message
                // and leaves the icon empty.
                if (string.IsNullOrEmpty(version))
                {
                    MessageBox.Show("Version is empty. Check AssemblyInfo.cs", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var pluginDir = GetPluginDirectory(version);
                var imagePath = Path.Combine(pluginDir, "Images", "Configure_32px.png");

                if (System.IO.File.Exists(imagePath))
                {
                    ConfigureImage.Source = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                }
                else
                {
                    MessageBox.Show($"Image not found: {imagePath}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown rather than thrown, so the constructor still goes on to set
                // CloseAction and start initialization.
                MessageBox.Show($"Exception: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string GetPluginDirectory(string version)
        {
            // The interpolated strings give the same folder as the concatenation in the login
            // window.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "Autodesk",
                                $"Navisworks Manage {version}",
                                "Plugins",
                                $"ObneTix.Navisworks.{version}");
        }

        private string GetNavisworksVersion()
        {
            var attr = Assembly.GetExecutingAssembly()
                               .GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                               .OfType<AssemblyTitleAttribute>()
                               .FirstOrDefault();

            // The title is split on every dot and only the last piece is kept, so just the text
            // after the final dot counts as the version.
            return attr?.Title.Split('.').Last();
        }
    }
}
