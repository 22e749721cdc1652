/*
 * Drives ApiService against the LocalService fixture. For each call it checks the HTTP method and
 * path sent, the headers and body, how the answer is read, and what is thrown on a failing status.
 * Each step begins with Reset, which clears the kept requests and sets one status and body for
 * every answer, so Requests[0] is always the first request of that step. The class belongs to the
 * "Service" collection, so its tests run one at a time with the other tests that share the
 * listener and its environment variables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObneTix.Navisworks.Models;
using ObneTix.Navisworks.Services;
using Xunit;

namespace ObneTix.Tests
{
    [Collection("Service")]
    public class ApiServiceTests
    {
        /// <summary>
        /// Fixed times for the notification calls. The bucket test expects them as day/month/year
        /// with a 12-hour clock and an AM/PM designator, so 15:06:07 is sent as 3:06:07 PM.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 3, 4, 15, 6, 7);
        private static readonly DateTime End = new DateTime(2026, 3, 4, 16, 0, 9);
        private readonly LocalService _service;
        private readonly ApiService _api = new ApiService();

        /// <summary>
        /// xunit passes the one LocalService instance of the "Service" collection, so every test
        /// class in it talks to the same listener.
        /// </summary>
        public ApiServiceTests(LocalService service)
        {
            _service = service;
            // A culture with another date separator and no AM/PM designator: the service reads one
            // timestamp format whatever the user's machine uses.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        }

        [Fact]
        public async Task LoginSendsTheCredentialsAsHeadersAndReturnsTheTrimmedToken()
        {
            // The answer has leading spaces and a trailing newline, and Login must return it
            // without them.
            _service.Reset(200, "  token-123\n");

            string token = await _api.Login("ann", "secret", "eu");

            Assert.Equal("token-123", token);
            var request = _service.Requests[0];
            Assert.Equal("POST /api/v1/login", $"{request.Method} {request.Path}");
            // The credentials travel as the Username, Password and Region headers, not in a body.
            Assert.Equal(new[] { "ann", "secret", "eu" }, new[] { request.Headers["Username"], request.Headers["Password"], request.Headers["Region"] });

            // A 401 makes Login throw a plain Exception whose message holds both the status name
            // and the answer body.
            _service.Reset(401, "bad credentials");
            var refused = await Assert.ThrowsAsync<Exception>(() => _api.Login("ann", "wrong", "eu"));
            Assert.Contains("Unauthorized", refused.Message);
            Assert.Contains("bad credentials", refused.Message);
        }

        [Fact]
        public async Task RegionsAndSourceFilesComeBackWithTheirFields()
        {
            // The JSON field names differ in case and form from the model properties
            // (forgotPasswordURL, file_discipline, registered_file_name), and each must still land
            // on its property.
            _service.Reset(200, "[{\"region\":\"eu\",\"forgotPasswordURL\":\"https://portal.example/forgot\"}]");
            var regions = await _api.GetRegions();
            Assert.Equal("eu", regions[0].Region);
            Assert.Equal("https://portal.example/forgot", regions[0].ForgotPasswordURL);

            _service.Reset(200, "[{\"idSourceFiles\":7,\"FileName\":\"Arch.nwc\",\"file_discipline\":\"ARC\",\"registered_file_name\":\"Arch v2.nwc\"}]");
            var files = await _api.GetSourceFiles("jwt-1", "ws-1", 5);

            // The workspace id and project number make up the path, and the token goes as a Bearer
            // Authorization header.
            Assert.Equal("GET /api/v1/workspaces/ws-1/projects/5/sourcefiles", $"{_service.Requests[0].Method} {_service.Requests[0].Path}");
            Assert.Equal("Bearer jwt-1", _service.Requests[0].Headers["Authorization"]);
            Assert.Equal(7, files[0].IdSourceFiles);
            Assert.Equal("Arch.nwc", files[0].FileName);
            Assert.Equal("ARC", files[0].FileDiscipline);
            Assert.Equal("Arch v2.nwc", files[0].RegisteredFileName);
        }

        [Fact]
        public async Task SaveSourceFileTakesTheIdOnlyFromACreatedNumber()
        {
            var file = new SourceFileModel { FileName = "MEP.nwc", Discipline = "MEP" };
            // A 201 whose body is a bare number: SaveSourceFile returns true and stores that
            // number as the file's id.
            _service.Reset(201, "42");

            Assert.True(await _api.SaveSourceFile("jwt-1", "ws-1", 5, file));
            Assert.Equal(42, file.IdSourceFiles);
            Assert.Equal("POST /api/v1/workspaces/ws-1/projects/5/sourcefiles", $"{_service.Requests[0].Method} {_service.Requests[0].Path}");
            // The body sends the file name as key beside the discipline. It is compared as parsed
            // JSON, so key order and spacing don't matter.
            Assert.Equal(JObject.Parse("{\"key\":\"MEP.nwc\",\"discipline\":\"MEP\"}"), JObject.Parse(_service.Requests[0].Text));

            // A 200 with a number, and a 201 with text that isn't a number, both return false and
            // leave the id at 42 from the first step.
            _service.Reset(200, "43");
            Assert.False(await _api.SaveSourceFile("jwt-1", "ws-1", 5, file));
            _service.Reset(201, "created");
            Assert.False(await _api.SaveSourceFile("jwt-1", "ws-1", 5, file));
            Assert.Equal(42, file.IdSourceFiles);
        }

        [Fact]
        public async Task BucketAndNotificationCallsSendTheirBodiesWithTheToken()
        {
            _service.Reset(200, "bucket-1");
            // The thread runs under de-DE, yet the expected text uses slashes and AM/PM, so the
            // timestamps must come out the same whatever the thread's culture.
            string timestamps = "\"starttimestamp\":\"4/3/2026 3:06:07 PM\",\"endtimestamp\":\"4/3/2026 4:00:09 PM\"";

            Assert.Equal("bucket-1", await _api.GetCloudStorageBucket("jwt-1", "ws-1", 5, new List<int> { 7, 8 }, new List<string> { "navisparameters" }));
            Assert.Equal("bucket-1", await _api.GetCloudStorageBucketClash("jwt-1", "ws-1", 5));
            await _api.NotifyExtractionComplete("jwt-1", "ws-1", 5, 7, "naviselements", "bucket-1", "crawl-1", Start, End);
            await _api.NotifyClashExtractionComplete("jwt-1", "ws-1", 5, "bucket-1", "crawl-2", Start, End);
            await _api.NotifyClashImagesExtractionComplete("jwt-1", "ws-1", 5, "bucket-1", "crawl-3", Start, End);

            // In the order of the five calls above. The clash bucket call is the only GET and
            // sends an empty body.
            var expected = new[]
            {
                ("POST /api/v1/workspaces/ws-1/projects/5/cloudstoragebucket", "{\"fileIds\":[7,8],\"collectorKeys\":[\"navisparameters\"]}"),
                ("GET /api/v1/workspaces/ws-1/projects/5/cloudstoragebucket", ""),
                ("POST /api/v1/workspaces/ws-1/projects/5/files/7/navis/naviselements", "{\"bucketname\":\"bucket-1\",\"crawlkey\":\"crawl-1\"," + timestamps + "}"),
                ("POST /api/v1/workspaces/ws-1/projects/5/navis/navisclashes", "{\"bucketname\":\"bucket-1\",\"crawlkey\":\"crawl-2\"," + timestamps + "}"),
                ("POST /api/v1/workspaces/ws-1/projects/5/navis/navisclashimages", "{\"bucketname\":\"bucket-1\",\"crawlkey\":\"crawl-3\"," + timestamps + "}")
            };
            // Each call sent exactly one request, and every request carries the token.
            Assert.Equal(expected.Length, _service.Requests.Count);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], ($"{_service.Requests[i].Method} {_service.Requests[i].Path}", _service.Requests[i].Text));
                Assert.Equal("Bearer jwt-1", _service.Requests[i].Headers["Authorization"]);
            }
        }

        [Fact]
        public async Task BucketAndNotificationCallsThrowOnAFailedStatus()
        {
            // One 500 answer serves all five calls. Each must throw with the status name and the
            // body in its message, and none may swallow the failure.
            _service.Reset(500, "storage down");
            var calls = new Func<Task>[]
            {
                () => _api.GetCloudStorageBucket("jwt-1", "ws-1", 5, new List<int> { 7 }, new List<string> { "naviselements" }),
                () => _api.GetCloudStorageBucketClash("jwt-1", "ws-1", 5),
                () => _api.NotifyExtractionComplete("jwt-1", "ws-1", 5, 7, "naviselements", "bucket-1", "crawl-1", Start, End),
                () => _api.NotifyClashExtractionComplete("jwt-1", "ws-1", 5, "bucket-1", "crawl-2", Start, End),
                () => _api.GetSourceFiles("jwt-1", "ws-1", 5)
            };
            foreach (var call in calls)
            {
                var failure = await Assert.ThrowsAsync<Exception>(call);
                Assert.Contains("InternalServerError", failure.Message);
                Assert.Contains("storage down", failure.Message);
            }
        }

        [Fact]
        public async Task ClashImagesNotificationTriesThreeTimes()
        {
            int calls = 0;
            _service.Reset(200, "");
            // Respond replaces Reset's fixed answer: the first request gets 503 and later ones get
            // 200, so one retry succeeds and two requests are kept.
            _service.Respond = request => (++calls == 1 ? 503 : 200, "busy");
            await _api.NotifyClashImagesExtractionComplete("jwt-1", "ws-1", 5, "bucket-1", "crawl-3", Start, End);
            Assert.Equal(2, _service.Requests.Count);

            // Every answer is now 503, so the call gives up after three requests and throws with
            // the answer body in its message.
            _service.Reset(503, "busy");
            var failure = await Assert.ThrowsAsync<Exception>(() => _api.NotifyClashImagesExtractionComplete("jwt-1", "ws-1", 5, "bucket-1", "crawl-3", Start, End));
            Assert.Contains("busy", failure.Message);
            Assert.Equal(3, _service.Requests.Count);
        }

        [Fact]
        public async Task UploadPostsTheFileUnderItsNameToTheBucket()
        {
            // The space in the name checks that the name reaches the query percent-encoded, as
            // %20.
            string path = Path.Combine(Path.GetTempPath(), "navis elements.json");
            // Byte 250 is above 127, so the file must pass as raw bytes; sending it as text would
            // not keep it.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 250 });
            _service.Reset(200, "{}");

            await _api.UploadFileToBucket("bucket-1", path);

            var request = _service.Requests[0];
            Assert.Equal("POST /storage/upload/storage/v1/b/bucket-1/o?uploadType=media&name=navis%20elements.json", $"{request.Method} {request.Path}");
            Assert.Equal(new byte[] { 1, 2, 3, 250 }, request.Body);
            // The upload carries no token. NameValueCollection returns null for a header that is
            // absent.
            Assert.Null(request.Headers["Authorization"]);
        }
    }
}
