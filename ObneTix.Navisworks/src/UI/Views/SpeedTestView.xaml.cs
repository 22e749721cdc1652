/*
 * Window that times two ways of listing file names from the active Navisworks document and prints
 * the elapsed milliseconds and the names found. Each button awaits one extractor, which runs its
 * scan on a thread-pool thread through Task.Run, and writes the result into ResultTextBlock.
 */
using Autodesk.Navisworks.Api;
using Application = Autodesk.Navisworks.Api.Application;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObneTix.Navisworks.UI.Views
{
    /// <summary>
    /// Interaction logic for SpeedTestView.xaml
    /// </summary>
    public partial class SpeedTestView : Window
    {
        public SpeedTestView()
        {
            InitializeComponent();
        }

        private async void DescendantButton_Click(object sender, RoutedEventArgs e)
        {
            // The stopwatch spans the whole await, so the time includes scheduling the background
            // task as well as the scan.
            Stopwatch stopwatch = Stopwatch.StartNew();
            List<string> files = await FileExtractor.ExtractNwdFilesWithDescendantsAsync();
            stopwatch.Stop();
            ResultTextBlock.Text = $"Descendant Method (NWD):\nTime taken: {stopwatch.ElapsedMilliseconds} ms\nFiles:\n{string.Join("\n", files)}";
        }

        private async void OriginalButton_Click(object sender, RoutedEventArgs e)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            List<string> files = await FileExtractor.ExtractNwcFilesOriginalAsync();
            stopwatch.Stop();
            ResultTextBlock.Text = $"Original Method (NWC):\nTime taken: {stopwatch.ElapsedMilliseconds} ms\nFiles:\n{string.Join("\n", files)}";
        }

        private static class FileExtractor
        {
            public static async Task<List<string>> ExtractNwcFilesOriginalAsync()
            {
                return await Task.Run(() =>
                {
                    // ConcurrentBag keeps no order, so the returned list need not follow the model
                    // tree.
                    var files = new ConcurrentBag<string>();
                    var rootItem = Application.ActiveDocument.Models.RootItems.FirstOrDefault();
                    if (rootItem != null)
                    {
                        // Only the direct children of the first root item are checked, whereas the
                        // descendant method walks every root's full tree.
                        foreach (var child in rootItem.Children)
                        {
                            if (child.DisplayName.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase))
                            {
                                files.Add(child.DisplayName);
                            }
                        }
                    }

                    return files.Distinct().ToList();
                });
            }

            public static async Task<List<string>> ExtractNwdFilesWithDescendantsAsync()
            {
                return await Task.Run(() =>
                {
                    var files = new ConcurrentBag<string>();
                    var doc = Application.ActiveDocument;

                    // The document's own name is added without its directory when its extension is
                    // .nwd in any case; a document with an empty name is skipped.
                    if (!string.IsNullOrEmpty(doc.FileName) && Path.GetExtension(doc.FileName).Equals(".nwd", StringComparison.OrdinalIgnoreCase))
                    {
                        files.Add(Path.GetFileName(doc.FileName));
                    }

                    var fileItems = doc.Models.RootItems
                                     .SelectMany(rootItem => rootItem.DescendantsAndSelf)
                                     .ToList();

                    foreach (var item in fileItems)
                    {
                        if (item.DisplayName.EndsWith(".nwd", StringComparison.OrdinalIgnoreCase))
                        {
                            files.Add(item.DisplayName);
                        }
                    }

                    // Distinct compares ordinally and case-sensitively: with document
                    // C:\p\Site.nwd and an item named Site.nwd the list holds one entry, but an
                    // item named site.nwd adds a second.
                    return files.Distinct().ToList();
                });
            }
        }
    }
}
