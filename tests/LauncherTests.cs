/*
 * Runs LaunchService, MyHttpGetService and the logger together against a TestServer that serves
 * the test's files dictionary, with a temporary directory as the app base. xUnit creates a new
 * instance for each test, so every test gets its own server, directory, files, tap list and
 * flakyHits counter. Dispose disposes the server and the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using welrilin.launcher.Dtos;
using welrilin.launcher.Services;
using Xunit;

namespace welrilin.tests
{
    /// <summary>
    /// The launcher's services joined as MainWindow joins them, against an update server on 127.0.0.1.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private readonly TempDir dir = new TempDir();
        private readonly TestServer server;
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly List<string> tapped = new List<string>();
        /// <summary>
        /// Counts the requests to /flaky and /denied.
        /// </summary>
        private int flakyHits;
        private readonly CurrentLaunchConfig config;
        private readonly MyHttpGetService http;
        private readonly LaunchService service;
        private readonly IMyLoggerService logger;

        public LauncherTests()
        {
            server = new TestServer(ctx =>
            {
                var path = ctx.Request.Url.AbsolutePath;
                if (path == "/flaky")
                {
                    // ++flakyHits == 1 makes the first call return 503 and every later call 200,
                    // so a single retry succeeds.
                    TestServer.Write(ctx, "body", ++flakyHits == 1 ? 503 : 200);
                }
                else if (path == "/denied")
                {
                    flakyHits++;
                    TestServer.Write(ctx, "no", 401);
                }
                else if (files.TryGetValue(path, out var body))
                {
                    // Other paths are looked up in files, so a test publishes content by adding,
                    // for example, files["/version.dat"] before calling the service; unknown paths
                    // get 404.
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
            });
            var app = dir["app"];
            // The test server acts as the update server. Versions unpack under app/bin/<version>,
            // and the current version is kept in app/version.dat, as the tests check through Bin.
            config = new CurrentLaunchConfig
            {
                UpdateUrl = server.Url,
                AppBaseDir = dir.Path,
                AppDir = app,
                BinDir = Path.Combine(app, "bin"),
                BinName = "Enterprise.exe",
                VersionFile = Path.Combine(app, "version.dat"),
                UpdateMode = CurrentLaunchConfig.UpdateModeEnum.NORMAL,
            };
            var logger_base = new MyLoggerService(dir["log.db3"], server.Url + "store.php", "welrilin.launcher.exe", "RELEASE-BUILD", "1.0.0.0");
            // MyLoggerTapService wraps the real logger and passes each tapped text to tapped.Add;
            // the tests parse that text as JSON with a "level" field, and Debug calls never appear
            // there.
            logger = new MyLoggerTapService(logger_base, tapped.Add);
            http = new MyHttpGetService(logger);
            service = new LaunchService(logger, config, http);
        }

        public void Dispose()
        {
            server.Dispose();
            dir.Dispose();
        }

        /// <summary>
        /// Acts as the app binary: the script writes each argument on its own line to args.txt
        /// beside itself, then sleeps 5 seconds.
        /// </summary>
        private const string Script = "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\nsleep 5\n";

        /// <summary>
        /// Builds an in-memory zip from alternating entry names and texts; the archive must be
        /// disposed before ms.ToArray so its directory is written, and ToArray still works on the
        /// closed MemoryStream.
        /// </summary>
        private static byte[] Zip(params string[] nameAndText)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            {
                for (int i = 0; i < nameAndText.Length; i += 2)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(nameAndText[i]).Open()))
                    {
                        w.Write(nameAndText[i + 1]);
                    }
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Bin("1.0.1", "x") gives BinDir/1.0.1/x.
        /// </summary>
        private string Bin(params string[] parts) => Path.Combine(new[] { config.BinDir }.Concat(parts).ToArray());

        [Fact]
        public async Task CheckAndInstallUpdate()
        {
            // The server offers version 1.0.1, with a package at /dist/<version>.zip that holds
            // the binary and a nested data file.
            files["/version.dat"] = Encoding.UTF8.GetBytes("1.0.1");
            files["/dist/1.0.1.zip"] = Zip("Enterprise.exe", Script, "data/readme.txt", "r");

            // Before the update CheckUpdateAsync returns the server's version, and once 1.0.1 is
            // installed it returns null.
            Assert.Equal("1.0.1", await service.CheckUpdateAsync());

            var progress = new List<double>();
            // The progress callback receives a percentage, a task and a message; the last report
            // must be 100.
            await service.UpdateAsync("1.0.1", (p, task, msg) => progress.Add(p));
            Assert.Equal(Script, File.ReadAllText(Bin("1.0.1", "Enterprise.exe")));
            Assert.Equal("r", File.ReadAllText(Bin("1.0.1", "data", "readme.txt")));
            Assert.Equal(100, progress.Last());
            Assert.Equal("1.0.1", await service.GetCurrentVersionAsync());

            Assert.Null(await service.CheckUpdateAsync());
        }

        [Fact]
        public async Task UpdateWithAnEntryOutsideClearsTheVersion()
        {
            // The 1.0.2 package holds an entry that climbs out of the target with "..", so that
            // update must remove the version file, write nothing outside and log an error.
            files["/dist/1.0.1.zip"] = Zip("Enterprise.exe", Script);
            files["/dist/1.0.2.zip"] = Zip("../evil.txt", "x");
            await service.UpdateAsync("1.0.1", null);
            Assert.True(File.Exists(config.VersionFile));

            await service.UpdateAsync("1.0.2", null);
            Assert.False(File.Exists(config.VersionFile));
            Assert.False(File.Exists(Bin("evil.txt")));
            Assert.Contains(tapped, t => t.Contains("\"level\":\"LogError\""));
        }

        [Fact]
        public async Task LaunchStartsTheBinaryAndRemovesOtherVersions()
        {
            Directory.CreateDirectory(Bin("1.0.1"));
            File.WriteAllText(Bin("1.0.1", "Enterprise.exe"), Script);
            // The script needs the execute bit to be started directly.
            Process.Start("chmod", "+x " + Bin("1.0.1", "Enterprise.exe")).WaitForExit();
            // A stale 0.9 tree with a subfolder shows that LaunchAsync deletes other version
            // folders recursively.
            Directory.CreateDirectory(Bin("0.9", "sub"));
            File.WriteAllText(Bin("0.9", "sub", "old.dll"), "old");

            await service.LaunchAsync("1.0.1", new[] { "-a", "my file.txt" });

            // The file name containing a space must arrive as a single argument.
            Assert.Equal(new[] { "-a", "my file.txt" }, File.ReadAllLines(Bin("1.0.1", "args.txt")));
            Assert.False(Directory.Exists(Bin("0.9")));
            Assert.True(Directory.Exists(Bin("1.0.1")));
        }

        [Fact]
        public async Task LaunchWithoutTheBinaryThrowsAndClearsTheVersion()
        {
            // Version 2.0 is recorded but never installed, so launching it throws
            // FileNotFoundException and clears the version file; a null version throws
            // ArgumentException.
            await service.SetCurrentVersionAsync("2.0");
            await Assert.ThrowsAsync<FileNotFoundException>(() => service.LaunchAsync("2.0", null));
            Assert.False(File.Exists(config.VersionFile));
            await Assert.ThrowsAsync<ArgumentException>(() => service.LaunchAsync(null, null));
        }

        [Fact]
        public async Task HttpGetRetriesWhatItShould()
        {
            // The first 503 is written as a Debug row mentioning HTTP 503 and is retried once,
            // giving 2 hits.
            Assert.Equal("body", await http.GetAsStringAsync(server.Url + "flaky"));
            Assert.Equal(2, flakyHits);
            Assert.Contains(LogDb.Rows(dir["log.db3"], 1), r => r[0] == "Debug" && r[1].Contains("HTTP 503"));

            // 401 is not among the errors worth retrying
            flakyHits = 0;
            await Assert.ThrowsAsync<WebException>(() => http.GetAsStringAsync(server.Url + "denied"));
            // A count of 1 shows the 401 request was sent once with no retry.
            Assert.Equal(1, flakyHits);
        }

        [Fact]
        public void LogCallsReachTheFileAndTheTap()
        {
            // Calls every level once; Debug reaches the log file but not the tap.
            logger.LogInfo("i");
            logger.LogWarn("w");
            logger.LogError(new Exception("boom"), "e");
            logger.LogFatal(new Exception("boom"), "f");
            logger.LogDebug("d");

            Assert.Equal(new[] { "LogInfo", "LogWarn", "LogError", "LogFatal" },
                tapped.Select(t => (string)Newtonsoft.Json.Linq.JObject.Parse(t)["level"]));
            var rows = LogDb.Rows(dir["log.db3"], 5);
            // Each row holds the level, the message and the caller text; Error and Fatal messages
            // get the 例外発生: and 致命的な例外発生: prefixes.
            Assert.Equal(new[] { "Info", "Warn", "Error", "Fatal", "Debug" }, rows.Select(r => r[0]));
            Assert.Equal(new[] { "i", "w", "例外発生: e", "致命的な例外発生: f", "d" }, rows.Select(r => r[1]));
            // The caller text holds this test method's name followed by '[' and ends with the
            // executable name, release type and version given to MyLoggerService.
            Assert.All(rows, r => Assert.Contains("LogCallsReachTheFileAndTheTap[", r[2]));
            Assert.All(rows, r => Assert.EndsWith("[welrilin.launcher.exe RELEASE-BUILD 1.0.0.0]", r[2]));
        }
    }
}
