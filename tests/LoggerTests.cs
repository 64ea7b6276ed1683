/*
 * Drives the SQLite-backed logger end to end. One test writes an entry at each level and reads the
 * rows back from the database file. The other points the logger's upload URL at a local TestServer
 * and checks what SyncLogsAsync posts and when rows count as synced. Its handler reads the
 * captured status and delay variables on every request, so changing them between calls changes how
 * the next post is answered.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using welrilin.logger.Implements;
using Xunit;

namespace welrilin.tests
{
    public class LoggerTests
    {
        [Fact]
        public void EachLevelGivesItsRow()
        {
            using (var dir = new TempDir())
            {
                // The last three constructor arguments reappear as the bracketed suffix of every
                // callsite, as the assertions below check.
                var log = new EP2LoggerService(dir["log.db3"], "http://127.0.0.1:9/", "app.exe", "ST", "1.2.3.4");
                log.LogDebug(false, 1, 2, "d");
                log.LogInfo(false, 1, 2, "i");
                log.LogWarn(false, 1, 2, "w");
                log.LogError(false, 1, 2, new Exception("boom"), "e");
                // Passing true as the first argument is what adds the bracketed prefix checked on
                // rows[4].
                log.LogFatal(true, 1, 2, new Exception("boom"), "f");
                // With a sender object the message uses its type name, senderName is inserted as
                // given, and a custom eventType replaces the Event level while message replaces
                // the generated text.
                log.LogEvent(false, 1, 2, (object)this);
                log.LogEvent(false, 1, 2, senderName: "btn");
                log.LogEvent(false, 1, 2, eventType: "Custom", message: "c");

                var rows = LogDb.Rows(dir["log.db3"], 8);
                Assert.Equal(new[] { "Debug", "Info", "Warn", "Error", "Fatal", "Event", "Event", "Custom" }, rows.Select(r => r[0]));
                Assert.Equal(new[] { "d", "i", "w", "例外発生: e", "致命的な例外発生: f", "'LoggerTests'から呼ばれました", "'btn'から呼ばれました", "c" }, rows.Select(r => r[1]));
                Assert.All(rows, r => Assert.Contains("EachLevelGivesItsRow[", r[2]));
                Assert.All(rows, r => Assert.EndsWith("[app.exe ST 1.2.3.4]", r[2]));
                Assert.StartsWith("【代理ログイン】", rows[4][2]);
                Assert.Contains("boom", rows[3][3]);
            }
        }

        /// <summary>
        /// Reverses the client's encoding of the log field: base64 text to gzip bytes to UTF-8
        /// JSON.
        /// </summary>
        private static string Decompress(string base64)
        {
            using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        [Fact]
        public async Task SyncLogs_PostsUnsyncedRowsForAUser()
        {
            JObject posted = null;
            var status = 200;
            var delay = 0;
            using (var dir = new TempDir())
            using (var server = new TestServer(ctx =>
            {
                // An assertion failing here throws inside TestServer's handler task, which turns
                // it into a 599 response rather than a test failure.
                var form = HttpUtility.ParseQueryString(TestServer.ReadBody(ctx));
                Assert.Equal("on", form["compression"]);
                posted = JObject.Parse(Decompress(form["log"]));
                System.Threading.Thread.Sleep(delay);
                TestServer.Write(ctx, "", status);
            }))
            {
                var log = new EP2LoggerService(dir["log.db3"], server.Url + "store.php", "app.exe", "ST", "1.2.3.4");
                log.LogInfo(false, null, null, "hello");

                // Without a user id nothing is posted, even though an unsynced row exists.
                await log.SyncLogsAsync(false, null, null);
                Assert.Equal(0, server.Requests);

                await log.SyncLogsAsync(false, 7, 3);
                Assert.Equal(1, server.Requests);
                Assert.Equal("7", (string)posted["u"]);
                var row = posted["b"].Single();
                Assert.Equal("hello", (string)row["Message"]);
                Assert.Equal("Info", (string)row["Loglevel"]);
                Assert.Equal(7, (int)row["UserId"]);
                Assert.Equal(3, (int)row["HallId"]);
                // A successful post stamps synctimestamp on the row, so the next call finds
                // nothing to send and Requests stays at 1.
                Assert.NotNull(LogDb.Rows(dir["log.db3"], 1).Single()[4]);

                await log.SyncLogsAsync(false, 7, 3);
                Assert.Equal(1, server.Requests);

                // a failed post leaves the rows unsynced and records the failure
                status = 500;
                log.LogInfo(false, null, null, "again");
                await log.SyncLogsAsync(false, 7, 3);
                Assert.Equal(2, server.Requests);
                var rows = LogDb.Rows(dir["log.db3"], 3);
                Assert.Null(rows.Single(r => r[1] == "again")[4]);
                // The failure is itself logged as a Warn row, so the table now holds hello, again
                // and that warning.
                Assert.Contains("HTTP 500", rows.Single(r => r[0] == "Warn")[1]);

                // a second call while a slow post is still under way sends nothing
                status = 200;
                delay = 1500;
                var slow = log.SyncLogsAsync(false, 7, 3);
                while (server.Requests < 3) await Task.Delay(10);
                await log.SyncLogsAsync(false, 7, 3);
                await slow;
                Assert.Equal(3, server.Requests);
                // The slow post carried all three rows, including the Warn row, so nothing was
                // lost by the call that sent nothing.
                Assert.All(LogDb.Rows(dir["log.db3"], 3), r => Assert.NotNull(r[4]));
            }
        }
    }
}
