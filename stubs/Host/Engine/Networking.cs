/*
 * Stand-in for the Unity engine's UnityWebRequest, over HttpClient: the request runs on a worker
 * thread and its outcome (result, responseCode, error, the body in the download handler) lands on
 * the main thread through EngineLoop.Post, where isDone turns true and `completed` is raised.
 * Header names go out as given (a custom header such as x-api-key stays lower-case), a body is
 * sent with its Content-Length, and a status of 400 or more is a ProtocolError whose body can
 * still be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>One HTTP request and its response.</summary>
    public class UnityWebRequest : IDisposable
    {
        /// <summary>How a request ended.</summary>
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly string url;
        readonly string method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        long received, expected = -1;

        /// <summary>A request with the given method (GET, POST, ...) and no handlers.</summary>
        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        /// <summary>A GET request with a buffer for the body.</summary>
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>The body to send, or null.</summary>
        public UploadHandler uploadHandler { get; set; }

        /// <summary>Where the response body goes, or null to drop it.</summary>
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 means never.</summary>
        public int timeout { get; set; }

        /// <summary>Whether a body waits for the server's 100-continue (Unity's default: yes).</summary>
        public bool useHttpContinue { get; set; } = true;

        /// <summary>How the request ended; InProgress until done.</summary>
        public Result result { get; private set; }

        /// <summary>The HTTP status, or 0 when no response arrived.</summary>
        public long responseCode { get; private set; }

        /// <summary>What went wrong, or null on success.</summary>
        public string error { get; private set; }

        /// <summary>From 0 to 1 as the body arrives.</summary>
        public float downloadProgress
        {
            get
            {
                if (operation != null && operation.isDone) return 1f;
                long total = Interlocked.Read(ref expected);
                return total > 0 ? Math.Min(1f, Interlocked.Read(ref received) / (float)total) : 0f;
            }
        }

        /// <summary>Sets a header; the name goes out as given.</summary>
        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>Starts the request; the operation is done, on the main thread, once it ends.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                var (ending, status, problem) = await Run();
                EngineLoop.Post(() =>
                {
                    result = ending;
                    responseCode = status;
                    error = problem;
                    operation.Complete();
                });
            });
            return operation;
        }

        /// <summary>Sends the request and reads the response; never throws.</summary>
        async Task<(Result, long, string)> Run()
        {
            using var timer = new CancellationTokenSource();
            if (timeout > 0) timer.CancelAfter(TimeSpan.FromSeconds(timeout));
            using var both = CancellationTokenSource.CreateLinkedTokenSource(abort.Token, timer.Token);
            long status = 0;
            bool writing = false;
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    if (useHttpContinue) message.Headers.ExpectContinue = true;
                }
                foreach (var header in headers)
                {
                    if (message.Headers.TryAddWithoutValidation(header.Key, header.Value) || message.Content == null) continue;
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, both.Token);
                status = (long)response.StatusCode;
                Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength ?? -1);
                if (downloadHandler != null)
                {
                    writing = true;
                    downloadHandler.Begin();
                    writing = false;
                    using var body = await response.Content.ReadAsStreamAsync(both.Token);
                    var buffer = new byte[81920];
                    int count;
                    while ((count = await body.ReadAsync(buffer, 0, buffer.Length, both.Token)) > 0)
                    {
                        writing = true;
                        downloadHandler.Receive(buffer, count);
                        writing = false;
                        Interlocked.Add(ref received, count);
                    }
                    downloadHandler.End(status < 400);
                }
                return status >= 400
                    ? (Result.ProtocolError, status, "HTTP/" + response.Version + " " + status + " " + response.ReasonPhrase)
                    : (Result.Success, status, null);
            }
            catch (Exception ex)
            {
                // The failure is reported as it is, even when closing the handler fails too.
                try { downloadHandler?.End(false); }
                catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException) { }
                if (writing) return (Result.DataProcessingError, status, ex.Message);
                if (timer.IsCancellationRequested && !abort.IsCancellationRequested) return (Result.ConnectionError, status, "Request timeout");
                if (abort.IsCancellationRequested) return (Result.ConnectionError, status, "Request aborted");
                if (ex is HttpRequestException http && http.HttpRequestError == HttpRequestError.NameResolutionError)
                    return (Result.ConnectionError, status, "Cannot resolve destination host");
                if (ex is HttpRequestException connect && connect.HttpRequestError == HttpRequestError.ConnectionError)
                    return (Result.ConnectionError, status, "Cannot connect to destination host");
                return (Result.ConnectionError, status, ex.Message);
            }
        }

        /// <summary>Aborts the request if it is still running.</summary>
        public void Dispose()
        {
            if (operation != null && !operation.isDone) abort.Cancel();
        }
    }

    /// <summary>The operation SendWebRequest returns.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    /// <summary>The body of a request.</summary>
    public class UploadHandler
    {
        /// <summary>The bytes to send.</summary>
        internal byte[] data;
    }

    /// <summary>A body given as bytes.</summary>
    public class UploadHandlerRaw : UploadHandler
    {
        /// <summary>Sends <paramref name="data"/>.</summary>
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    /// <summary>Where a response body goes.</summary>
    public abstract class DownloadHandler
    {
        /// <summary>The body received, or null where it is not kept in memory.</summary>
        public virtual byte[] data => null;

        /// <summary>The body as UTF-8 text, or null.</summary>
        public string text
        {
            get
            {
                var bytes = data;
                return bytes == null ? null : new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
            }
        }

        /// <summary>Called on the worker thread before the body arrives.</summary>
        internal virtual void Begin()
        {
        }

        /// <summary>Takes a piece of the body (worker thread).</summary>
        internal abstract void Receive(byte[] buffer, int count);

        /// <summary>Called once the body has ended, or the request failed.</summary>
        internal virtual void End(bool success)
        {
        }
    }

    /// <summary>Keeps the body in memory.</summary>
    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream body = new MemoryStream();

        /// <summary>The body received.</summary>
        public override byte[] data
        {
            get { lock (body) return body.ToArray(); }
        }

        internal override void Receive(byte[] buffer, int count)
        {
            lock (body) body.Write(buffer, 0, count);
        }
    }

    /// <summary>Writes the body straight to a file.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;

        /// <summary>Writes to <paramref name="path"/>.</summary>
        public DownloadHandlerFile(string path) => this.path = path;

        /// <summary>Whether the file is deleted when the download fails or is aborted.</summary>
        public bool removeFileOnAbort { get; set; }

        internal override void Begin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            file = new FileStream(path, FileMode.Create, FileAccess.Write);
        }

        internal override void Receive(byte[] buffer, int count) => file.Write(buffer, 0, count);

        internal override void End(bool success)
        {
            file?.Dispose();
            file = null;
            if (!success && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
    }
}
