// Stand-in for Unity's UnityEngine.Networking (host engine): real HTTP in the background with the
// framework's HttpClient. The setting LAUNCHER_SERVER (for instance http://127.0.0.1:8080) takes the
// place of each URL's scheme, host and port, so the scripts' fixed addresses reach this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly string url;
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        long received;
        volatile bool done;

        public UnityWebRequest(string url) => this.url = url;

        /// <summary>
        /// In this stub, Get uses the base DownloadHandler, and Send writes the body only for a
        /// success status, so an error response leaves text empty. Unity's Get keeps the body of an
        /// error response too.
        /// </summary>
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url) { downloadHandler = new DownloadHandler() };
        public static UnityWebRequest Head(string url) => new UnityWebRequest(url) { method = "HEAD" };

        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public long downloadedBytes => Interlocked.Read(ref received);

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out string value) ? value : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (timeout > 0)
                cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation { finished = () => done };
        }

        async Task Send()
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(method), Redirect(url));
                foreach (var header in requestHeaders)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    responseCode = (long)response.StatusCode;
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                        responseHeaders[header.Key] = string.Join(", ", header.Value);
                    if (response.IsSuccessStatusCode && downloadHandler != null)
                    {
                        using (Stream body = await response.Content.ReadAsStreamAsync())
                        using (Stream sink = downloadHandler.Open())
                        {
                            var buffer = new byte[81920];
                            int read;
                            while ((read = await body.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                            {
                                sink.Write(buffer, 0, read);
                                Interlocked.Add(ref received, read);
                            }
                        }
                    }
                    error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
            }
            catch (Exception ex)
            {
                error = cancel.IsCancellationRequested ? "Request timeout" : ex.GetBaseException().Message;
                result = Result.ConnectionError;
            }
            finally
            {
                done = true;
            }
        }

        static string Redirect(string url)
        {
            string server = Environment.GetEnvironmentVariable("LAUNCHER_SERVER");
            if (string.IsNullOrEmpty(server))
                return url;
            int path = url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3);
            return server.TrimEnd('/') + (path < 0 ? "/" : url.Substring(path));
        }

        public void Dispose()
        {
            if (!done)
                cancel.Cancel();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    /// <summary>What a Get keeps: the body, read back as text.</summary>
    public class DownloadHandler
    {
        readonly MemoryStream body = new MemoryStream();

        public string text => Encoding.UTF8.GetString(body.ToArray());

        internal virtual Stream Open() => body;
    }

    /// <summary>Writes the body to a file, or appends it.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        readonly bool append;

        public DownloadHandlerFile(string path, bool append = false)
        {
            this.path = path;
            this.append = append;
        }

        /// <summary>
        /// In this stub the value is stored but never read, so an aborted request leaves its
        /// partial file behind; Unity deletes that file when this is true.
        /// </summary>
        public bool removeFileOnAbort { get; set; }

        internal override Stream Open() => new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
    }
}
