/*
 * Dialog for registering a source file under a display name and a discipline. It binds to itself
 * and starts from the caller's SourceFileModel, with the file's name without its folder and its
 * discipline, or "Not Set" when there is none. Confirming sends a new SourceFileModel to the API;
 * only when the save succeeds are the new values copied back onto the caller's model and the
 * dialog closed with a true result.
 */
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace ObneTix.Navisworks.UI.Views
{
    public partial class CreateNewSourceFileView : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the two bound properties; the setters below raise PropertyChanged on
        /// every assignment, even when the value has not changed.
        /// </summary>
        private string _selectedFileName;
        private string _selectedDiscipline;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The caller's instance, which stays unchanged unless the API save succeeds.
        /// </summary>
        private readonly SourceFileModel _sourceFile;
        private readonly ApiService _apiService;
        private readonly string _jwt;
        private readonly WorkspaceData _selectedWorkspace;
        private readonly Project _selectedProject;

        public string SelectedFileName
        {
            get => _selectedFileName;
            set
            {
                _selectedFileName = value;
                OnPropertyChanged(nameof(SelectedFileName));
            }
        }

        public string SelectedDiscipline
        {
            get => _selectedDiscipline;
            set
            {
                _selectedDiscipline = value;
                OnPropertyChanged(nameof(SelectedDiscipline));
            }
        }

        public ObservableCollection<string> FileNames { get; set; }
        public ObservableCollection<string> DisciplineOptions { get; set; }

        public CreateNewSourceFileView(
            SourceFileModel sourceFile,
            ObservableCollection<string> disciplineOptions,
            ApiService apiService,
            string jwt,
            WorkspaceData selectedWorkspace,
            Project selectedProject)
        {
            InitializeComponent();
            _sourceFile = sourceFile;
            _apiService = apiService;  // Assign ApiService
            _jwt = jwt;  // Assign JWT
            _selectedWorkspace = selectedWorkspace;  // Assign WorkspaceData
            _selectedProject = selectedProject;  // Assign Project

            // Set the initial values
            SelectedFileName = Path.GetFileName(sourceFile.FileName);
            // The "Not Set" fallback is a non-blank value, so a file without a discipline passes
            // the check in MakeItSo_Click unless the user clears it.
            SelectedDiscipline = sourceFile.Discipline ?? "Not Set";
            DisciplineOptions = disciplineOptions;
            // Self-binding: the XAML reads SelectedFileName, SelectedDiscipline and
            // DisciplineOptions straight from this window.
            this.DataContext = this;

            // Set a meaningful window title
            this.Title = $"Configure {SelectedFileName}";
        }

        /// <summary>
        /// The object sent to the API keeps the original full FileName and carries the edited name
        /// as RegisteredFileName.
        /// </summary>
        private async void MakeItSo_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only entries count as empty, so the API is not called for them.
            if (string.IsNullOrWhiteSpace(SelectedFileName) ||
                string.IsNullOrWhiteSpace(SelectedDiscipline))
            {
                MessageBox.Show("Please fill in all fields.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Create a new SourceFileModel to send to the API
            SourceFileModel newSourceFile = new SourceFileModel
            {
                FileName = _sourceFile.FileName,
                RegisteredFileName = SelectedFileName,
                Discipline = SelectedDiscipline
            };

            // Call the API to save the new source file
            bool success = await _apiService.SaveSourceFile(_jwt, _selectedWorkspace.Workspace, _selectedProject.Project_id, newSourceFile);

            // Workspace and project ids come from the selections passed to the constructor; on
            // false nothing is copied back.
            if (success)
            {
                // Update the original source file only if the API call succeeds
                _sourceFile.RegisteredFileName = SelectedFileName;
                _sourceFile.Discipline = SelectedDiscipline;

                // Update the collection with the new display name
                _sourceFile.UnselectedFileOptions.Clear();
                // After this the model's options list holds exactly one entry, the new registered
                // name.
                _sourceFile.UnselectedFileOptions.Add(SelectedFileName);

                // Setting DialogResult works only when the window was opened with ShowDialog; it
                // hands true back to that call.
                DialogResult = true;
                Close();
            }
            else
            {
                // The window stays open with the user's edits so they can try again.
                MessageBox.Show("Failed to update source file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The setters above pass their names with nameof, so CallerMemberName fills the name only
        /// when it is called with no argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
