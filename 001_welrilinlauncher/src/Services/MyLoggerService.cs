/*
 * Adapts EP2LoggerService to the shorter IMyLoggerService calls. The constructor passes its five
 * settings straight to the base. Each log method forwards to the same-named base method with
 * isAgencyLogin false and userId and hallId null, so every launcher record carries no agency
 * login, user or hall. The caller member, file and line filled in at the launcher's call site are
 * passed on unchanged, so records point at the launcher code and not at this class.
 */
using System;
using System.Runtime.CompilerServices;
using welrilin.logger.Implements;

namespace welrilin.launcher.Services
{
    /// <summary>
    /// ロガー(ランチャー用): 代理ログインなし、ユーザー・ホールなしで記録する
    /// </summary>
    public class MyLoggerService : EP2LoggerService, IMyLoggerService
    {
        public MyLoggerService(string dbPath, string logServerUrl, string exeName, string releaseType, string versionStr)
            : base(dbPath, logServerUrl, exeName, releaseType, versionStr)
        {
        }

        public void LogDebug(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            base.LogDebug(false, null, null, Message, callerMemberName, callerFilePath, callerFileLine);
        }

        public void LogError(Exception e, string Message = "例外(続行)", [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            base.LogError(false, null, null, e, Message, callerMemberName, callerFilePath, callerFileLine);
        }

        public void LogFatal(Exception e, string Message = "例外(致命的)", [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            base.LogFatal(false, null, null, e, Message, callerMemberName, callerFilePath, callerFileLine);
        }

        public void LogInfo(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            base.LogInfo(false, null, null, Message, callerMemberName, callerFilePath, callerFileLine);
        }

        public void LogWarn(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            base.LogWarn(false, null, null, Message, callerMemberName, callerFilePath, callerFileLine);
        }
    }
}
