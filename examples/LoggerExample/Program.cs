// Example of welrilin.logger: writes the messages into a SQLite log file, then uploads them
// to a log server for a user.
//   mono LoggerExample.exe /tmp/example/log.db3 http://127.0.0.1:8089/store.php 7 "first" "second"
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using welrilin.logger.Implements;

namespace LoggerExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: LoggerExample.exe <log file> <log server url> <user id> <message>...");
                return 2;
            }
            // the logger reports what it does to the trace output
            var listener = new ConsoleTraceListener();
            Trace.Listeners.Add(listener);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));

            var userId = int.Parse(args[2]);
            var logger = new EP2LoggerService(args[0], args[1], "LoggerExample.exe", "EXAMPLE", "1.0.0.0");
            foreach (var message in args.Skip(3))
            {
                logger.LogInfo(false, userId, null, message);
            }
            logger.SyncLogsAsync(false, userId, null).Wait();
            // the logger's finalizer still traces at exit, when the console is already closed
            Trace.Listeners.Remove(listener);
            return 0;
        }
    }
}
