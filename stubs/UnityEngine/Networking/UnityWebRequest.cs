// Stand-in for Unity: UnityWebRequest and its handlers. Written from the game's calls and Unity's documented behaviour.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>A real HTTP request through HttpClient; results become visible once the request has finished.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        Task<(Result, long, byte[])> task;
        Result res = Result.InProgress;
        long code;

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call here starts a new HTTP task on the same object; Unity throws
            // InvalidOperationException when a request that was already sent is sent again.
            task = Run();
            return new UnityWebRequestAsyncOperation(this);
        }

        public Result result { get { Poll(); return res; } }
        public long responseCode { get { Poll(); return code; } }

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");

        /// <summary>True once the HTTP task has finished; copies its outcome on the calling (main) thread.</summary>
        internal bool Poll()
        {
            if (task == null || !task.IsCompleted) return false;
            if (res == Result.InProgress)
            {
                byte[] data;
                (res, code, data) = task.Result;
                if (downloadHandler != null) downloadHandler.data = data;
            }
            return true;
        }

        async Task<(Result, long, byte[])> Run()
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                string type = uploadHandler?.contentType;
                foreach (var h in headers)
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) type = h.Value;
                    else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    if (type != null) msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
                }
                using var resp = await client.SendAsync(msg, cts.Token).ConfigureAwait(false);
                byte[] body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                int status = (int)resp.StatusCode;
                // Any status outside 200 to 299 becomes ProtocolError here; Unity reports
                // ProtocolError only for codes of 400 and above, so a 304 counts as Success there.
                return (status >= 200 && status < 300 ? Result.Success : Result.ProtocolError, status, body);
            }
            catch (Exception) { return (Result.ConnectionError, 0, Array.Empty<byte>()); }
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose releases the request and, by default, its download
        /// and upload handlers.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The operation a coroutine yields on; done when the request has finished.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }
        public override bool isDone => request.Poll();
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
