// Stand-in for UnityEngine.Networking's UnityWebRequest: real HTTP through HttpClient, run in the
// background while the coroutine waits. The environment variable BOPL_WEB_BASE (for example
// http://127.0.0.1:8080/) sends every request to that server instead, keeping the URL's path, so
// the remote sources can be played by a server on this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        System.Net.Http.Headers.HttpResponseHeaders responseHeaders;

        public string url { get; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        UnityWebRequest(string url) { this.url = url; }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url);
        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public string GetResponseHeader(string name) =>
            responseHeaders != null && responseHeaders.TryGetValues(name, out var v) ? v.FirstOrDefault() : null;

        /// <summary>The address asked for, moved to BOPL_WEB_BASE when that is set.</summary>
        internal static Uri Target(string url)
        {
            var uri = new Uri(url);
            string redirect = Environment.GetEnvironmentVariable("BOPL_WEB_BASE");
            return string.IsNullOrEmpty(redirect) ? uri : new Uri(new Uri(redirect), uri.PathAndQuery.TrimStart('/'));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using var message = new HttpRequestMessage(HttpMethod.Get, Target(url));
                    foreach (var h in headers) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout > 0 ? timeout : 100));
                    using var reply = await client.SendAsync(message, cts.Token);
                    responseCode = (long)reply.StatusCode;
                    responseHeaders = reply.Headers;
                    downloadHandler.data = await reply.Content.ReadAsByteArrayAsync();
                    bool ok = responseCode < 400;
                    result = ok ? Result.Success : Result.ProtocolError;
                    error = ok ? null : "HTTP/1.1 " + responseCode + " " + reply.ReasonPhrase;
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
                }
                op.isDone = true;
            });
            return op;
        }

        public void Dispose() { }
    }
}
