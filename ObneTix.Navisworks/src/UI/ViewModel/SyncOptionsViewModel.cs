/*
 * Finds the registered ids of the open model's own file and of its .nwc files, and stops with a
 * warning when none is registered. Otherwise it extracts parameters and elements on the UI thread
 * and writes each list to its own JSON file. It then asks for one bucket covering all the ids and
 * both collectors, uploads the two files, and reports each collector for each id. It reads the
 * workspace and project from AppState, which Configure's MakeItSo sets. Finish shows each outcome
 * and closes the view on the dispatcher.
 */
using ObneTix.Navisworks.Helpers;
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Application = Autodesk.Navisworks.Api.Application;

namespace ObneTix.Navisworks.UI.ViewModel
{
    /// <summary>
    /// Syncs the open model: its properties and elements are extracted, written to one file per
    /// collector, uploaded to the project's cloud bucket, and the service is told for each
    /// registered file of the model.
    /// </summary>
    public class SyncOptionsViewModel : ViewModelBase
    {
        /// <summary>
        /// Each key names its JSON file, as navisparameters.json, and is the collector key given to
        /// the bucket request and the reports.
        /// </summary>
        private const string ParametersCollectorKey = "navisparameters";
        private const string ElementsCollectorKey = "naviselements";

        private readonly ApiService _apiService;
        private readonly string _jwt;
        private bool _isLoading;
        private bool _isExtracting;

        public SyncOptionsViewModel(ApiService apiService, string jwt)
        {
            _apiService = apiService;
            _jwt = jwt;
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsExtracting
        {
            get => _isExtracting;
            set => SetProperty(ref _isExtracting, value);
        }

        /// <summary>
        /// Closes the view; set by the view.
        /// </summary>
        public Action CloseAction { get; set; }

        /// <summary>
        /// Runs off the UI thread; the extraction, the messages and the close are sent to the
        /// dispatcher. Every outcome ends with the view closed.
        /// </summary>
        public async Task InitializeAsync()
        {
            // These reads sit outside the try, so a missing workspace or project throws to the
            // caller without a message or a close.
            string workspaceId = AppState.SelectedWorkspace.Workspace;
            int projectId = AppState.SelectedProject.Project_id;
            try
            {
                IsLoading = true;
                var registeredFiles = await _apiService.GetSourceFiles(_jwt, workspaceId, projectId);
                var document = Application.ActiveDocument;
                var fileIds = new List<int>();
                foreach (string fileName in new[] { document.FileName }.Concat(AnalyticsViewModel.GetNwcFiles(document)))
                {
                    if (AnalyticsViewModel.IsFileRegistered(fileName, registeredFiles, out SourceFileModel matchedFile))
                    {
                        fileIds.Add(matchedFile.IdSourceFiles);
                    }
                }
                // IsLoading covers only the lookup of registered files; IsExtracting covers the
                // extraction, writing, upload and reports.
                IsLoading = false;

                if (fileIds.Count == 0)
                {
                    Finish("None of this model's files is registered in the project. Please register them with Configure first.", MessageBoxImage.Warning);
                    return;
                }

                IsExtracting = true;
                DateTime startTime = DateTime.Now;
                // Both stay null until the dispatcher call below returns; Invoke waits for it, so
                // they are set before they are written.
                List<FlatParameterData> parameters = null;
                List<FlatElementData> elements = null;
                // DataExtractor works only on the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var extractor = new DataExtractor();
                    parameters = extractor.ExtractParameters();
                    elements = extractor.ExtractElements();
                });
                // The reported window spans only the extraction, not the writing or the upload.
                DateTime endTime = DateTime.Now;

                string parametersPath = WriteRecords(ParametersCollectorKey, parameters);
                string elementsPath = WriteRecords(ElementsCollectorKey, elements);

                string bucketName = await _apiService.GetCloudStorageBucket(_jwt, workspaceId, projectId, fileIds,
                    new List<string> { ParametersCollectorKey, ElementsCollectorKey });
                await _apiService.UploadFileToBucket(bucketName, parametersPath);
                await _apiService.UploadFileToBucket(bucketName, elementsPath);

                // There are two reports for each id: with ids 4 and 7 the calls go 4 parameters, 4
                // elements, 7 parameters, 7 elements.
                foreach (int fileId in fileIds)
                {
                    // The crawl key is read from the first record; an empty list sends null.
                    await _apiService.NotifyExtractionComplete(_jwt, workspaceId, projectId, fileId, ParametersCollectorKey,
                        bucketName, parameters.FirstOrDefault()?.CrawlKey, startTime, endTime);
                    await _apiService.NotifyExtractionComplete(_jwt, workspaceId, projectId, fileId, ElementsCollectorKey,
                        bucketName, elements.FirstOrDefault()?.CrawlKey, startTime, endTime);
                }

                IsExtracting = false;
                Finish("The model has been synced.", MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Log($"Sync failed: {ex.Message}");
                // Both flags are cleared, since the failure may come from either phase.
                IsLoading = false;
                IsExtracting = false;
                Finish($"Sync failed: {ex.Message}", MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the records as JSON to a file named after the collector, and returns its path.
        /// </summary>
        private static string WriteRecords<T>(string collectorKey, List<T> records)
        {
            // Newtonsoft serializes the whole list; an empty list writes [].
            return FileHelper.WriteToFile(collectorKey + ".json", new StringBuilder(JsonConvert.SerializeObject(records)));
        }

        private void Finish(string message, MessageBoxImage image)
        {
            // The message box blocks until it is dismissed, and the view closes only after that;
            // with no CloseAction set, nothing closes.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(message, "Sync", MessageBoxButton.OK, image);
                CloseAction?.Invoke();
            });
        }
    }
}
