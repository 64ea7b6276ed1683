/*
 * Log entries are collected in an in-memory list, written in batches to a local SQLite table, and
 * later uploaded to a log server. Each Log* method builds a row and appends it to the list under a
 * write lock. A timer calls Flush every 200 ms, which swaps the list for an empty one and inserts
 * the old rows in one transaction. SyncLogsAsync flushes first, reads a batch of unsent rows
 * oldest first, posts them as compressed JSON, and marks them with a sync timestamp. It then
 * deletes rows synced more than seven days earlier. The batch size grows after full successful
 * uploads and shrinks after failures, and a semaphore allows only one upload at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace welrilin.logger.Implements
{
	using calbelor.common;
    using calbelor.common.DateTimeExtensions;
    using calbelor.common.ObjectExtensions;
    using calbelor.common.StringExtensions;
    using calbelor.common.WebClientExtensions;

    public class EP2LoggerService : IEP2LoggerService
	{
		// このアプリが出力しているユーザーのログの末尾に、出力元のソースファイルの行数を表示するか
		// Releaseビルド以外では検証利便性のためにTrueに初期化していたが、
		// 無駄な情報でログが増えて通信コストが上がっている気がするので、無効化
		private readonly bool SHOW_TRACE_LOG = false;

		// サーバ送信するログの組数
		private const int MAX_SEND_LOG_SIZE = 1000;
		// サーバ送信するログの最少数
		private const int MIN_SEND_LOG_SIZE = 50;
		// ログ送信に成功するごとにログ送信サイズをこの倍率で増加させる
		// またはログ圧縮に失敗するごとにログ送信サイズをこの倍率で減少させる
		private const double SEND_LOG_RECOVERY_MULTIPLY = 1.2d;

		/// <summary>
		/// 実行可能ファイルの名前（拡張子付き、バージョン番号無し）
		/// </summary>
		readonly string ExeName;

		/// <summary>
		/// "ST" or "P1"
		/// </summary>
		readonly string ReleaseType;

		/// <summary>
		/// "1.2.3.4"
		/// </summary>
		readonly string VersionStr;

		/// <summary>
		/// ログデータが格納されたデータベースファイルのパス
		/// </summary>
		public string DbPath { get; private set; }

		/// <summary>
		/// このロガーがサーバ送信するログ送信先URL
		/// </summary>
		public string LogServerUrl { get; private set; }

		#region サニタイザ関連のフィールド

		/// <summary>
		/// STのInfoログの最大メッセージ長。これより長いと切り詰められる。
		/// </summary>
		public int MaxInfoMessageLength { get; private set; } = 40960;

		/// <summary>
		/// P1のInfoログの最大メッセージ長。これより長いと切り詰められる。
		/// </summary>
		public int MaxDebugMessageLength { get; private set; } = 40960;

		/// <summary>
		/// コンソールログの最大長。これより長いと切り詰められる。
		/// </summary>
		public int MaxDebugConsoleLength { get; private set; } = 40960;
		#endregion

		#region 内部フィールド

		/// <summary>
		/// Built once in the constructor and set to null if setup fails; every database operation
		/// opens its own short-lived connection from it.
		/// </summary>
		readonly string ConnStr;
		/// <summary>
		/// Calls BufferFlush_Tick on a thread-pool thread every BUFFER_FLUSH_MILLIS; the finalizer
		/// disables and disposes it.
		/// </summary>
		System.Threading.Timer timer_write;
		/// <summary>
		/// Flush replaces this reference with a new list instead of clearing it, which is why it is
		/// volatile: writers and the flusher only contend for the swap, not for the database
		/// insert.
		/// </summary>
		volatile List<LogBufferRow> LogBuffer;
		/// <summary>
		/// Every access in this class takes the write lock, because both Add and Flush's swap
		/// change shared state.
		/// </summary>
		ReaderWriterLockSlim LogBufferLock = new ReaderWriterLockSlim();
		const string TBLNAME = "Log";
		const string ROW_HALL_ID = "hall_id";
		const string ROW_USER_ID = "user_id";
		const string ROW_TIMESTAMP = "timestamp";
		const string ROW_LOGLEVEL = "loglevel";
		const string ROW_CALLSITE = "callsite";
		const string ROW_MESSAGE = "message";
		const string ROW_EXCEPTION = "exception";
		const string ROW_SYNCTIMESTAMP = "synctimestamp";
		const string ROW_HALL_ID_P = "@hall_id";
		const string ROW_USER_ID_P = "@user_id";
		const string ROW_TIMESTAMP_P = "@timestamp";
		const string ROW_LOGLEVEL_P = "@loglevel";
		const string ROW_CALLSITE_P = "@callsite";
		const string ROW_MESSAGE_P = "@message";
		const string ROW_EXCEPTION_P = "@exception";
		/// <summary>
		/// The column order here fixes the reader ordinals in SyncLogsAsync: ROWID is 0, hall_id 1,
		/// user_id 2, timestamp 3, loglevel 4, callsite 5, message 6, exception 7, synctimestamp 8.
		/// </summary>
		static readonly string ROWS_SQL_SNIPPET = string.Concat(ROW_HALL_ID, ",", ROW_USER_ID, ",", ROW_TIMESTAMP, ",", ROW_LOGLEVEL, ",", ROW_CALLSITE, ",", ROW_MESSAGE, ",", ROW_EXCEPTION, ",", ROW_SYNCTIMESTAMP);
		/// <summary>
		/// Columns are declared without types, which SQLite accepts; each value keeps the type it
		/// was stored with.
		/// </summary>
		static readonly string CREATE_PREP_SQL = "CREATE TABLE IF NOT EXISTS Log (" + ROWS_SQL_SNIPPET + ")";
		/// <summary>
		/// synctimestamp is always inserted as NULL, and that NULL marks a row as not yet uploaded.
		/// </summary>
		static readonly string INSERT_PREP_SQL = "INSERT INTO Log (" + ROWS_SQL_SNIPPET + ") VALUES (" + ROW_HALL_ID_P + "," + ROW_USER_ID_P + "," + ROW_TIMESTAMP_P + "," + ROW_LOGLEVEL_P + "," + ROW_CALLSITE_P + "," + ROW_MESSAGE_P + "," + ROW_EXCEPTION_P + ",NULL);";
		/// <summary>
		/// With cnt=500 this becomes "SELECT ROWID,hall_id,...,synctimestamp FROM Log WHERE
		/// synctimestamp IS NULL ORDER BY timestamp LIMIT 500", so the oldest unsent rows go first.
		/// </summary>
		private string GET_SELECT_OLD_SQL(int cnt) { return string.Format("SELECT ROWID,{0} FROM {1} WHERE {2} IS NULL ORDER BY {3} LIMIT {4}", ROWS_SQL_SNIPPET, TBLNAME, ROW_SYNCTIMESTAMP, ROW_TIMESTAMP, cnt); }
		const int SENDLOG_SAVE_DAYS = 7;
		/// <summary>
		/// Rows whose synctimestamp is still NULL never satisfy the &lt; comparison in SQLite, so
		/// unsent rows are kept however old they are.
		/// </summary>
		readonly string DEL_SQL = "DELETE FROM Log WHERE synctimestamp < '{0}'";
		const string LOGLEVEL_DEBUG = "Debug";
		const string LOGLEVEL_EVENT = "Event";
		const string LOGLEVEL_INFO = "Info";
		const string LOGLEVEL_WARN = "Warn";
		const string LOGLEVEL_ERROR = "Error";
		const string LOGLEVEL_FATAL = "Fatal";
		const int SQLITE_TIMEOUT = 30000; // この時間が経つと他からアクセスされたとき例外が発生します
		const int SQLITE_BUSY_TIMEOUT = 10000; // この時間が経つとビジーハンドラ関数が呼ばれます
		const int STRINGBUILDER_INIT_SIZE = 1024;
		/// <summary>
		/// How long SyncLogsAsync waits for a running upload before skipping its own attempt.
		/// </summary>
		const int SEM_TIMEOUT_MILLIS = 500;
		const int BUFFER_FLUSH_MILLIS = 200; // ログバッファの掃引周期

		const int BUFFER_INIT_SIZE = 512; // ログバッファの初期サイズ
		/// <summary>
		/// Quoted separators keep the output independent of culture, and the fixed-width,
		/// year-first layout makes string order match time order, which ORDER BY timestamp and the
		/// &lt; in DEL_SQL depend on.
		/// </summary>
		const string LOGMAN_DATEFMT = @"yyyy'-'MM'-'dd' 'HH':'mm':'ss.fff";

		/// <summary>
		/// プロキシ認証でログ送信に失敗したとき、同期を抑制する時間。
		/// </summary>
		readonly TimeSpan SYNC_SUPPRESS_PROXY_DURALATION = TimeSpan.FromMinutes(5);

		/// <summary>
		/// ログ同期に失敗したとき、次回のログ送信を控える時刻。
		/// </summary>
		DateTime SYNC_SUPRESS_UNTIL = new DateTime(0);

		/// <summary>
		/// 乱数生成器
		/// </summary>
		private readonly Random rnd = new Random();

		/// <summary>
		/// ログ送信中の終了防止ロック
		/// </summary>
		private readonly SemaphoreSlim sem_sendlog = new SemaphoreSlim(initialCount: 1, maxCount: 1);

		/// <summary>
		/// ログ送信サイズ、ログ同期に失敗するとき小さくなるように調整します
		/// </summary>
		int SEND_LOG_SIZE = 500;
		#endregion

		#region 構築

		/// <summary>
		/// ロガーサービスを構築する。
		/// </summary>
		public EP2LoggerService(string dbPath, string logServerUrl, string exeName, string releaseType, string versionStr)
		{
			this.DbPath = dbPath;
			this.LogServerUrl = logServerUrl;
			this.ExeName = exeName;
			this.ReleaseType = releaseType;
			this.VersionStr = versionStr;

			// If building the connection string or checking the table fails, ConnStr becomes null
			// and neither LogBuffer nor the timer is created.
			try
			{
				this.ConnStr = this.GetConnStr();

				// Must run after ConnStr is assigned, because it opens a connection with it.
				this.CheckTbl();
				this.LogBuffer = new List<LogBufferRow>(BUFFER_INIT_SIZE);
				// The timer is created last so its first tick, 200 ms later, finds LogBuffer
				// already allocated.
				this.timer_write = new Timer(BufferFlush_Tick, null, BUFFER_FLUSH_MILLIS, BUFFER_FLUSH_MILLIS);
			}
			catch (Exception e)
			{
				this.InternalLog("ロガーの初期化に失敗しました " + e.ToString());
				this.ConnStr = null;
			}
		}

		/// <summary>
		/// デストラクタのつもり
		/// </summary>
		~EP2LoggerService()
		{
			try
			{
				// 最終サーバ送信を試行しない。 Cleanupの前にサーバ送信すべきと思われる
				this.InternalLog("shutdown start");
				// The timer is disabled before the final Flush so that no tick runs alongside it;
				// Change(-1,-1) means an infinite due time and period.
				this.timer_write?.Change(-1, -1);
				this.timer_write?.Dispose();
				this.timer_write = null;
				// Writes remaining buffered rows to SQLite only; nothing is uploaded here.
				this.Flush();
				this.InternalLog("shutdown finished");
			}
			catch (Exception e)
			{
				this.InternalLog("shutdown failed " + e.Message);
				// Don't throw.
			}
		}

		private string GetConnStr()
		{
			// A memory journal and synchronous mode off favour write speed over durability, and
			// pooling lets the many short-lived connections reuse database handles.
			return new SQLiteConnectionStringBuilder()
			{
				JournalMode = SQLiteJournalModeEnum.Memory,
				SyncMode = SynchronizationModes.Off,
				DefaultTimeout = SQLITE_TIMEOUT,
				BusyTimeout = SQLITE_BUSY_TIMEOUT,
				Pooling = true,
				DataSource = this.DbPath
			}.ToString();
		}

		private void CheckTbl()
		{
			// Creates the table when it is absent, then probes it by selecting every expected
			// column; if an existing table lacks one, the probe throws and the table is dropped
			// and recreated, losing its rows.
			using (var conn = new SQLiteConnection(ConnStr).OpenAndReturn())
			{
				void ct()
				{
					using (var c = conn.CreateCommand())
					{
						c.CommandType = CommandType.Text;
						c.CommandText = CREATE_PREP_SQL;
						c.ExecuteNonQuery();
					}
				}

				try
				{
					ct();
					using (var c = conn.CreateCommand())
					{
						c.CommandType = CommandType.Text;
						c.CommandText = "SELECT " + ROWS_SQL_SNIPPET + " FROM Log";
						// Running the SELECT as a non-query only checks that the column names
						// resolve; no rows are read.
						c.ExecuteNonQuery();
					}
				}
				catch (Exception e)
				{
					this.InternalLog(e.ToString());
					// Recreate
					using (var c = conn.CreateCommand())
					{
						c.CommandType = CommandType.Text;
						c.CommandText = "DROP TABLE Log";
						c.ExecuteNonQuery();
					}
					ct();
				}

				conn.Close();
			}
		}

		#endregion

		private async Task CleanLogDBAsync()
		{
			try
			{
				// 削除してVACUUM
				var DateStr = GetTime(DateTime.Today.AddDays(-SENDLOG_SAVE_DAYS));
				var LogClearSQL = string.Format(DEL_SQL, DateStr);

				using (var conn = new SQLiteConnection(ConnStr).OpenAndReturn())
				using (var command = conn.CreateCommand())
				{
					command.CommandText = LogClearSQL;
					await command.ExecuteNonQueryAsync().ConfigureAwait(false);
				}

				// それなりの確率でファイルシステムを圧迫するのでログDBを圧縮する
				if (this.rnd.Next(0, 256) < 64)
				{
					using (var conn = new SQLiteConnection(ConnStr).OpenAndReturn())
					using (var command = conn.CreateCommand())
					{
						// VACUUM rebuilds the file to give back pages freed by the DELETE, and
						// ANALYZE refreshes query planner statistics.
						command.CommandText = "VACUUM;ANALYZE;";
						await command.ExecuteNonQueryAsync().ConfigureAwait(false);
					}
					this.InternalLog("ログの圧縮完了");
				}
			}
			catch (Exception e)
			{
				this.InternalLog("Log Clear失敗 " + e.ToString());
			}
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public void LogDebug(
			bool isAgencyLogin, int? userId, int? hallId,
			string message,
			[CallerMemberName] string callerMemberName = "",
			[CallerFilePath] string callerFilePath = "",
			[CallerLineNumber] int callerFileLine = 0)
		{
			// The message is shortened here because the general LogEvent overload it forwards to
			// stores its message unshortened.
			var msg = this.GetShortenStr(message, this.MaxDebugMessageLength);
			this.LogEvent(isAgencyLogin, userId, hallId, EP2LoggerService.LOGLEVEL_DEBUG, msg, callerMemberName, callerFilePath, callerFileLine);
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public void LogError(
			bool isAgencyLogin, int? userId, int? hallId,
			Exception e, string message = @"例外",
			[CallerMemberName] string callerMemberName = "",
			[CallerFilePath] string callerFilePath = "",
			[CallerLineNumber] int callerFileLine = 0)
		{
			// Error rows keep the full exception text in their own column; only the message is
			// shortened.
			var callsite = GetCodePosStr(isAgencyLogin, callerMemberName, callerFilePath, callerFileLine);
			var msg = this.GetShortenStr("例外発生: " + message, this.MaxInfoMessageLength);
			var timestamp = this.GetTime();
			var exception = e.ToString();

			var log_entry = new LogBufferRow
			{
				HallId = hallId,
				UserId = userId,
				TimeStamp = timestamp,
				LogLevel = LOGLEVEL_ERROR,
				Callsite = callsite,
				Message = msg,
				Exception = exception,
			};
			try
			{
				// List<T> is not thread-safe, and Flush may swap the list from the timer thread at
				// any moment.
				this.LogBufferLock.EnterWriteLock();
				try
				{
					this.LogBuffer.Add(log_entry);
				}
				finally
				{
					this.LogBufferLock.ExitWriteLock();
				}
			}
			catch (Exception ee)
			{
				this.InternalLog("ロガーの初期化に失敗しました " + ee.ToString());
			}
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public void LogEvent(
			bool isAgencyLogin, int? userId, int? hallId,
			object sender,
			[CallerMemberName] string callerMemberName = "",
			[CallerFilePath] string callerFilePath = "",
			[CallerLineNumber] int callerFileLine = 0)
		{
			// Only the runtime type name of the sender is recorded, or "-" when it is null.
			var senderName = sender != null ? sender.GetType().Name : @"-";
			var message = @"'" + senderName + @"'から呼ばれました";
			this.LogEvent(isAgencyLogin, userId, hallId, EP2LoggerService.LOGLEVEL_EVENT, message, callerMemberName, callerFilePath, callerFileLine);
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public void LogEvent(
			bool isAgencyLogin, int? userId, int? hallId,
			string senderName,
			[CallerMemberName] string callerMemberName = "",
			[CallerFilePath] string callerFilePath = "",
			[CallerLineNumber] int callerFileLine = 0)
		{
			// A null name is shown as "-", the same as a null sender in the object overload.
			var message = @"'" + (senderName ?? @"-") + @"'から呼ばれました";
			this.LogEvent(isAgencyLogin, userId, hallId, EP2LoggerService.LOGLEVEL_EVENT, message, callerMemberName, callerFilePath, callerFileLine);
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public void LogEvent(
			bool isAgencyLogin, int? userId, int? hallId,
			string eventType, string message,
			[CallerMemberName] string callerMemberName = "",
			[CallerFilePath] string callerFilePath = "",
			[CallerLineNumber] int callerFileLine = 0)
		{
			// メッセージの後に呼び出し元のメソッド名・ファイル名・行数を表示する
			var callsite = this.GetCodePosStr(isAgencyLogin, callerMemberName, callerFilePath, callerFileLine);
			// Exception is set to "" rather than null so the column always holds text, which
			// SyncLogsAsync reads back with GetString.
			var timestamp = this.GetTime();
			var log_entry = new LogBufferRow
			{
				HallId = hallId,
				UserId = userId,
				TimeStamp = timestamp,
				LogLevel = eventType,
				Callsite = callsite,
				Message = message,
				Exception = "",
			};
			try
			{
				this.LogBufferLock.EnterWriteLock();
				try
				{
					this.LogBuffer.Add(log_entry);
				}
				finally
				{
					this.LogBufferLock.ExitWriteLock();
				}
			}
			catch (Exception e)
			{
				this.InternalLog("ロガーの初期化に失敗しました " + e.ToString());
			}
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public void LogFatal(
			bool isAgencyLogin, int? userId, int? hallId,
			Exception e, string message = @"例外(致命的)",
			[CallerMemberName] string callerMemberName = "",
			[CallerFilePath] string callerFilePath = "",
			[CallerLineNumber] int callerFileLine = 0)
		{
			// メッセージの後に呼び出し元のメソッド名・ファイル名・行数を表示する
			var callsite = this.GetCodePosStr(isAgencyLogin, callerMemberName, callerFilePath, callerFileLine);
			var msg = this.GetShortenStr("致命的な例外発生: " + message, this.MaxInfoMessageLength);
			var timestamp = this.GetTime();
			var exception = e.ToString();

			var log_entry = new LogBufferRow
			{
				HallId = hallId,
				UserId = userId,
				TimeStamp = timestamp,
				LogLevel = LOGLEVEL_FATAL,
				Callsite = callsite,
				Message = msg,
				Exception = exception,
			};
			try
			{
				this.LogBufferLock.EnterWriteLock();
				try
				{
					this.LogBuffer.Add(log_entry);
				}
				finally
				{
					this.LogBufferLock.ExitWriteLock();
				}
			}
			catch (Exception ee)
			{
				this.InternalLog("ロガーの初期化に失敗しました " + ee.ToString());
			}
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public void LogInfo(
			bool isAgencyLogin, int? userId, int? hallId,
			string message,
			[CallerMemberName] string callerMemberName = "",
			[CallerFilePath] string callerFilePath = "",
			[CallerLineNumber] int callerFileLine = 0)
		{
			// メッセージの後に呼び出し元のメソッド名・ファイル名・行数を表示する
			var callsite = this.GetCodePosStr(isAgencyLogin, callerMemberName, callerFilePath, callerFileLine);
			var msg = this.GetShortenStr(message, this.MaxInfoMessageLength);
			var timestamp = this.GetTime();

			var log_entry = new LogBufferRow
			{
				HallId = hallId,
				UserId = userId,
				TimeStamp = timestamp,
				LogLevel = LOGLEVEL_INFO,
				Callsite = callsite,
				Message = msg,
				Exception = "",
			};
			try
			{
				this.LogBufferLock.EnterWriteLock();
				try
				{
					this.LogBuffer.Add(log_entry);
				}
				finally
				{
					this.LogBufferLock.ExitWriteLock();
				}
			}
			catch (Exception e)
			{
				this.InternalLog("ロガーの初期化に失敗しました " + e.ToString());
			}
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public void LogWarn(
			bool isAgencyLogin, int? userId, int? hallId,
			string message,
			[CallerMemberName] string callerMemberName = "",
			[CallerFilePath] string callerFilePath = "",
			[CallerLineNumber] int callerFileLine = 0)
		{
			// メッセージの後に呼び出し元のメソッド名・ファイル名・行数を表示する
			var callsite = this.GetCodePosStr(isAgencyLogin, callerMemberName, callerFilePath, callerFileLine);
			var msg = this.GetShortenStr(message, this.MaxInfoMessageLength);
			var timestamp = this.GetTime();

			var log_entry = new LogBufferRow
			{
				HallId = hallId,
				UserId = userId,
				TimeStamp = timestamp,
				LogLevel = LOGLEVEL_WARN,
				Callsite = callsite,
				Message = msg,
				Exception = "",
			};
			try
			{
				this.LogBufferLock.EnterWriteLock();
				try
				{
					this.LogBuffer.Add(log_entry);
				}
				finally
				{
					this.LogBufferLock.ExitWriteLock();
				}
			}
			catch (Exception e)
			{
				this.InternalLog("ロガーの初期化に失敗しました " + e.ToString());
			}
		}

		/// <param name="isAgencyLogin">ログアウト後の7秒未満は代理ログインの痕跡を消す操作なのでtrueにする</param>
		public async Task SyncLogsAsync(bool isAgencyLogin, int? userId, int? hallId)
		{
			try
			{
				// Checked before the semaphore, so a suppressed period costs no waiting; the
				// initial value DateTime(0) never suppresses.
				if (DateTime.Now < this.SYNC_SUPRESS_UNTIL) // 前回送信できなかった場合はしばらく試行を控える。
					return;

				// When the wait times out, the method returns without calling Release, because the
				// semaphore was never acquired.
				if (!await this.sem_sendlog.WaitAsync(SEM_TIMEOUT_MILLIS).ConfigureAwait(false))
					return; // 以前のログ送信がまだ終わっていないので今回は送らない
				// Declared outside the inner try so its catch can report how many rows were
				// involved.
				var NotSyncLogCount = 0;
				// Captured once so the uploaded SyncTimestamp and the value later written to the
				// local rows are identical.
				var NowDateStr = this.GetTime();

				try
				{
					// Flushing first makes entries logged up to this call eligible for this
					// upload.
					this.Flush();
					List<TLog> Rows = new List<TLog>();

					// This return is inside the try, so the finally still releases the semaphore.
					if ((userId == null) || (userId < 1))
					{
						this.InternalLog("未ログインのためログ同期しません");
						return;
					}

					using (var conn = new SQLiteConnection(ConnStr).OpenAndReturn())
					using (var command = conn.CreateCommand())
					{
						command.CommandText = GET_SELECT_OLD_SQL(SEND_LOG_SIZE);


						DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
						while (reader.Read())
						{
							// Ordinals follow GET_SELECT_OLD_SQL; a NULL hall or user id is read
							// as 0 and then replaced below.
							var log = new TLog
							{
								From = "EP2Client",
								ClientLogId = reader.GetInt32(0),
								HallId = (reader.IsDBNull(1) == false) ? reader.GetInt32(1) : 0,
								UserId = (reader.IsDBNull(2) == false) ? reader.GetInt32(2) : 0,
								Timestamp = reader.GetString(3),
								Loglevel = reader.GetString(4),
								Callsite = reader.GetString(5),
								Message = reader.GetString(6),
								Exception = reader.GetString(7),
								SyncTimestamp = NowDateStr
							};

							// Rows logged without a hall or user id take the ids passed to this
							// sync call.
							if (log.HallId == 0)
							{
								log.HallId = hallId;
							}

							if (log.UserId == 0)
							{
								log.UserId = userId;
							}

							Rows.Add(log);
						}
					}

					NotSyncLogCount = Rows.Count;
					if (NotSyncLogCount > 0)
					{
						this.InternalLog($"送信対象の未同期ログ: {NotSyncLogCount}件");
						// GetUniqueText gives each request a distinct query string.
						var uri = this.LogServerUrl + "?unique=" + this.GetUniqueText();

						var LogContainer = new TLogContainer
						{
							u = userId.ToString(),
							b = Rows
						};

						try
						{
							using (var wc = new GZipWebClient())
							{
								wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

								// JSON serialization and compression run on the thread pool to
								// keep that work off the caller's context.
								var PostingString = await Task.Run(() => LogContainer.ToJSONString().CompressString()).ConfigureAwait(false);

								var PostDataStr = new NameValueCollection
								{
									["log"] = PostingString,
									["compression"] = "on",
								};

								// The response body is not used; reaching the next line without an
								// exception counts as success.
								var result = await wc.UploadValuesTaskAsync(uri, method: @"POST", data: PostDataStr).ConfigureAwait(false);
								this.InternalLog("ログの送信完了 url=" + uri);

								// The size grows only when the batch was full, meaning more unsent
								// rows are probably waiting; from 500 it goes 600, 720, 864, then
								// 1036, which is capped to 1000.
								if (NotSyncLogCount >= SEND_LOG_SIZE) // 送信するだけのログがあるなら
								{
									if (SEND_LOG_SIZE < MAX_SEND_LOG_SIZE) // 現在が最大でないなら
									{
										var sent = SEND_LOG_SIZE;
										SEND_LOG_SIZE = (int)(SEND_LOG_SIZE * SEND_LOG_RECOVERY_MULTIPLY); // 復旧挙動
										if (SEND_LOG_SIZE > MAX_SEND_LOG_SIZE)
											SEND_LOG_SIZE = MAX_SEND_LOG_SIZE;
										this.InternalLog($"ログ送信サイズ変更(拡張) {sent} => {SEND_LOG_SIZE}");
									}
								}
							}
						}
						catch (Exception ex)
						{
							this.InternalLog("ログの送信失敗 url=" + uri);

							// 失敗したときは自動で送信時のログ送信サイズを小さくして転送できるようにする
							if (SEND_LOG_SIZE == MAX_SEND_LOG_SIZE) // 最大なら
							{
								this.InternalLog($"ログ送信サイズ変更(最小化) {SEND_LOG_SIZE} => {MIN_SEND_LOG_SIZE}");
								SEND_LOG_SIZE = MIN_SEND_LOG_SIZE;  // 即時最小に -> 即時復帰-> 送信文字数不足で圧縮超時 の繰り返しを防止
							}
							else // 最大でないなら
							{
								var sent = SEND_LOG_SIZE;
								SEND_LOG_SIZE = (int)(SEND_LOG_SIZE / SEND_LOG_RECOVERY_MULTIPLY);
								if (SEND_LOG_SIZE < MIN_SEND_LOG_SIZE)
									SEND_LOG_SIZE = MIN_SEND_LOG_SIZE;
								this.InternalLog($"ログ送信サイズ変更(縮小) {sent} => {SEND_LOG_SIZE}");
							}

							// エラーの原因はネットワークとかサーバなので、ユーザー端末から詳細を取得することはできないかもしれない
							if (ex is WebException webex)
							{
								if (webex.Status == WebExceptionStatus.ProtocolError)
								{
									var statusCode = webex.GetErrorStatus();
									// When no status code is obtained, control falls through to
									// the return after this block.
									if (statusCode != null)
									{
										var ErrorText = webex.GetErrorResponseAsString();
										if (statusCode.Value == HttpStatusCode.ProxyAuthenticationRequired)
										{
											this.SYNC_SUPRESS_UNTIL = DateTime.Now.Add(SYNC_SUPPRESS_PROXY_DURALATION);
											this.LogWarn(isAgencyLogin, userId, hallId, $"ログの送信に失敗(Proxy)(HTTP {(int)statusCode.Value}): URL={uri} Message={webex.Status} {ErrorText}");
											return;
										}
										this.LogWarn(isAgencyLogin, userId, hallId, $"ログの送信に失敗(HTTP {(int)statusCode.Value}): URL={uri} Message={webex.Status} {ErrorText}");
										return;
									}
								}
								else
								{
									this.LogWarn(isAgencyLogin, userId, hallId, $"ログの送信に失敗({webex.Status}): URL={uri} Message={webex.Message}");
								}
								return;
							}
							this.LogWarn(isAgencyLogin, userId, hallId, "ログの送信に失敗: URL=" + uri + " Message=" + ex.Message);
							return;
						}
					}

					// 正常完了したらデータベーステーブルの未送信ログに同期タイムスタンプをつける。
					if (NotSyncLogCount > 0)
					{
						using (var conn = new SQLiteConnection(ConnStr).OpenAndReturn())
						using (var command = conn.CreateCommand())
						{
							command.Transaction = conn.BeginTransaction();
							StringBuilder sb = new StringBuilder(STRINGBUILDER_INIT_SIZE)
								   .Append(@"UPDATE ")
								   .Append(TBLNAME)
								   .Append(@" SET ")
								   .Append(ROW_SYNCTIMESTAMP)
								   .Append(@"='").Append(NowDateStr).Append(@"'")
								   .Append(@" WHERE ROWID IN (");

							var first = true;
							foreach (var row in Rows)
							{
								if (first) { first = false; }
								else { sb = sb.Append(","); }
								// Builds a list of the uploaded ROWIDs; rows 3 and 7 give "UPDATE
								// Log SET synctimestamp='<NowDateStr>' WHERE ROWID IN ('3','7')".
								sb = sb.Append("'").Append(row.ClientLogId.ToString()).Append("'");
							}
							sb = sb.Append(")");
							command.CommandText = sb.ToString();
							await command.ExecuteNonQueryAsync().ConfigureAwait(false);
							command.Transaction.Commit();
						}
						// Old synced rows are deleted only after a successful upload and mark.
						await this.CleanLogDBAsync().ConfigureAwait(false);
					}
				}
				catch (Exception e)
				{
					this.InternalLog($"{NotSyncLogCount}件のログをサーバに送信できませんでした。\n{e}");
				}
				finally
				{
					// Runs only when WaitAsync succeeded, so each acquisition is matched by
					// exactly one release.
					this.sem_sendlog.Release();
				}
			}
			catch (Exception e)
			{
				this.InternalLog($"以前のログ送信に時間がかかっているようです。\n{e}");
			}
		}

		#region プライベートメソッド
		/// <summary>
		/// Exceptions are caught here because an exception escaping a timer callback would end the
		/// process.
		/// </summary>
		private void BufferFlush_Tick(object state)
		{
			try
			{
				this.Flush();
			}
			catch (Exception e)
			{
				this.InternalLog("ログフラッシュ失敗 " + e.ToString());
			}
		}

		private void Flush()
		{
			List<LogBufferRow> TargetLogs = null;

			this.LogBufferLock.EnterWriteLock();
			try
			{
				// An empty buffer is left in place, so idle ticks allocate nothing and open no
				// connection.
				if (this.LogBuffer.Count > 0)
				{
					// 駆動しているタスクの邪魔をしないように、別のインスタンスに置き換えて前の内容を書き込む。
					TargetLogs = this.LogBuffer;
					this.LogBuffer = new List<LogBufferRow>(BUFFER_INIT_SIZE);
				}
			}
			finally
			{
				this.LogBufferLock.ExitWriteLock();
			}

			if (TargetLogs == null) // ログが無いので終了する
				return;

			try
			{
				using (var conn = new SQLiteConnection(ConnStr).OpenAndReturn())
				using (var command = conn.CreateCommand())
				{
					// All rows in the batch share one transaction, so SQLite commits once per
					// batch instead of once per insert.
					command.Transaction = conn.BeginTransaction();
					foreach (var row in TargetLogs)
					{
						command.CommandType = CommandType.Text;
						command.CommandText = INSERT_PREP_SQL;
						// The same command object is reused for each row, so the previous row's
						// parameters must be removed first.
						command.Parameters.Clear();
						command.Parameters.Add(new SQLiteParameter(ROW_LOGLEVEL_P, row.LogLevel));
						command.Parameters.Add(new SQLiteParameter(ROW_HALL_ID_P, row.HallId));
						command.Parameters.Add(new SQLiteParameter(ROW_USER_ID_P, row.UserId));
						command.Parameters.Add(new SQLiteParameter(ROW_TIMESTAMP_P, row.TimeStamp));
						command.Parameters.Add(new SQLiteParameter(ROW_CALLSITE_P, row.Callsite));
						command.Parameters.Add(new SQLiteParameter(ROW_MESSAGE_P, row.Message));
						command.Parameters.Add(new SQLiteParameter(ROW_EXCEPTION_P, row.Exception));
						command.ExecuteNonQuery();
					}
					command.Transaction.Commit(); // このコメントを外したらリソース食って死にます
				}
			}
			catch (Exception e)
			{
				this.InternalLog("ロガーの初期化に失敗しました " + e.ToString());
			}
		}

		/// <summary>
		/// このクラスの内部での不具合用のログ
		/// </summary>
		/// <param name="message">ログメッセージ</param>
		private void InternalLog(string message)
		{
			// Goes to Trace listeners only, never into the SQLite table, so failures inside the
			// logger cannot recurse into it.
			Trace.WriteLine(this.GetShortenStr(message, this.MaxDebugConsoleLength));
		}

		/// <summary>
		/// ロギング体裁の時刻
		/// </summary>
		/// <returns>書式'yyyy-MM-dd HH:mm:ss.fff'</returns>
		private string GetTime()
		{
			// ミリ秒まで
			return DateTime.Now.ToString(EP2LoggerService.LOGMAN_DATEFMT, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// 文字列を切り詰める
		/// </summary>
		/// <param name="Message">文字列</param>
		/// <param name="maxlen">文字列の最大長</param>
		/// <returns>文字列</returns>
		private string GetShortenStr(string Message, int maxlen)
		{
			// A message exactly maxlen long is returned unchanged; with maxlen 5, "abcdefgh"
			// becomes "abcde...(以下3文字省略)", the tail giving the count of removed characters.
			if (Message.Length <= maxlen)
				return Message;
			else
				return Message.Substring(0, maxlen) + @"...(以下" + (Message.Length - maxlen).ToString() + @"文字省略)";
		}

		/// <summary>
		/// 出力元のソースファイル名の行数を含むメッセージを得る。
		/// </summary>
		/// <param name="callerMemberName">呼び出し元メソッド名</param>
		/// <param name="callerFilePath">呼び出し元ソースファイルのパス</param>
		/// <param name="callerFileLine">呼び出し元のソースファイルの行</param>
		private string GetCodePosStr(bool isAgencyLogin, string callerMemberName, string callerFilePath, int callerFileLine)
		{
			// メッセージの後に呼び出し元のメソッド名・ファイル名・行数を表示する
			StringBuilder sb = new StringBuilder(256);
			// Rows from agency-login cleanup get a fixed marker at the start of the callsite so
			// they can be told apart.
			if (isAgencyLogin)
			{// 代理ログインの痕跡消しのログ送信には、特別な目印をつける
				sb.Append(@"【代理ログイン】");
			}
			sb.Append(callerMemberName);
			sb.Append(@"[").Append(callerFilePath).Append(@":").Append(callerFileLine).Append(@"]");
			sb.Append(@"[").Append(this.ExeName).Append(@" ").Append(this.ReleaseType).Append(@" ").Append(this.VersionStr).Append(@"]");
			return sb.ToString();
		}

		/// <summary>
		/// 非公開メソッド。
		/// ロギング体裁の時刻
		/// </summary>
		/// <param name="d">この値で SQLite のテキスト書式を生成する</param>
		/// <returns>書式 yyyy-MM-dd HH:mm:ss.fff</returns>
		private string GetTime(DateTime d)
		{
			// ミリ秒まで
			return d.ToInvariantCultureString(EP2LoggerService.LOGMAN_DATEFMT);
		}

		/// <summary>
		/// 非公開メソッド。
		/// このクライアントがサーバ送信したとき重複しないURLのクエリ文字列等に有効な文字列。
		/// </summary>
		/// <returns>yyyyMMddTHHmmss.guid(N)</returns>
		private string GetUniqueText()
		{
			// The T in the format is not a format specifier, so it is copied literally between
			// date and time; the "N" GUID form is 32 hex digits without hyphens.
			var timePart = DateTime.Now.ToInvariantCultureString("yyyyMMddTHHmmss");
			var guidPart = System.Guid.NewGuid().ToString("N");
			return timePart + "." + guidPart;
		}

		#endregion

		#region 内部表現クラス

		/// <summary>
		/// WEBサーバ格納フォーマット
		/// </summary>
		private class TLog
		{
			public string From { get; set; }
			/// <summary>
			/// Holds the local ROWID, which is used after a successful upload to mark the same rows
			/// as synced.
			/// </summary>
			public long ClientLogId { get; set; }
			public int? HallId { get; set; }
			public int? UserId { get; set; }
			public string Timestamp { get; set; }
			public string Loglevel { get; set; }
			public string Callsite { get; set; }
			public string Message { get; set; }
			public string Exception { get; set; }
			public string SyncTimestamp { get; set; }
		}

		/// <summary>
		/// WEBサーバ上の拠点システム向けログ保存コンテナ（バージョン番号付き）
		/// </summary>
		private class TLogContainer
		{
			/// <summary>
			/// Set from the syncing caller's user id as a string.
			/// </summary>
			public string u { get; set; }
			/// <summary>
			/// The rows read from SQLite for this upload.
			/// </summary>
			public List<TLog> b { get; set; }
			/// <summary>
			/// A fixed value of 1, sent with every container.
			/// </summary>
			public int v { get; } = 1; // SQLiteに保存したログを独自形式のままサーバに格納する。
		}

		/// <summary>
		/// Shape of a row between the Log* call and Flush; it has no ROWID or sync timestamp until
		/// it is inserted.
		/// </summary>
		private class LogBufferRow
		{
			public int? HallId { get; set; }
			public int? UserId { get; set; }
			public string LogLevel { get; set; }
			public string TimeStamp { get; set; }
			public string Callsite { get; set; }
			public string Message { get; set; }
			public string Exception { get; set; }
		}

		#endregion
	}
}
