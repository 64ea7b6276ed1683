/*
 * Shared test fixtures: a local HTTP server that runs a test-supplied handler per request and
 * counts requests, a throwaway temp folder, and a reader that polls the logger's SQLite file until
 * enough rows appear. The assembly attribute runs all tests one at a time, which the static proxy
 * state and global WebRequest.DefaultWebProxy used elsewhere depend on.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace welrilin.tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that hands each request to the test's handler.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Url { get; }
        /// <summary>
        /// Incremented only by the accept loop and read by tests, so it counts requests whose
        /// handler may still be running.
        /// </summary>
        public int Requests;

        public TestServer(Action<HttpListenerContext> handler)
        {
            // HttpListener prefixes must end with a slash, as this URL does.
            Url = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose closes the listener, which ends the loop.
                    try { ctx = listener.GetContext(); } catch { return; }
                    Requests++;
                    // Each handler runs on its own task, so a slow handler does not hold up
                    // accepting the next request.
                    Task.Run(() =>
                    {
                        // Any handler exception, a failed Assert included, becomes status 599, and
                        // the response is closed either way so the client is not left waiting.
                        try { handler(ctx); } catch { ctx.Response.StatusCode = 599; }
                        try { ctx.Response.Close(); } catch { }
                    });
                }
            });
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The port is released before returning, so nothing listens on it, though it is not
            // reserved for the caller.
            l.Stop();
            return port;
        }

        public static void Write(HttpListenerContext ctx, string text, int status = 200)
        {
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public static string ReadBody(HttpListenerContext ctx)
        {
            using (var sr = new StreamReader(ctx.Request.InputStream)) return sr.ReadToEnd();
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// A temporary folder, removed at the end of the test.
    /// </summary>
    internal sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A GUID in N format makes the folder name unique per instance.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welrilin-" + Guid.NewGuid().ToString("N"));
        public TempDir() => Directory.CreateDirectory(Path);
        public string this[string name] => System.IO.Path.Combine(Path, name);
        /// <summary>
        /// Deletion errors are swallowed, so a file still held open does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }

    internal static class LogDb
    {
        /// <summary>
        /// The Log table's rows (loglevel, message, callsite, exception, synctimestamp), once at least
        /// minCount have been flushed (the logger flushes every 200 ms).
        /// </summary>
        public static List<string[]> Rows(string path, int minCount)
        {
            var rows = new List<string[]>();
            // At most 50 polls of 100 ms, about five seconds; if fewer than minCount rows appear
            // by then, the last read is returned and the caller's assertions fail.
            for (int i = 0; i < 50 && rows.Count < minCount; i++)
            {
                System.Threading.Thread.Sleep(100);
                // Each poll rereads the whole table, so rows are replaced rather than appended.
                rows.Clear();
                using (var conn = new SQLiteConnection("Data Source=" + path).OpenAndReturn())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT loglevel, message, callsite, exception, synctimestamp FROM Log ORDER BY ROWID";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Only synctimestamp is checked for NULL; the other four columns are
                            // read as strings.
                            rows.Add(new[] { r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4) });
                        }
                    }
                }
            }
            return rows;
        }
    }
}
