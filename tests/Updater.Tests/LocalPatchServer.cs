/*
 * Provides the HTTP patch server and the temp folders the tests run against. The constructor picks
 * a free loopback port, starts an HttpListener on it, and starts a background thread that hands
 * each request to the thread pool. Answer maps the URL path onto Root, records it in Requests and
 * Queries, and replies with the file, a 404 or a 500. Tests read Count and Queries afterwards.
 * Dispose closes the listener, which ends the serving thread, and then deletes Root.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Updater.Tests
{
    /// <summary>
    /// Stands in for the patch server: serves the files of a temp folder over HTTP on 127.0.0.1,
    /// counts the requests per path and answers 500 for paths listed in Failing.
    /// </summary>
    internal sealed class LocalPatchServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        public LocalPatchServer()
        {
            Root = TempFolder.Create();
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public string Root { get; }
        public string BaseUrl { get; }
        public ConcurrentDictionary<string, int> Requests { get; } = new ConcurrentDictionary<string, int>();
        public ConcurrentDictionary<string, string> Queries { get; } = new ConcurrentDictionary<string, string>();
        public ConcurrentDictionary<string, bool> Failing { get; } = new ConcurrentDictionary<string, bool>();

        public int Count(string path)
        {
            int count;
            return Requests.TryGetValue(path, out count) ? count : 0;
        }

        public string Write(string relativePath, byte[] content)
        {
            var path = Path.Combine(Root, relativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is closed, and returning here ends the
                // serving thread.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                // Answering on the thread pool keeps one slow response from holding up the next
                // request.
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // Keys drop the leading slash and are unescaped, so "/patch/a%20b.zip" is counted as
            // "patch/a b.zip". The query is kept apart, and only its latest value per path is
            // stored.
            var relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(1));
            Requests.AddOrUpdate(relative, 1, (key, count) => count + 1);
            Queries[relative] = context.Request.Url.Query;
            var path = Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                if (Failing.ContainsKey(relative))
                {
                    context.Response.StatusCode = 500;
                }
                else if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    // Setting the length before writing sends the body with a Content-Length
                    // header.
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _listener.Close();
            TempFolder.Delete(Root);
        }
    }

    internal static class TempFolder
    {
        public static string Create()
        {
            // Every folder gets a new GUID below a shared updater-tests folder, so tests running
            // in parallel never share a root.
            var path = Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Delete(string path)
        {
            // Failures are ignored, so a folder that is already gone or still in use does not fail
            // the test.
            try { Directory.Delete(path, true); }
            catch (Exception) { }
        }
    }
}
