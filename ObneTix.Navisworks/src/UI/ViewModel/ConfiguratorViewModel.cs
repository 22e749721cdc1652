using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using ObneTix.Navisworks.UI.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Application = Autodesk.Navisworks.Api.Application;

namespace ObneTix.Navisworks.UI.ViewModel
{
    /// <summary>
    /// Matches the open model's files to the source files registered in the chosen project, and
    /// makes that workspace and project the ones the other commands use.
    /// </summary>
    public class ConfiguratorViewModel : ViewModelBase
    {
        private const string NewOption = "New";

        private readonly ApiService _apiService;
        private readonly string _jwt;
        private readonly WorkspaceData _selectedWorkspace;
        private readonly Project _selectedProject;

        public ConfiguratorViewModel(ApiService apiService, string jwt, WorkspaceData selectedWorkspace, Project selectedProject)
        {
            _apiService = apiService;
            _jwt = jwt;
            _selectedWorkspace = selectedWorkspace;
            _selectedProject = selectedProject;
            CreateNewSourceFileCommand = new RelayCommand(sourceFile => ShowCreateNewSourceFileView((SourceFileModel)sourceFile));
        }

        public ObservableCollection<SourceFileModel> SourceFiles { get; } = new ObservableCollection<SourceFileModel>();
        public ObservableCollection<string> DisciplineOptions { get; } = new ObservableCollection<string>();
        public ICommand CreateNewSourceFileCommand { get; }

        /// <summary>
        /// One row for the document's own file, then one for each .nwc child of its first root
        /// item. A row whose file name matches a registered file takes its id, discipline and
        /// name; each row can pick from the registered names that no row matched, or "New".
        /// </summary>
        public async Task LoadSourceFiles()
        {
            var registeredFiles = await _apiService.GetSourceFiles(_jwt, _selectedWorkspace.Workspace, _selectedProject.Project_id);
            var document = Application.ActiveDocument;

            SourceFiles.Clear();
            var matchedFiles = new List<SourceFileModel>();
            foreach (string fileName in new[] { document.FileName }.Concat(AnalyticsViewModel.GetNwcFiles(document)))
            {
                var row = new SourceFileModel { FileName = fileName };
                if (AnalyticsViewModel.IsFileRegistered(fileName, registeredFiles, out SourceFileModel matchedFile))
                {
                    row.IdSourceFiles = matchedFile.IdSourceFiles;
                    row.FileDiscipline = matchedFile.FileDiscipline;
                    row.RegisteredFileName = matchedFile.FileName;
                    matchedFiles.Add(matchedFile);
                }
                SourceFiles.Add(row);
            }

            var unmatchedNames = registeredFiles.Except(matchedFiles).Select(file => file.FileName).ToList();
            foreach (var row in SourceFiles)
            {
                foreach (string name in unmatchedNames.Concat(new[] { NewOption }))
                {
                    row.UnselectedFileOptions.Add(name);
                }
            }

            DisciplineOptions.Clear();
            foreach (string discipline in registeredFiles.Select(file => file.FileDiscipline).Where(discipline => !string.IsNullOrEmpty(discipline)).Distinct())
            {
                DisciplineOptions.Add(discipline);
            }
        }

        /// <summary>
        /// Makes the chosen workspace and project the ones that Sync, Analytics and Clashes use.
        /// </summary>
        public void MakeItSo()
        {
            AppState.SelectedWorkspace = _selectedWorkspace;
            AppState.SelectedProject = _selectedProject;
        }

        private void ShowCreateNewSourceFileView(SourceFileModel sourceFile)
        {
            var view = new CreateNewSourceFileView(sourceFile, DisciplineOptions, _apiService, _jwt, _selectedWorkspace, _selectedProject);
            view.ShowDialog();
        }
    }
}
