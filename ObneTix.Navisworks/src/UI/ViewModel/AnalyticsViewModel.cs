using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Navisworks.Api;
using Application = Autodesk.Navisworks.Api.Application;

namespace ObneTix.Navisworks.UI.ViewModel
{
    /// <summary>
    /// Lists the open model's file, then the .nwc children of its first root item. Each row is
    /// flagged by whether a registered source file with the same name exists in the selected
    /// workspace and project.
    /// </summary>
    public class AnalyticsViewModel : ViewModelBase
    {
        public ObservableCollection<SourceFileViewModel> SourceFiles { get; } = new ObservableCollection<SourceFileViewModel>();
        private readonly ApiService _apiService;
        private bool _isLoading;

        public string WorkspaceName { get; }
        public string WorkspaceId { get; }
        public string ProjectName { get; }
        public string ProjectId { get; }
        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
        }

        public AnalyticsViewModel(WorkspaceData selectedWorkspace, Models.Project selectedProject, ApiService apiService)
        {
            _apiService = apiService;
            WorkspaceName = selectedWorkspace.Workspace_name;
            WorkspaceId = selectedWorkspace.Workspace;
            ProjectName = selectedProject.Project_name;
            // Exposed as a string, but the loader still passes the int Project_id to the service.
            ProjectId = selectedProject.Project_id.ToString();

            // Fetch and display source files asynchronously without blocking the UI thread
            Task.Run(() => LoadSourceFilesAsync(selectedWorkspace, selectedProject));
        }
        /// <summary>
        /// IsLoading is cleared in finally, so the overlay is removed even when loading fails.
        /// </summary>
        private async Task LoadSourceFilesAsync(WorkspaceData workspace, Models.Project project)
        {
            this.IsLoading = true; // Set the IsLoading to true to enable the loading overlay.
            try
            {
                // Collect the data we need for the UI
                var document = Application.ActiveDocument;
                var nwdFile = document.FileName;
                // GetRegisteredFiles reports its own errors and returns an empty list, so a failed
                // fetch shows every file as unregistered rather than reaching the catch below.
                var registeredFiles = await GetRegisteredFiles(workspace.Workspace, project.Project_id);

                // Marshal the UI updates to the Dispatcher thread
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A reload replaces the rows instead of appending duplicates.
                    SourceFiles.Clear(); // Clear the list before loading new data

                    // NWD File
                    SourceFileModel matchedNwdFile;
                    // The document's own file is always the first row; .nwc files follow in child
                    // order.
                    SourceFiles.Add(new SourceFileViewModel
                    {
                        FileName = nwdFile,
                        Registered = IsFileRegistered(nwdFile, registeredFiles, out matchedNwdFile),
                        SourceFileId = matchedNwdFile?.IdSourceFiles ?? 0
                    });

                    // NWC Files
                    foreach (var nwcFile in GetNwcFiles(document))
                    {
                        SourceFileModel matchedNwcFile;
                        SourceFiles.Add(new SourceFileViewModel
                        {
                            FileName = nwcFile,
                            Registered = IsFileRegistered(nwcFile, registeredFiles, out matchedNwcFile),
                            SourceFileId = matchedNwcFile?.IdSourceFiles ?? 0
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show("Error loading source files: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            finally
            {
                this.IsLoading = false; // Set the IsLoading to false to disable the loading overlay.
            }
        }

        /// <summary>
        /// Only direct children of the first root item are checked. Nested .nwc items and other
        /// root items are not listed, and a model with no root item gives an empty list.
        /// </summary>
        internal static List<string> GetNwcFiles(Document document)
        {
            var nwcFiles = new List<string>();
            var rootItem = document.Models.RootItems.FirstOrDefault();
            if (rootItem != null)
            {
                foreach (var child in rootItem.Children)
                {
                    // Check if the child's file type is NWC and add its name to the list.
                    if (child.DisplayName.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase))
                    {
                        nwcFiles.Add(child.DisplayName);
                    }
                }
            }
            return nwcFiles;
        }
        private async Task<List<SourceFileModel>> GetRegisteredFiles(string workspaceId, int projectId)
        {
            try
            {
                var jwt = JwtStorage.GetJwt(); // Fetch the stored JWT
                return await _apiService.GetSourceFiles(jwt, workspaceId, projectId); // Send JWT with the API request
            }
            catch (Exception ex)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show("Error fetching registered files: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return new List<SourceFileModel>(); // Return an empty list on error.
            }
        }

        // Compares only the file names, ignoring the directories of the registered paths.
        internal static bool IsFileRegistered(string fileName, List<SourceFileModel> registeredFiles, out SourceFileModel matchedFile)
        {
            // "C:\a\Site.NWC" matches a registered "site.nwc". When several registered files share
            // a name, the first in the list wins.
            matchedFile = registeredFiles.FirstOrDefault(rf => Path.GetFileName(rf.FileName).Equals(Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase));

            return matchedFile != null;  // Return true if a matching file is found
        }
    }

    public class SourceFileViewModel
    {
        public string FileName { get; set; }
        public bool Registered { get; set; }
        public int SourceFileId { get; set; }
    }
}
