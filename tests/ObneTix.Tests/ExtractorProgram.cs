using System;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;
using ObneTix.Navisworks.Models;

namespace ObneTix.Tests
{
    /// <summary>
    /// DataExtractor works only on the main thread, which no test runs on: this entry point runs
    /// both extractions of the test model there and prints their records as JSON.
    /// </summary>
    public static class ExtractorProgram
    {
        public static void Main()
        {
            Application.ActiveDocument = TestModel.Site();
            var extractor = new DataExtractor();
            Console.WriteLine(JsonConvert.SerializeObject(new
            {
                Parameters = extractor.ExtractParameters(),
                Elements = extractor.ExtractElements()
            }));
        }
    }
}
