/*
 * Hosts the configurator, owned by the main Navisworks window and bound to a
 * ConfiguratorViewModel. The confirm button asks the view model to apply its settings and closes
 * the window; choosing "New" in a row's combo box runs the view model's create-source-file command
 * for that row.
 */
using Autodesk.Navisworks.Api;
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using ObneTix.Navisworks.UI.ViewModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Windows;

namespace ObneTix.Navisworks.UI.Views
{
    public partial class ConfiguratorView : Window
    {
        public ConfiguratorView(ApiService apiService, string jwt, WorkspaceData selectedWorkspace, Project selectedProject)
        {
            InitializeComponent();

            // Create the ConfiguratorViewModel
            var configuratorViewModel = new ConfiguratorViewModel(apiService, jwt, selectedWorkspace, selectedProject);
            this.DataContext = configuratorViewModel;

            // Set the owner of this window to the main Navisworks window.
            var helper = new WindowInteropHelper(this);
            helper.Owner = ComponentManager.ApplicationWindow;
        }

        /// <summary>
        /// MakeItSo is called without an await and the window closes right after, whether or not
        /// the DataContext was a ConfiguratorViewModel.
        /// </summary>
        private void MakeItSoButton_Click(object sender, RoutedEventArgs e)
        {
            // Check if the DataContext is of type ConfiguratorViewModel
            if (this.DataContext is ConfiguratorViewModel viewModel)
            {
                viewModel.MakeItSo();
            }

            Close();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only when the picked item's text is "New". Resetting the selection below
            // raises this event again with no selected item, and the null check ends that second
            // call.
            if (sender is ComboBox comboBox && comboBox.SelectedItem != null && comboBox.SelectedItem.ToString() == "New")
            {
                var viewModel = this.DataContext as ConfiguratorViewModel;
                // The combo box's own DataContext is used to find the row's source file; any other
                // DataContext type skips the command.
                if (viewModel != null && comboBox.DataContext is SourceFileModel sourceFile)
                {
                    viewModel.CreateNewSourceFileCommand.Execute(sourceFile);
                }

                // Clear the ComboBox selection
                comboBox.SelectedIndex = -1;
            }
        }
    }
}
