/*
 * Lets the user pick a workspace and one of its projects before the configurator opens. The
 * constructor starts a single authenticated request for the workspace list, which fills the
 * workspace combo box; choosing a workspace fills the project combo box from that workspace's
 * Projects. The Next button stores both selections, loads the source files through a
 * ConfiguratorViewModel, opens the ConfiguratorView with that model and closes this window. A
 * loading overlay covers the window during both the request and the Next step.
 */
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using ObneTix.Navisworks.UI.ViewModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;

namespace ObneTix.Navisworks.UI.Views
{
    public partial class ConfiguratorInitView : Window
    {
        /// <summary>
        /// Used only for the workspace request; LoadWorkspaces disposes it once that request is
        /// finished.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Stays null until the response parses, and is then the same list the workspace combo box
        /// shows.
        /// </summary>
        private List<WorkspaceData> _workspaces;
        private readonly ApiService _apiService;
        private readonly string _jwt;

        /// <summary>
        /// Set by NextButton_Click just before the configurator opens, so both properties are null
        /// until Next has been clicked.
        /// </summary>
        public WorkspaceData SelectedWorkspace { get; private set; }
        public Project SelectedProject { get; private set; }

        public ConfiguratorInitView(ApiService apiService, string jwt)
        {
            InitializeComponent();
            _httpClient = new HttpClient();
            _apiService = apiService;
            _jwt = jwt;
            // Started without an await, because constructors cannot be async; the window shows at
            // once and the combo boxes fill when the response comes back.
            LoadWorkspaces();
        }

        private async void LoadWorkspaces()
        {
            try
            {
                // Shown before the token check, but the early return below still runs the finally
                // block, so the overlay is always hidden again.
                ShowLoading();
                if (string.IsNullOrEmpty(_jwt))
                {
                    MessageBox.Show("No JWT token found. Please log in first.");
                    return;
                }

                // Sends the token as an OAuth bearer header on every request made through this
                // client.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _jwt);
                HttpResponseMessage response = await _httpClient.GetAsync("https://portal.example/api/v1/workspaces");

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    // An empty body or the JSON literal null deserializes to null, which the next
                    // check reports as no workspaces.
                    _workspaces = JsonConvert.DeserializeObject<List<WorkspaceData>>(json);

                    if (_workspaces != null && _workspaces.Count > 0)
                    {
                        WorkspaceComboBox.ItemsSource = _workspaces;
                        WorkspaceComboBox.DisplayMemberPath = "Workspace_name";
                        // Combo box SelectedValue becomes the Workspace property of the chosen
                        // item, while the display text comes from Workspace_name.
                        WorkspaceComboBox.SelectedValuePath = "Workspace";
                        // Set default selection
                        WorkspaceComboBox.SelectedIndex = 0;
                        // Fills the project list for the workspace selected by default, so both
                        // boxes show a choice without user action.
                        UpdateProjectComboBox();
                    }
                    else
                    {
                        MessageBox.Show($"No workspaces found. The response was empty or couldn't be parsed.");
                    }
                }
                else
                {
                    string errorContent = await response.Content.ReadAsStringAsync();
                    MessageBox.Show($"Failed to load workspaces. Status code: {response.StatusCode}\nError: {errorContent}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading workspaces: {ex.Message}");
            }
            finally
            {
                HideLoading();
                // The workspaces are loaded only once, so the window's client is released here.
                _httpClient.Dispose();
            }
        }

        /// <summary>
        /// When nothing is selected the project list keeps whatever it showed before. With an empty
        /// Projects collection, index 0 does not exist and the project box ends up with no
        /// selection.
        /// </summary>
        private void UpdateProjectComboBox()
        {
            var selectedWorkspace = WorkspaceComboBox.SelectedItem as WorkspaceData;
            if (selectedWorkspace != null)
            {
                ProjectComboBox.ItemsSource = selectedWorkspace.Projects;
                ProjectComboBox.DisplayMemberPath = "Project_name"; // Ensure this matches the property name in Project class
                // Matches the workspace setup above: text from Project_name, value from
                // Project_id.
                ProjectComboBox.SelectedValuePath = "Project_id";
                // Set default selection
                ProjectComboBox.SelectedIndex = 0;
            }
        }

        private void WorkspaceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateProjectComboBox();
        }

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ShowLoading();

                // Both are read as plain items, so an empty selection gives null and lands in the
                // warning branch below.
                SelectedWorkspace = WorkspaceComboBox.SelectedItem as WorkspaceData;
                SelectedProject = ProjectComboBox.SelectedItem as Project;

                if (SelectedWorkspace != null && SelectedProject != null)
                {
                    // Create and initialize the ConfiguratorViewModel
                    var configuratorViewModel = new ConfiguratorViewModel(_apiService, _jwt, SelectedWorkspace, SelectedProject);
                    // Awaited so the source files are already loaded when the configurator window
                    // first appears.
                    await configuratorViewModel.LoadSourceFiles();

                    // Create the ConfiguratorView and set its DataContext
                    var configuratorView = new ConfiguratorView(_apiService, _jwt, SelectedWorkspace, SelectedProject)
                    {
                        DataContext = configuratorViewModel
                    };
                    configuratorView.Show();

                    // Closing after Show lets the configurator take over.
                    Close();
                }
                else
                {
                    MessageBox.Show("Please select both a workspace and a project.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An unexpected error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Also runs after Close, since it is the last step of this handler.
                HideLoading();
            }
        }

        private void ShowLoading()

        {
            LoadingOverlay.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
