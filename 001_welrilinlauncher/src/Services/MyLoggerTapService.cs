/*
 * Wraps another IMyLoggerService and also copies log entries to a callback. Every method forwards
 * its arguments unchanged to the wrapped logger. LogInfo, LogWarn, LogError and LogFatal first
 * build an anonymous object with the level name, the message and the caller details, plus the
 * exception text for errors. They turn it into JSON with ToJSONString and pass that string to the
 * action. LogDebug goes only to the wrapped logger, and a null action just turns off the copy.
 */
using welrilin.launcher;
using calbelor.common;
using calbelor.common.ObjectExtensions;
using System;
using System.Runtime.CompilerServices;

namespace welrilin.launcher.Services
{
    /// <summary>
    /// ロガー(中継サービス)
    /// </summary>
    public class MyLoggerTapService : IMyLoggerService
    {
        /// <summary>
        /// Next logger in the chain; it receives every call, including debug entries.
        /// </summary>
        private readonly IMyLoggerService logger;
        /// <summary>
        /// Receives one JSON string for each non-debug entry, before the wrapped logger sees that
        /// entry.
        /// </summary>
        private Action<string> action = null;

        /// <summary>
        /// インスタンスを生成
        /// </summary>
        /// <param name="next"></param>
        /// <param name="action"></param>
        public MyLoggerTapService(IMyLoggerService next, Action<string> action)
        {
            this.logger = next;
            this.action = action;
        }

        /// <summary>
        /// デバッグメッセージを追加
        /// </summary>
        /// <param name="Message">記録内容</param>
        /// <param name="callerMemberName">呼出し元メソッド名</param>
        /// <param name="callerFilePath">呼出し元ファイル名</param>
        /// <param name="callerFileLine">呼出し元行番号</param>
        public void LogDebug(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            // The caller values filled in at the original call site are passed on explicitly, so
            // the inner logger records that caller rather than this class.
            logger.LogDebug(Message, callerMemberName, callerFilePath, callerFileLine);
        }
        /// <summary>
        /// エラーメッセージを追加
        /// </summary>
        /// <param name="e">記録内容</param>
        /// <param name="Message">追加メッセージ</param>
        /// <param name="callerMemberName">呼出し元メソッド名</param>
        /// <param name="callerFilePath">呼出し元ファイル名</param>
        /// <param name="callerFileLine">呼出し元行番号</param>
        public void LogError(Exception e, string Message = "例外(続行)", [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            // The JSON holds level "LogError", Message, the exception's ToString text including
            // its stack trace, and the caller's member name, file path and line.
            action?.Invoke(new { level = "LogError", Message, Exception = e.ToString(), callerMemberName, callerFilePath, callerFileLine }.ToJSONString());
            logger.LogError(e, Message, callerMemberName, callerFilePath, callerFileLine);
        }
        /// <summary>
        /// ログに致命的エラーを追加する
        /// </summary>
        /// <param name="e">記録内容</param>
        /// <param name="Message">追加メッセージ</param>
        /// <param name="callerMemberName">呼出し元メソッド名</param>
        /// <param name="callerFilePath">呼出し元ファイル名</param>
        /// <param name="callerFileLine">呼出し元行番号</param>
        public void LogFatal(Exception e, string Message = "例外(致命的)", [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            // Same shape as LogError but with level "LogFatal"; the callback runs first, so it
            // receives the entry even if the inner logger then throws.
            action?.Invoke(new { level = "LogFatal", Message, Exception = e.ToString(), callerMemberName, callerFilePath, callerFileLine }.ToJSONString());
            logger.LogFatal(e, Message, callerMemberName, callerFilePath, callerFileLine);
        }
        /// <summary>
        /// インフォメーションを追加
        /// </summary>
        /// <param name="Message">記録内容</param>
        /// <param name="callerMemberName">呼出し元メソッド名</param>
        /// <param name="callerFilePath">呼出し元ファイル名</param>
        /// <param name="callerFileLine">呼出し元行番号</param>
        public void LogInfo(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            // Info and warn entries carry no Exception property in their JSON, only level, Message
            // and the caller details.
            action?.Invoke(new { level = "LogInfo", Message, callerMemberName, callerFilePath, callerFileLine }.ToJSONString());
            logger.LogInfo(Message, callerMemberName, callerFilePath, callerFileLine);
        }
        /// <summary>
        /// 警告メッセージを追加
        /// </summary>
        /// <param name="Message">記録内容</param>
        /// <param name="callerMemberName">呼出し元メソッド名</param>
        /// <param name="callerFilePath">呼出し元ファイル名</param>
        /// <param name="callerFileLine">呼出し元行番号</param>
        public void LogWarn(string Message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0)
        {
            action?.Invoke(new { level = "LogWarn", Message, callerMemberName, callerFilePath, callerFileLine }.ToJSONString());
            logger.LogWarn(Message, callerMemberName, callerFilePath, callerFileLine);
        }
    }
}
