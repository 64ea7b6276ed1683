/*
 * Declares a logging contract in which every call states whether the login is an agency login and
 * gives an optional user and hall id, so each record can be tied to who and where. The compiler
 * fills in the caller member, file and line at the call site. In the shown tests and example, the
 * Log calls first write records to a local log file, and SyncLogsAsync later sends them to the log
 * server for the given login, user and hall.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace welrilin.logger
{
	/// <summary>
	/// ロガーサービス
	/// </summary>
	public interface IEP2LoggerService
	{
		void LogDebug(bool isAgencyLogin, int? userId, int? hallId, string message,
			[CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);

		void LogError(bool isAgencyLogin, int? userId, int? hallId, Exception e, string message = @"例外",
			[CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);

		/// <summary>
		/// The three LogEvent overloads name the event by its sender object, by a sender name, or
		/// by an event type plus message; none of them takes an exception.
		/// </summary>
		void LogEvent(bool isAgencyLogin, int? userId, int? hallId, object sender,
			[CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);

		void LogEvent(bool isAgencyLogin, int? userId, int? hallId, string senderName,
			[CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);

		void LogEvent(bool isAgencyLogin, int? userId, int? hallId, string eventType, string message,
			[CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);

		void LogFatal(bool isAgencyLogin, int? userId, int? hallId, Exception e, string message = @"例外(致命的)",
			[CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);

		void LogInfo(bool isAgencyLogin, int? userId, int? hallId, string message,
			[CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);

		void LogWarn(bool isAgencyLogin, int? userId, int? hallId, string message,
			[CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLine = 0);

		/// <summary>
		/// Takes no caller arguments and returns a Task; the logger example waits on it before
		/// exiting.
		/// </summary>
		Task SyncLogsAsync(bool isAgencyLogin, int? userId, int? hallId);
	}
}
