/*
 * Runs an HttpListener on a free loopback port and points the API and storage URL variables at it.
 * A background loop takes one request at a time, keeps its method, raw URL, headers and body in
 * Requests, and answers with what Respond returns for it. Tests set Respond through Reset or
 * directly. As a collection fixture, one instance serves every test of the "Service" collection
 * and is disposed after them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ObneTix.Tests
{
    /// <summary>
    /// The service, its portal and its storage bucket, answered on this machine: OBNETIX_API_URL
    /// and OBNETIX_STORAGE_URL point ApiService here. Each request is kept, and answered by
    /// Respond.
    /// </summary>
    public sealed class LocalService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LocalService()
        {
            // Binding port 0 makes the system pick a free port. The probe is stopped at once so
            // the listener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Both variables share the port but differ by path prefix, so a request's Path shows
            // which side was called: /api/v1/... or /storage/....
            Environment.SetEnvironmentVariable("OBNETIX_API_URL", $"http://127.0.0.1:{port}/api/v1");
            Environment.SetEnvironmentVariable("OBNETIX_STORAGE_URL", $"http://127.0.0.1:{port}/storage");
            // The loop runs on the thread pool, and the constructor returns while it waits for the
            // first request.
            Task.Run(Listen);
        }

        public List<Request> Requests { get; } = new List<Request>();
        public Func<Request, (int status, string body)> Respond { get; set; }

        public void Reset(int status, string body)
        {
            Requests.Clear();
            // The lambda captures status and body, so every later request gets this same answer
            // until Respond is replaced.
            Respond = request => (status, body);
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = new MemoryStream();
                // The whole body is copied before Respond runs, so Respond and the tests can still
                // read it after the response is closed.
                context.Request.InputStream.CopyTo(body);
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.RawUrl,
                    Headers = context.Request.Headers,
                    Body = body.ToArray()
                };
                // The request is kept before the answer is sent, so by the time the client has its
                // response, the request is already in the list.
                Requests.Add(request);
                var (status, text) = Respond(request);
                byte[] answer = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                // Closing the response sends it and ends the exchange; the client waits until
                // then.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Once the listener is closed, IsListening is false and the loop doesn't wait for
            // another request.
            _listener.Close();
        }

        public class Request
        {
            public string Method { get; set; }
            public string Path { get; set; }
            public NameValueCollection Headers { get; set; }
            public byte[] Body { get; set; }
            public string Text => Encoding.UTF8.GetString(Body);
        }
    }

    /// <summary>
    /// The tests that use the local service or the host's documents run one at a time.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<LocalService>
    {
    }
}
