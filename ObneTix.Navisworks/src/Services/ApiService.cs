/*
 * Wraps the ObneTix REST calls the plugin makes: region lookup, login, listing and creating source
 * files, storage bucket lookup, file upload and completion notices for extractions. Each instance
 * owns one HttpClient with a 15-minute timeout. Authenticated methods set the bearer token on that
 * client's default headers, so the token stays in place for later calls on the same instance. The
 * base URL can be overridden with the OBNETIX_API_URL environment variable. Failures mostly
 * surface as exceptions carrying the status code and response body, while SaveSourceFile reports
 * them as false.
 */
using ObneTix.Navisworks.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace ObneTix.Navisworks.Services
{
    public class ApiService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read on every access, so a change to the variable applies from the next request on.
        /// </summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("OBNETIX_API_URL") ?? "https://client.bimcloud.example/api/v1";

        public ApiService()
        {
            _httpClient = new HttpClient();
            // Applies to every call on this instance, completion notices included, in place of the
            // default of 100 seconds.
            _httpClient.Timeout = TimeSpan.FromMinutes(15);
        }

        /// <summary>
        /// Sends no Authorization header. The fields query asks only for the two properties
        /// RegionInfo holds, and Json.NET matches them by name ignoring case.
        /// </summary>
        public async Task<List<RegionInfo>> GetRegions()
        {
            var response = await _httpClient.GetAsync($"{BaseUrl}/regions?fields=region,forgotPasswordURL");
            if (response.IsSuccessStatusCode)
            {
                var jsonString = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<RegionInfo>>(jsonString);
            }
            throw new Exception($"Failed to get regions. Status: {response.StatusCode}");
        }

        public async Task<string> Login(string username, string password, string region)
        {
            // The credentials travel as request headers, with an empty JSON body.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/login")
            {
                Headers =
                {
                    { "Username", username },
                    { "Password", password },
                    { "Region", region }
                },
                Content = new StringContent(string.Empty)
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
                }
            };

            var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so that a failure message can include it.
            var responseContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // The whole body is the token; Trim strips surrounding whitespace, such as a
                // trailing newline.
                return responseContent.Trim();
            }
            throw new Exception($"Login failed. Status: {response.StatusCode}, Content: {responseContent}");
        }

        public async Task<List<SourceFileModel>> GetSourceFiles(string jwt, string workspace, int projectId)
        {
            // Sets the token on the shared default headers, so it also applies to any later
            // request through this client until it is replaced.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            var response = await _httpClient.GetAsync($"{BaseUrl}/workspaces/{workspace}/projects/{projectId}/sourcefiles");
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // Snake case maps a property such as IdSourceFiles to the JSON name
                // id_source_files.
                var settings = new JsonSerializerSettings
                {
                    ContractResolver = new DefaultContractResolver
                    {
                        NamingStrategy = new SnakeCaseNamingStrategy()
                    }
                };
                return JsonConvert.DeserializeObject<List<SourceFileModel>>(json, settings);
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Failed to get source files. Status: {response.StatusCode}, Content: {errorContent}");
            }
        }

        public async Task<bool> SaveSourceFile(string jwt, string workspace, int projectId, SourceFileModel sourceFile)
        {
            try
            {
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

                var content = new StringContent(
                    JsonConvert.SerializeObject(new { key = sourceFile.FileName, discipline = sourceFile.Discipline }),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/workspaces/{workspace}/projects/{projectId}/sourcefiles",
                    content
                );

                var responseContent = await response.Content.ReadAsStringAsync();

                // Success needs both 201 Created and a body that parses as an integer. For
                // example, 201 with body 42 sets IdSourceFiles to 42 and returns true, while 200
                // with the same body returns false and leaves the model unchanged.
                if (response.StatusCode == System.Net.HttpStatusCode.Created &&
                    int.TryParse(responseContent, out int fileId))
                {
                    sourceFile.IdSourceFiles = fileId;
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Any exception, network errors included, also yields false, so callers can't tell
                // a failed request from a rejected one.
                return false;
            }
        }

        public async Task NotifyExtractionComplete(
            string jwt,
            string workspaceId,
            int projectId,
            int fileId,
            string collectorKey,
            string bucketName,
            string crawlKey,
            DateTime startTime,
            DateTime endTime)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

            // The property names are serialized exactly as written here, all in lowercase.
            var postBody = new
            {
                bucketname = bucketName,
                crawlkey = crawlKey,
                starttimestamp = startTime.ToString("d/M/yyyy h:mm:ss tt", CultureInfo.InvariantCulture),
                endtimestamp = endTime.ToString("d/M/yyyy h:mm:ss tt", CultureInfo.InvariantCulture)
            };

            var content = new StringContent(
                JsonConvert.SerializeObject(postBody),
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync(
                $"{BaseUrl}/workspaces/{workspaceId}/projects/{projectId}/files/{fileId}/navis/{collectorKey}",
                content
            );

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Failed to notify extraction completion. Status: {response.StatusCode}, Content: {errorContent}");
            }
        }

        public async Task<string> GetCloudStorageBucket(string jwt, string workspaceId, int projectId, List<int> fileIds, List<string> collectorKeys)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

            // Both lists are sent as given; an empty list serializes as [].
            var postBody = new
            {
                fileIds = fileIds,
                collectorKeys = collectorKeys
            };

            var content = new StringContent(
                JsonConvert.SerializeObject(postBody),
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync(
                $"{BaseUrl}/workspaces/{workspaceId}/projects/{projectId}/cloudstoragebucket",
                content
            );

            if (response.IsSuccessStatusCode)
            {
                // The body is returned as it arrives, with no trimming or JSON parsing.
                return await response.Content.ReadAsStringAsync();
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Failed to get cloud storage bucket. Status: {response.StatusCode}, Content: {errorContent}");
            }
        }

        /// <summary>
        /// Uses a separate HttpClient with no Authorization header and the default timeout, not the
        /// 15-minute one.
        /// </summary>
        public async Task UploadFileToBucket(string bucketName, string filePath)
        {
            // Only the file name becomes the object name, so files with the same name from
            // different folders map to the same object.
            string objectName = Path.GetFileName(filePath);
            // The whole file is read into memory before sending.
            byte[] fileContent = File.ReadAllBytes(filePath);

            string storageUrl = Environment.GetEnvironmentVariable("OBNETIX_STORAGE_URL") ?? "https://storage.googleapis.com";
            // EscapeDataString encodes the name for the query string; for example, clash 1.png
            // becomes clash%201.png.
            string signedUrl = $"{storageUrl}/upload/storage/v1/b/{bucketName}/o?uploadType=media&name={Uri.EscapeDataString(objectName)}";

            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, signedUrl))
            {
                request.Content = new ByteArrayContent(fileContent);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                var response = await httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Upload failed. Status: {response.StatusCode}, Content: {content}");
                }
            }
        }

        /// <summary>
        /// Same path as GetCloudStorageBucket, but sent as a GET with no body; the response body is
        /// returned as it arrives.
        /// </summary>
        public async Task<string> GetCloudStorageBucketClash(string jwt, string workspaceId, int projectId)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

            var response = await _httpClient.GetAsync(
                $"{BaseUrl}/workspaces/{workspaceId}/projects/{projectId}/cloudstoragebucket"
            );

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Failed to get clash cloud storage bucket. Status: {response.StatusCode}, Content: {errorContent}");
            }
        }

        public async Task NotifyClashExtractionComplete(
            string jwt,
            string workspaceId,
            int projectId,
            string bucketName,
            string crawlKey,
            DateTime startTime,
            DateTime endTime)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

            // Same body as NotifyExtractionComplete, sent to a project-level path with no file or
            // collector.
            var postBody = new
            {
                bucketname = bucketName,
                crawlkey = crawlKey,
                starttimestamp = startTime.ToString("d/M/yyyy h:mm:ss tt", CultureInfo.InvariantCulture),
                endtimestamp = endTime.ToString("d/M/yyyy h:mm:ss tt", CultureInfo.InvariantCulture)
            };

            var content = new StringContent(
                JsonConvert.SerializeObject(postBody),
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync(
                $"{BaseUrl}/workspaces/{workspaceId}/projects/{projectId}/navis/navisclashes",
                content
            );

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Failed to notify clash extraction completion. Status: {response.StatusCode}, Content: {errorContent}");
            }
        }

        public async Task NotifyClashImagesExtractionComplete(
            string jwt,
            string workspaceId,
            int projectId,
            string bucketName,
            string crawlKey,
            DateTime startTime,
            DateTime endTime)
        {
            // Makes up to three attempts, pausing 5 seconds after each failed one except the last.
            // In the worst case that adds 10 seconds of waiting before the third failure is
            // rethrown.
            int maxAttempts = 3;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    // Set inside the loop, so each retry sends the same token again.
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

                    var postBody = new
                    {
                        bucketname = bucketName,
                        crawlkey = crawlKey,
                        starttimestamp = startTime.ToString("d/M/yyyy h:mm:ss tt", CultureInfo.InvariantCulture),
                        endtimestamp = endTime.ToString("d/M/yyyy h:mm:ss tt", CultureInfo.InvariantCulture)
                    };

                    var content = new StringContent(
                        JsonConvert.SerializeObject(postBody),
                        Encoding.UTF8,
                        "application/json"
                    );

                    var response = await _httpClient.PostAsync(
                        $"{BaseUrl}/workspaces/{workspaceId}/projects/{projectId}/navis/navisclashimages",
                        content
                    );

                    if (response.IsSuccessStatusCode)
                    {
                        // Leaves the loop on the first success.
                        break;
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    // A non-success status is thrown inside the try so that it follows the same
                    // retry path as a network error.
                    throw new Exception($"Failed to notify clash images extraction completion. Status: {response.StatusCode}, Content: {errorContent}");
                }
                catch (Exception)
                {
                    if (attempt == maxAttempts - 1)
                    {
                        throw;
                    }

                    await Task.Delay(5000);
                }
            }
        }
    }

    /// <summary>
    /// Filled from the regions response; the property ForgotPasswordURL matches the requested
    /// forgotPasswordURL field ignoring case.
    /// </summary>
    public class RegionInfo
    {
        public string Region { get; set; }
        public string ForgotPasswordURL { get; set; }
    }
}
