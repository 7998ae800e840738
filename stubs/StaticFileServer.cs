// Stand-in for the online list's web hosts: a small static file server on 127.0.0.1 that serves
// one folder under each of the given path prefixes, with an ETag per file (a hash of its bytes)
// and 304 Not Modified for a matching If-None-Match. Hosts and tests start it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class StaticFileServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        readonly string[] prefixes;
        public string BaseAddress { get; }
        /// <summary>Requests served so far, as "status path", newest last.</summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Served = new System.Collections.Concurrent.ConcurrentQueue<string>();

        /// <param name="prefixes">URL paths the folder is served under, such as "/user/repo/main/".</param>
        public StaticFileServer(string folder, params string[] prefixes)
        {
            this.folder = Path.GetFullPath(folder);
            this.prefixes = prefixes.Length > 0 ? prefixes : new[] { "/" };
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                try { Answer(context); } catch (Exception) { }
                finally { context.Response.Close(); }
            }
        }

        void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            string prefix = prefixes.FirstOrDefault(p => path.StartsWith(p, StringComparison.Ordinal));
            string file = prefix == null ? null : Path.GetFullPath(Path.Combine(folder, path.Substring(prefix.Length)));
            var response = context.Response;
            if (file == null || !file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                response.StatusCode = 404;
            }
            else
            {
                byte[] bytes = File.ReadAllBytes(file);
                string etag = "\"" + Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant() + "\"";
                response.Headers["ETag"] = etag;
                if (context.Request.Headers["If-None-Match"] == etag) response.StatusCode = 304;
                else
                {
                    response.StatusCode = 200;
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            Served.Enqueue(response.StatusCode + " " + path);
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch (Exception) { } }
    }
}
