/*
 * Walks every clash test of the active document and turns each clash result into a flat record. It
 * writes the records to one JSON file, uploads it to the project's clash bucket and reports it. It
 * then renders the images, uploads the one for each record and reports those. Both reports share
 * one crawl key and one bucket. The first failing step ends the run with a logged and shown
 * message, and the steps after it are skipped.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using ObneTix.Navisworks.Helpers;
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Application = Autodesk.Navisworks.Api.Application;

namespace ObneTix.Navisworks.UI.ViewModel
{
    /// <summary>
    /// Uploads the open model's clash results and their images to the project's cloud bucket,
    /// and tells the service after each.
    /// </summary>
    public class ClashSyncsViewModel : ViewModelBase
    {
        /// <summary>
        /// Every run writes its records under this one name before uploading them.
        /// </summary>
        private const string ClashesFileName = "navisclashes.json";

        private readonly ApiService _apiService;
        private readonly string _jwt;
        private readonly string _workspaceId;
        private readonly int _projectId;
        private bool _isLoading;

        public ClashSyncsViewModel(ApiService apiService, string jwt, string workspaceId, int projectId)
        {
            _apiService = apiService;
            _jwt = jwt;
            _workspaceId = workspaceId;
            _projectId = projectId;
            // The command is always enabled, so IsLoading does not stop a second click from
            // starting a second sync while one is running.
            SyncCommand = new RelayCommand(async parameter => await SyncAsync());
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public ICommand SyncCommand { get; }

        private async Task SyncAsync()
        {
            IsLoading = true;
            try
            {
                string bucketName = await _apiService.GetCloudStorageBucketClash(_jwt, _workspaceId, _projectId);
                // A new key for each run ties the records and both completion reports to this one
                // sync.
                string crawlKey = Guid.NewGuid().ToString();
                DateTime startTime = DateTime.Now;

                var records = new List<object>();
                var imageNames = new List<string>();
                foreach (ClashTest test in Application.ActiveDocument.GetClash().TestsData.Tests)
                {
                    foreach (SavedItem child in ClashImageExtractor.Results(test))
                    {
                        // Only clash results become records; any other item the walk yields is
                        // skipped.
                        if (child is ClashResult clashResult)
                        {
                            // The property names become the JSON keys; a result without an Item1
                            // or Item2 gives null for that GUID.
                            records.Add(new
                            {
                                CrawlKey = crawlKey,
                                TestName = test.DisplayName,
                                ClashGuid = clashResult.Guid.ToString(),
                                clashResult.DisplayName,
                                Status = clashResult.Status.ToString(),
                                Item1InternalNavisGUID = clashResult.Item1?.InstanceGuid.ToString(),
                                Item2InternalNavisGUID = clashResult.Item2?.InstanceGuid.ToString()
                            });
                            // Names are taken here, in record order, so the upload below expects
                            // the image extractor to write a file of each of these names into its
                            // output folder.
                            imageNames.Add(ClashImageExtractor.ImageName(test.DisplayName, clashResult));
                        }
                    }
                }

                string clashesPath = FileHelper.WriteToFile(ClashesFileName, new StringBuilder(JsonConvert.SerializeObject(records)));
                await _apiService.UploadFileToBucket(bucketName, clashesPath);
                // The reported window runs from before the walk to after the upload.
                DateTime endTime = DateTime.Now;
                await _apiService.NotifyClashExtractionComplete(_jwt, _workspaceId, _projectId, bucketName, crawlKey, startTime, endTime);

                DateTime imagesStartTime = DateTime.Now;
                // Images are made only after the records are uploaded and reported, so a failure
                // from here on leaves the records synced without their images.
                await new ClashImageExtractor().ExtractClashImages();
                foreach (string imageName in imageNames)
                {
                    await _apiService.UploadFileToBucket(bucketName, Path.Combine(ClashImageExtractor.OutputFolder, imageName));
                }
                await _apiService.NotifyClashImagesExtractionComplete(_jwt, _workspaceId, _projectId, bucketName, crawlKey, imagesStartTime, DateTime.Now);

                MessageBox.Show("The clashes and their images have been synced.", "Clashes", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Log($"Clash sync failed: {ex.Message}");
                MessageBox.Show($"Clash sync failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
