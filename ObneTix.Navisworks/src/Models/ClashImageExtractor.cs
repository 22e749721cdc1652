/*
 * Saves an image of every clash result in the active document's clash tests as a PNG file under
 * the NavisworksClashImages folder in the user's documents folder. ExtractClashImages opens the
 * Clash Detective pane, then makes each result the current issue and renders the active view into
 * a bitmap through GenerateClashImage. GenerateClashImage uses reflection to find whichever image
 * method the running Navisworks API offers. Each result is handled in its own dispatcher call,
 * awaited before the next, so results are processed one at a time in test order. A message box
 * reports the folder once all results are saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop;
using Autodesk.Navisworks.Api.Plugins;
using System.IO;
using System.Windows;
using Application = Autodesk.Navisworks.Api.Application;

namespace ObneTix.Navisworks.Models
{
    public class ClashImageExtractor
    {
        /// <summary>
        /// The folder that the images are saved in.
        /// </summary>
        public static string OutputFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NavisworksClashImages");

        /// <summary>
        /// The name that a clash result's image is saved under; characters not allowed in file
        /// names are replaced in the test name.
        /// </summary>
        public static string ImageName(string testName, ClashResult clashResult) => $"{string.Join("_", testName.Split(Path.GetInvalidFileNameChars()))}_{clashResult.Guid}.png";

        /// <summary>
        /// A clash test's children, with the results of each clash group in the group's place.
        /// </summary>
        public static IEnumerable<SavedItem> Results(ClashTest test) => test.Children.SelectMany(child => child is ClashResultGroup group ? group.Children : (IEnumerable<SavedItem>)new[] { child });

        /// <summary>
        /// Any exception from an image stops the remaining results and the closing message, because
        /// nothing in the loop catches it.
        /// </summary>
        public async Task ExtractClashImages()
        {
            Document document = Application.ActiveDocument;
            SavedItemCollection clashTests = document.GetClash().TestsData.Tests;

            string outputFolder = OutputFolder;
            Directory.CreateDirectory(outputFolder);

            // One current-issue instance is fetched here and shared by every result, each of which
            // replaces its current issue in turn.
            LcClCurrentIssue instance = LcClCurrentIssue.GetInstance((LcOpState)Application.MainDocument.State);

            // Open clash detective window
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // If the plugin is not found or does not load as a dock pane, the pane is left as
                // it is and extraction still continues.
                var record = Application.Plugins.FindPlugin("Autodesk.Navisworks.Clash.ClashDetective");
                if (record != null)
                {
                    if (record.LoadPlugin() is DockPanePlugin dockPanePlugin)
                    {
                        dockPanePlugin.Visible = true;
                    }
                }
            });
            
            foreach (ClashTest test in clashTests)
            {
                // Results flattens only one level of grouping; a group nested inside a group is
                // yielded as a group and skipped by the type check below.
                foreach (SavedItem child in Results(test))
                {
                    if (child is ClashResult clashResult)
                    {
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            ExtractSingleClashImage(document, instance, clashResult, test.DisplayName, outputFolder);
                        });
                    }
                }
            }

            System.Windows.MessageBox.Show($"Clash images have been saved to: {outputFolder}", "Extraction Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ExtractSingleClashImage(Document document, LcClCurrentIssue instance, ClashResult clashResult, string testName, string outputFolder)
        {
            // These calls come before the render so the image is taken from the state they set for
            // this result.
            instance.SetCurrentIssueFromSavedItem(clashResult, 0, false);
            instance.OnGotFocus();

            // The using block disposes the bitmap once it is saved.
            using (Bitmap clashImage = GenerateClashImage(document.ActiveView))
            {
                // A rerun overwrites earlier files, since the name depends only on test and clash
                // id.
                string imageName = ImageName(testName, clashResult);
                // E.g. test "Walls: Level 2" has its colon split out, giving "Walls_ Level
                // 2_<result guid>.png"; an existing file of that name is overwritten.
                string savePath = Path.Combine(outputFolder, imageName);
                clashImage.Save(savePath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Tries, in this order, GenerateImage(int, int, bool), GenerateImage(style, int, int,
        /// bool), GenerateImage(style, int, int, double, bool) and GenerateThumbnail(int, int),
        /// calling the first one the view's type declares; every call asks for 800 by 600.
        /// </summary>
        private Bitmap GenerateClashImage(View view)
        {
            try
            {
                // Try to use the >= 2022 method signature first
                var generateMethod2022 = view.GetType().GetMethod("GenerateImage", new[] { typeof(int), typeof(int), typeof(bool) });
                if (generateMethod2022 != null)
                {
                    return (Bitmap)generateMethod2022.Invoke(view, new object[] { 800, 600, true });
                }

                // If the 2022 version is not available, try the 2021 and below method signature
                Type imageGenerationStyleType = Type.GetType("Autodesk.Navisworks.Api.ImageGenerationStyle, Autodesk.Navisworks.Api");
                if (imageGenerationStyleType != null)
                {
                    var generateMethod2021 = view.GetType().GetMethod("GenerateImage", new[] { imageGenerationStyleType, typeof(int), typeof(int), typeof(bool) });
                    if (generateMethod2021 != null)
                    {
                        // The style value is found by name; if the enum lacks ScenePlusOverlay,
                        // Enum.Parse throws and the catch below reports it.
                        object scenePlusOverlay = Enum.Parse(imageGenerationStyleType, "ScenePlusOverlay");
                        return (Bitmap)generateMethod2021.Invoke(view, new object[] { scenePlusOverlay, 800, 600, true });
                    }
                    
                    // Try with doubleSize parameter for 2020
                    var generateMethod2020 = view.GetType().GetMethod("GenerateImage", new[] { imageGenerationStyleType, typeof(int), typeof(int), typeof(double), typeof(bool) });
                    if (generateMethod2020 != null)
                    {
                        object scenePlusOverlay = Enum.Parse(imageGenerationStyleType, "ScenePlusOverlay");
                        return (Bitmap)generateMethod2020.Invoke(view, new object[] { scenePlusOverlay, 800, 600, 0.0, true });
                    }
                }

                // If all else fails, fall back to GenerateThumbnail
                var generateThumbnailMethod = view.GetType().GetMethod("GenerateThumbnail", new[] { typeof(int), typeof(int) });
                if (generateThumbnailMethod != null)
                {
                    return (Bitmap)generateThumbnailMethod.Invoke(view, new object[] { 800, 600 });
                }

                // If no suitable method is found
                throw new NotSupportedException("No suitable image generation method found.");
            }
            catch (Exception ex)
            {
                // Every failure leaves as a NotSupportedException with the caught exception as
                // inner exception. This includes the no-method case just above and exceptions
                // thrown inside an invoked method.
                throw new NotSupportedException("Unable to generate clash image. No suitable image generation method is available.", ex);
            }
        }
    }
}
