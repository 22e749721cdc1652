using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;
using ObneTix.Navisworks.Models;
using Application = Autodesk.Navisworks.Api.Application;
using Document = Autodesk.Navisworks.Api.Document;
using ModelItem = Autodesk.Navisworks.Api.ModelItem;
using MessageBox = System.Windows.Forms.MessageBox;
using Search = Autodesk.Navisworks.Api.Search;
using SearchCondition = Autodesk.Navisworks.Api.SearchCondition;
using System.Web;

namespace ObneTix.Navisworks.Services
{
    /// <summary>
    /// Opened through a link carrying an element id; finds the element in the active document and
    /// zooms the current view to it. Every step is also appended to a log file on the desktop.
    /// </summary>
    public static class SwitchbackHandler
    {
        private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "navisworks_switchback_log.txt");

        /// <summary>
        /// Expects an absolute URI; a relative or malformed string makes the Uri constructor throw,
        /// which the catch below turns into a message box instead of an exception escaping to the
        /// caller.
        /// </summary>
        public static void HandleSwitchback(string url)
        {
            Log($"HandleSwitchback called with URL: {url}");

            try
            {
                var uri = new Uri(url);
                var queryParams = HttpUtility.ParseQueryString(uri.Query);
                // The key lookup is case-insensitive; a missing key yields null, which the check
                // below treats the same as an empty value.
                var guid = queryParams["elementnavisguid"];

                Log($"Parsed GUID: {guid}");

                if (string.IsNullOrEmpty(guid))
                {
                    Log("Error: GUID is null or empty");
                    MessageBox.Show("Invalid GUID received.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Only the active document is searched, so the link has no effect until a model is
                // open.
                Document doc = Application.ActiveDocument;
                if (doc != null)
                {
                    Log("Active document found");
                    ProcessDocument(doc, guid);
                }
                else
                {
                    Log("No active document found in Navisworks");
                    MessageBox.Show("No active document found in Navisworks.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown here rather than rethrown, so the link handler never
                // sees a failure.
                Log($"Error in HandleSwitchback: {ex.Message}\nStackTrace: {ex.StackTrace}");
                MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Matches the id against the value of the "GUID" property in the "Item" category. Zero
        /// matches shows an informational message; several matches zoom to the first one only.
        /// </summary>
        private static void ProcessDocument(Document document, string elementGuid)
        {
            Log($"ProcessDocument called with GUID: {elementGuid}");

            var search = new Search();
            // The whole model is searched: every model and the items below them.
            search.Selection.SelectAll();
            var searchCondition = SearchCondition.HasPropertyByDisplayName("Item", "GUID").EqualValue(VariantData.FromDisplayString(elementGuid));
            search.SearchConditions.Add(searchCondition);

            // The second argument has the host report the search's progress.
            var searchResults = search.FindAll(document, true);
            Log($"Search results count: {searchResults.Count}");

            if (searchResults.Count > 0)
            {
                var item = searchResults.First();
                Log($"Found item: {item.DisplayName}");
                ZoomToItem(document, item);
            }
            else
            {
                Log($"No element found with GUID: {elementGuid}");
                MessageBox.Show($"No element found with GUID: {elementGuid}", "Element Not Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Builds the new view on a copy and applies it in one step, so the live view is not left
        /// half-changed if a step throws. Errors are logged and rethrown to the caller's handler.
        /// </summary>
        private static void ZoomToItem(Document document, ModelItem item)
        {
            Log("ZoomToItem called");
            try
            {
                // Get the current viewpoint
                Viewpoint currentViewpoint = document.CurrentViewpoint.CreateCopy();
                Log("Created copy of current viewpoint");

                // Read the current viewpoint's camera settings as JSON
                string jsonSettings = currentViewpoint.GetCamera();
                Log($"Current camera JSON: {jsonSettings}");
                
                // Deserialize the JSON into a dynamic object
                dynamic cameraSettings = JsonConvert.DeserializeObject(jsonSettings);

                // Scale the camera's Z position
                cameraSettings.Position[2] *= 0.8;

                // Serialize the modified settings back to JSON
                string modifiedJsonSettings = JsonConvert.SerializeObject(cameraSettings);
                Log($"Modified camera JSON: {modifiedJsonSettings}");
                
                // Apply the modified camera to the viewpoint
                currentViewpoint.SetCamera(modifiedJsonSettings);
                Log("Set modified camera settings to viewpoint");

                // Now zoom to fit the item
                var boundingBox = item.BoundingBox();
                // Runs after the camera change, so the zoom framing replaces the moved position
                // while the other altered camera values are kept.
                currentViewpoint.ZoomBox(boundingBox);
                Log($"Zoomed to item bounding box: {boundingBox}");

                // Apply the current viewpoint
                document.CurrentViewpoint.CopyFrom(currentViewpoint);
                Log("Applied viewpoint to current viewpoint");
                
                document.UpdateFiles();
                Log("UpdateFiles called on document");
                
                // Update the saved viewpoint in the document if it exists
                if (document.ActiveView != null)
                {
                    // Only direct children of the saved-viewpoint root are checked; viewpoints
                    // inside folders are never matched.
                    SavedItem savedViewItem = null;
                    foreach (var child in document.SavedViewpoints.RootItem.Children)
                    {
                        // A saved viewpoint is picked when its name equals the document title, so
                        // with no viewpoint named that way nothing is saved and only the live view
                        // changes.
                        if (child is SavedViewpoint sv && sv.DisplayName == document.ActiveView.Document.Title)
                        {
                            savedViewItem = sv;
                            break;
                        }
                    }

                    if (savedViewItem is SavedViewpoint savedViewpoint)
                    {
                        // A saved viewpoint is read-only: the document replaces it with a copy
                        // that takes the new current view
                        document.SavedViewpoints.ReplaceFromCurrentView(savedViewpoint);
                        Log("Updated saved viewpoint");
                    }
                    else
                    {
                        Log("No matching saved viewpoint found for the active view");
                    }
                }
                else
                {
                    Log("ActiveView is null");
                }
            }
            catch (Exception ex)
            {
                Log($"Error in ZoomToItem: {ex.Message}\nStackTrace: {ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Logging must never break the caller, so any file error is swallowed and the message is
        /// lost.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                File.AppendAllText(LogPath, $"{DateTime.Now}: {message}\n");
            }
            catch
            {
                // Silently fail if logging fails
            }
        }
    }
}
