/*
 * Checks DataExtractor's records for the TestModel document. Because the extractor refuses any
 * thread but the main one, the records come from the test assembly run as its own process under
 * mono, and the tests read the JSON it prints. The second test shows that refusal from an ordinary
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using ObneTix.Navisworks.Models;
using Xunit;

namespace ObneTix.Tests
{
    public class DataExtractorTests
    {
        private static JObject Extract()
        {
            // Starts the built test assembly as a program under mono, with its standard output
            // redirected so the printed JSON can be read.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObneTix.Tests.exe")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var child = Process.Start(start))
            {
                // All output is read before waiting, so the child can't block on a full pipe while
                // the test waits for it to exit.
                string output = child.StandardOutput.ReadToEnd();
                child.WaitForExit();
                return JObject.Parse(output);
            }
        }

        [Fact]
        public void ExtractsOneRecordPerPropertyAndPerItem()
        {
            var records = Extract();
            var parameters = records["Parameters"].ToObject<FlatParameterData[]>();
            var elements = records["Elements"].ToObject<FlatElementData[]>();

            // Seven properties in all: Name, Material, GUID, the Element ID Value and Width on the
            // wall, plus one Type on the group and one on the root. 3 + 1 + 1 + 1 + 1 = 7.
            Assert.Equal(7, parameters.Length);
            var width = parameters.Single(p => p.Property == "Width");
            // Width comes from the wall's Element category. Its 3.0 is written as 3, and its data
            // type as DoubleLength.
            Assert.Equal(("Arch.nwc", TestModel.WallGuid.ToString(), "Element", "3", "DoubleLength"),
                (width.FileName, width.InternalNavisGUID, width.PropertyTab, width.Value, width.DataType));
            Assert.Equal("Concrete", parameters.Single(p => p.Property == "Material").Value);
            // The root's Type property is the only one valued File, and its record names Site.nwd.
            Assert.Equal("Site.nwd", parameters.Single(p => p.Value == "File").FileName);

            // Five items in tree order: Site.nwd, Arch.nwc, Wall Group, Wall, MEP.nwc. Each record
            // carries the file it belongs to, and both the group and the wall inside it carry the
            // group's name.
            Assert.Equal(new[] { "Site.nwd", "Arch.nwc", "Arch.nwc", "Arch.nwc", "MEP.nwc" }, elements.Select(e => e.FileName));
            Assert.Equal(new[] { "", "", "Wall Group", "Wall Group", "" }, elements.Select(e => e.InstanceInsertGroupName));
            var wall = elements[3];
            // elements[3] is the wall. "Element: 4521" yields 4521 alone, and Material is read
            // from the named constant; Type and Unit stay empty.
            Assert.Equal(("Basic Wall", "4521", "Concrete", "", ""), (wall.Name, wall.AnchoringToolElementID, wall.Material, wall.Type, wall.Unit));
            Assert.Equal(("File", ""), (elements[0].Type, elements[0].AnchoringToolElementID));

            // Each extraction uses one crawl key for all of its records, and the two extractions
            // use different keys.
            Assert.Single(parameters.Select(p => p.CrawlKey).Distinct());
            Assert.Single(elements.Select(e => e.CrawlKey).Distinct());
            Assert.NotEqual(parameters[0].CrawlKey, elements[0].CrawlKey);
        }

        [Fact]
        public void RefusesAnyThreadButTheMainOne()
        {
            Exception failure = null;
            // The extractor runs on a new thread. Record.Exception catches what it throws there so
            // the test thread can check it after Join.
            var thread = new Thread(() => failure = Record.Exception(() => new DataExtractor().ExtractParameters()));
            thread.Start();
            thread.Join();

            Assert.IsType<InvalidOperationException>(failure);
        }
    }
}
