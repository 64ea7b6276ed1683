/*
 * Declares the logging calls the launcher uses, without user, hall or agency-login arguments; each
 * call takes a message (LogError and LogFatal also take an exception) plus caller member, file and
 * line.
 */
using System;
using System.Runtime.CompilerServices;

namespace welrilin.launcher.Services
{
    /// <summary>
    /// ロガー
    /// </summary>
    public interface IMyLoggerService
    {
        void LogDebug(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);
        /// <summary>
        /// Callers leave the three caller arguments unset so the compiler fills them in from the
        /// call site.
        /// </summary>
        void LogError(Exception e, string Message = "例外(続行)", [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);
        void LogFatal(Exception e, string Message = "例外(致命的)", [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);
        void LogInfo(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);
        void LogWarn(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);
    }
}
