// Stand-in for the log server (LaunchConfig.LOGSERVER_URL), which can't be had here.
// It takes EP2LoggerService.SyncLogsAsync's POST (form fields "log" and "compression"),
// undoes the compression when it is "on", appends each log container as one JSON line
// to the output file, and answers 200.
//   mono LogServer.exe 127.0.0.1 8089 /tmp/logs.jsonl
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web;

namespace LogServer
{
    internal static class Program
    {
        private static string Decompress(string base64)
        {
            using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: LogServer.exe <address> <port> <output file>");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{args[0]}:{args[1]}/");
            listener.Start();
            Console.WriteLine($"listening on http://{args[0]}:{args[1]}/");
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    if (ctx.Request.HttpMethod != "POST")
                    {
                        ctx.Response.StatusCode = 405;
                        continue;
                    }
                    string body;
                    using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    {
                        body = sr.ReadToEnd();
                    }
                    var form = HttpUtility.ParseQueryString(body);
                    var log = form["log"];
                    if (log == null)
                    {
                        ctx.Response.StatusCode = 400;
                        continue;
                    }
                    if (form["compression"] == "on")
                    {
                        log = Decompress(log);
                    }
                    File.AppendAllText(args[2], log + "\n");
                    Console.WriteLine($"{DateTime.Now:s} {ctx.Request.Url.PathAndQuery}: {log.Length} chars");
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    ctx.Response.StatusCode = 400;
                }
                finally
                {
                    ctx.Response.Close();
                }
            }
        }
    }
}
