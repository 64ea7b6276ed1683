/*
 * Keeps a local copy of an application up to date and starts it. A version file under Config holds
 * the installed version name, and each version lives in its own folder Config.BinDir/<version>
 * containing Config.BinName. A typical run calls CheckUpdateAsync to compare that name with
 * version.dat under Config.UpdateUrl, then UpdateAsync to download dist/<version>.zip, unpack it
 * into the new folder and record the version. LaunchAsync then starts the binary and afterwards
 * deletes other version folders that contain no locked files. A failed update or a missing binary
 * clears the version file, so the next check reports an update again.
 */
using welrilin.launcher.Dtos;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using welrilin.logger;
using System.Windows.Shapes;
using System.Deployment.Application;
using Path = System.IO.Path;

namespace welrilin.launcher.Services
{
    /// <summary>
    /// 起動サービス
    /// </summary>
    public class LaunchService
    {
        /// <summary>
        /// ステータスバーの状態通知の確率 (1-100)
        /// </summary>
        private static readonly int STAT_PROBABILITY = 10;

        /// <summary>
        /// ランチャーの設定
        /// </summary>
        public CurrentLaunchConfig Config { get; private set; }

        /// <summary>
        /// App起動後のウェイト(ミリ秒)
        /// </summary>
        private static readonly int APP_LAUNCH_WAIT_MILLIS = 3000;


        /// <summary>
        /// App起動後に実行中でなかった場合の削除ウェイト(ミリ秒)
        /// </summary>
        private static readonly int APP_CLEAN_WAIT_MILLIS = 5000;

        private readonly IMyLoggerService logger;
        /// <summary>
        /// Performs the retried HTTP GETs for version.dat and for the zip download.
        /// </summary>
        private readonly MyHttpGetService http_service;


        /// <summary>
        /// クラスを初期化
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="config"></param>
        public LaunchService(IMyLoggerService logger, CurrentLaunchConfig config, MyHttpGetService http_service)
        {
            this.logger = logger;
            Config = config;
            this.http_service = http_service;
        }

        /// <summary>
        /// 現在のバージョンを取得
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetCurrentVersionAsync()
        {
            // Stays null unless the version file exists, has a first line, and that version's
            // binary is present.
            string ret = null;
            if (File.Exists(Config.VersionFile))
            {
                using (StreamReader sr = new StreamReader(Config.VersionFile, Encoding.GetEncoding("UTF-8")))
                {
                    if (!sr.EndOfStream)
                    {
                        // Only the first line counts, and ReadLineAsync strips the line
                        // terminator, so a file holding "1.2.0" followed by CRLF yields "1.2.0".
                        var t = await sr.ReadLineAsync().ConfigureAwait(false);
                        ret = t;
                        logger.LogInfo($"version file found: path={Config.VersionFile} content={t}");
                    }
                }
            }
            else
            {
                logger.LogInfo($"version file not found: path={Config.VersionFile}");
            }

            // A recorded version whose BinDir/<version>/BinName is missing is treated as no
            // install, so callers download again instead of launching a binary that is not there.
            if (ret != null && !CheckFileExists(ret))
            {
                ret = null;
            }

            return ret;
        }


        /// <summary>
        /// 現在のバージョンを設定
        /// </summary>
        /// <param name="ver"></param>
        /// <returns></returns>
        public async Task SetCurrentVersionAsync(string ver)
        {
            var d = Path.GetDirectoryName(Config.VersionFile);
            if (!Directory.Exists(d))
            {
                logger.LogInfo($"make dir: path={d}");
                // CreateDirectory also creates every missing parent, so a deep VersionFile path
                // works on the first run.
                Directory.CreateDirectory(d);
            }

            if (ver != null)
            {
                // append is false, so the file is overwritten and holds just the one line written
                // here.
                using (StreamWriter writer = new StreamWriter(Config.VersionFile, false, Encoding.GetEncoding("UTF-8")))
                {
                    logger.LogInfo($"write version file: path={Config.VersionFile} content={ver}");
                    await writer.WriteLineAsync(ver).ConfigureAwait(false);
                }
            }
            else
            {
                logger.LogInfo($"remove version file: path={Config.VersionFile}");
                // null clears the installed version; the directory was ensured above, and
                // File.Delete does not throw for an absent file, so clearing twice is harmless.
                File.Delete(Config.VersionFile);
            }
        }

        /// <summary>
        /// 更新チェック
        /// </summary>
        /// <returns></returns>
        public async Task<string> CheckUpdateAsync()
        {
            // UpdateUrl is concatenated directly, so it must end with "/"; for example a base of
            // ".../app/" gives ".../app/version.dat".
            string remote_url = Config.UpdateUrl + "version.dat";

            // Errors that remain after the HTTP service's retries are not caught here and reach
            // the caller.
            string remote_ver = await http_service.GetAsStringAsync(remote_url).ConfigureAwait(false);

            var current_ver = await GetCurrentVersionAsync().ConfigureAwait(false);
            logger.LogInfo($"get remote version file: content={remote_ver}");

            // The comparison is an exact ordinal string match, not newer or older; any difference,
            // or no usable install, returns the remote version to install, while null means up to
            // date.
            if (current_ver == null || current_ver != remote_ver)
            {
                return remote_ver;
            }
            else
            {
                return null;
            }

        }


        /// <summary>
        /// 更新を実行
        /// </summary>
        /// <param name="remote_ver"></param>
        /// <returns></returns>
        public async Task UpdateAsync(string remote_ver, Action<double, string, string> Status)
        {
            //ダウンロードファイルのパス設定
            var tmp_zip_name = Path.GetTempFileName();
            // For example, version "1.2.0" is fetched from <UpdateUrl>dist/1.2.0.zip and unpacked
            // into <BinDir>/1.2.0.
            var from = Config.UpdateUrl + "dist/" + remote_ver + ".zip";
            //展開先のディレクトリ設定
            string to_dir = Path.Combine(Config.BinDir, remote_ver);

            string t_svr_name;
            string t_zip_name;
            // Shared by the download progress callback to decide which progress events are
            // reported.
            Random rnd_stat = new Random();
            logger.LogInfo($"get files: from={from} to={to_dir}");
            try
            {
                t_svr_name = "ファイルをサーバーから取得中";
                // Progress events are thinned: Next(0, 100) yields 0 to 99, so about
                // STAT_PROBABILITY events in 100 are forwarded. Bytes are shown as MB; 5,242,880
                // bytes becomes "5.0MB".
                await http_service.GetAsFileAsync(from, tmp_zip_name, (p, gotb, totalb) =>
                {
                    //低頻度でステータスバーの情報を出す
                    if ((rnd_stat.Next(0, 100) < STAT_PROBABILITY))
                    {
                        var got = gotb / 1024.0 / 1024.0;
                        var total = totalb / 1024.0 / 1024.0;
                        Status?.Invoke(p, t_svr_name, got.ToString("F1") + "MB / " + total.ToString("F1") + "MB");
                    }
                }).ConfigureAwait(false);

                //展開作業への移行通知
                t_zip_name = "ファイルを展開中";
                // Extraction runs on a pool thread and reports every entry; entry 3 of 12 gives 25
                // percent and "3 / 12".
                await Task.Run(() => ExtractZip(tmp_zip_name, to_dir, (file, got, total) =>
                    {
                        //展開処理は別スレなので重い場合があるため都度送る
                        Status?.Invoke(((double)got / total) * 100, t_zip_name, got + " / " + total);
                    })).ConfigureAwait(false);

                // The version is recorded only after the download and extraction both complete, so
                // the version file names only a folder whose extraction finished.
                await SetCurrentVersionAsync(remote_ver).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.LogError(e, "更新ファイル取得に失敗しました");

                // Any failure, including a rejected zip entry, deletes the version file. The next
                // GetCurrentVersionAsync then returns null, and CheckUpdateAsync offers the update
                // again.
                await SetCurrentVersionAsync(null).ConfigureAwait(false); //無効なバージョンを登録して終了
            }
            finally
            {
                // GetTempFileName already created this file, so it is removed whether the update
                // succeeded or failed.
                if (System.IO.File.Exists(tmp_zip_name))
                {
                    System.IO.File.Delete(tmp_zip_name);
                }
            }
        }

        /// <summary>
        /// 起動実行
        /// </summary>
        /// <param name="current_ver"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public async Task LaunchAsync(string current_ver, string[] args)
        {
            if (current_ver == null)
            {
                throw new ArgumentException("不適切な起動設定です。"); //通常到達しない
            }

            string path = Path.Combine(Config.BinDir, current_ver, Config.BinName);
            // With no arguments, Arguments stays null. Otherwise each argument is quoted as needed
            // and they are joined with spaces, so a b and c become "a b" c.
            var arg = args == null || args.Length == 0 ? null : string.Join(" ", args.Select(QuoteArgument));

            logger.LogInfo($"launch: path={path} args={arg}");

            // The binary is checked again right before starting; if it is missing, the version
            // file is cleared before throwing, so the next run downloads it again.
            if (!CheckFileExists(current_ver))
            {
                await SetCurrentVersionAsync(null).ConfigureAwait(false); //無効なバージョンを登録して終了
                throw new FileNotFoundException("起動のためのファイルが存在しません。"); //通常到達しない
            }

            // With UseShellExecute, the shell starts the file, and Arguments is passed as one
            // command-line string.
            var psi = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Normal,
                FileName = path,
                Arguments = arg,
                UseShellExecute = true,
            };
            var p = Process.Start(psi);

            // Cleanup starts only after this delay. If the process is still running, there is a
            // further APP_CLEAN_WAIT_MILLIS wait, and then only current_ver is kept. The method
            // returns after cleanup has finished.
            await Task.Delay(APP_LAUNCH_WAIT_MILLIS).ConfigureAwait(false);

            //指定時間経過後に削除処理を走らせる(アプリ実行の場合は他のアプリの邪魔をしないように長めのウェイト）
            if (p.HasExited)
            {
                await Task.Run(() => RemoveVersion(null)).ConfigureAwait(false);
            }
            else
            {
                //プロセスが残っているので、不要ファイルを後々消すようにしておく
                await Task.Delay(APP_CLEAN_WAIT_MILLIS).ConfigureAwait(false);
                //指定時間経過したが存在しているならば、問題なし
                await Task.Run(() => RemoveVersion(new List<string> { current_ver })).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 空白や引用符を含む引数を、起動先で一つの引数として受け取れるように引用符で囲む
        /// </summary>
        private static string QuoteArgument(string a)
        {
            // A non-empty argument without space, tab or quote passes through unchanged. An empty
            // argument falls through and becomes a pair of quotes, so it still counts as one
            // argument.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return a;
            }
            //引用符の前のバックスラッシュと末尾のバックスラッシュは二重にし、引用符はエスケープする
            var escaped = Regex.Replace(a, @"(\\*)""", @"$1$1\""");
            // For example, say "hi" becomes "say \"hi\"", and C:\my dir\ becomes "C:\my dir\\", so
            // a trailing backslash does not escape the closing quote.
            return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// ZIP展開
        /// </summary>
        /// <param name="from">展開元</param>
        /// <param name="to_dir">展開先</param>
        /// <param name="status">状態通知関数</param>
        private void ExtractZip(string from, string to_dir, Action<string, int, int> status)
        {
            //展開先のベースディレクトリ(末尾に区切り文字を付与)
            var base_dir = Path.GetFullPath(to_dir);
            // The trailing separator makes the prefix check exact: with base C:\bin\1.2\ an entry
            // resolving to C:\bin\1.2x\f is rejected, while a bare C:\bin\1.2 prefix would accept
            // it.
            if (!base_dir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                base_dir += Path.DirectorySeparatorChar;
            }

            using (var arc = ZipFile.OpenRead(from))
            {
                int ind = 0;
                // Count() gives the total for progress; ind is 1-based, so the last entry reports
                // count of count.
                int count = arc.Entries.Count();
                foreach (var entry in arc.Entries)
                {
                    ind++;

                    //展開先ファイルパス
                    var to_file = Path.GetFullPath(Path.Combine(to_dir, entry.FullName));
                    // An entry whose normalized path leaves to_dir, such as ..\..\x.exe, stops
                    // extraction with an IOException; files already written before it stay in
                    // place.
                    if (!to_file.StartsWith(base_dir, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"展開先の外を指すエントリが含まれています: {entry.FullName}");
                    }

                    //通知
                    status?.Invoke(entry.FullName, ind, count);

                    // Directory entries such as "sub/" have an empty Name and only need the folder
                    // created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        //空のディレクトリ(ファイルを含まないディレクトリエントリの場合がある)
                        if (!Directory.Exists(to_file))
                        {
                            Directory.CreateDirectory(to_file);
                        }
                    }
                    else
                    {
                        //ファイル出力先に必要なディレクトリを作成
                        var to_dir_file = Path.GetDirectoryName(to_file);
                        // Archives need not list parent folders, so each file's folder is created
                        // first; an existing file at the target is then overwritten.
                        if (!Directory.Exists(to_dir_file))
                        {
                            Directory.CreateDirectory(to_dir_file);
                        }
                        //ファイル展開
                        entry.ExtractToFile(to_file, true);
                    }
                }
            }
        }



        /// <summary>
        /// 該当バージョンのバイナリファイルの存在チェック
        /// </summary>
        /// <param name="current_ver"></param>
        /// <returns></returns>
        private bool CheckFileExists(string current_ver)
        {
            // Same path that LaunchAsync starts; a missing version folder simply yields false.
            return System.IO.File.Exists(Path.Combine(Config.BinDir, current_ver, Config.BinName));
        }

        /// <summary>
        /// ディレクトリを削除
        /// </summary>
        /// <param name="targetDirectoryPath"></param>
        public static void DeleteDirectory(string targetDirectoryPath)
        {
            // A missing directory is a no-op, so repeated deletes of the same path are harmless.
            if (!Directory.Exists(targetDirectoryPath))
            {
                return;
            }

            //ファイルを削除
            string[] filePaths = Directory.GetFiles(targetDirectoryPath);
            foreach (string filePath in filePaths)
            {
                // Resetting attributes clears read-only, which would otherwise make File.Delete
                // throw.
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }

            //ディレクトリを削除
            string[] directoryPaths = Directory.GetDirectories(targetDirectoryPath);
            foreach (string directoryPath in directoryPaths)
            {
                DeleteDirectory(directoryPath);
            }

            // Files and subfolders were removed depth-first above, so the non-recursive delete
            // finds the folder empty.
            Directory.Delete(targetDirectoryPath, false);
        }

        /// <summary>
        /// ロック確認
        /// </summary>
        /// <param name="targetDirectoryPath"></param>
        /// <param name="lockedFiles"></param>
        public static void CheckLockFiles(string targetDirectoryPath, ref List<Tuple<string, string>> lockedFiles)
        {
            if (!Directory.Exists(targetDirectoryPath))
            {
                return;
            }

            string[] filePaths = Directory.GetFiles(targetDirectoryPath);
            foreach (string filePath in filePaths)
            {
                //読み込みを全開放しているわけではないので、そのファイルを更新している可能性はある
                try
                {
                    // Opening for read and write with ReadWrite sharing fails if another process
                    // holds the file with incompatible sharing, or if access is denied. The path
                    // and exception message are collected, and the scan continues.
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        
                        fs.ReadByte();
                    }
                }catch(Exception e)
                {
                    lockedFiles.Add(new Tuple<string, string>(filePath, e.Message));
                }
            }

            string[] directoryPaths = Directory.GetDirectories(targetDirectoryPath);
            foreach (string directoryPath in directoryPaths)
            {
                // Results from all subfolders accumulate in the same caller-owned list.
                CheckLockFiles(directoryPath, ref lockedFiles);
            }
        }

        /// <summary>
        /// 任意バージョン以外を削除
        /// </summary>
        /// <param name="except"></param>
        private void RemoveVersion(IEnumerable<string> except)
        {
            try
            {
                // The folder list is built first; if BinDir is missing or unreadable, the outer
                // catch logs and returns.
                var list = new List<string>(System.IO.Directory.EnumerateDirectories(Config.BinDir));

                bool is_except = except != null && except.Any();

                //バージョン名のみでフィルタリング
                foreach (var item in list)
                {
                    // The last path segment is the version name, so ...\bin\1.2.0 gives 1.2.0,
                    // matched exactly against except.
                    var ver = item.Substring(item.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                    if (is_except && !except.Contains(ver))
                    {
                        logger.LogInfo($"remove bin: path={item}");
                        try
                        {
                            var lockeds = new List<Tuple<string, string>>();
                            CheckLockFiles(item, ref lockeds);
                            // A folder with any locked file is skipped entirely, so a version
                            // whose files are still held open is not partly deleted.
                            if (lockeds.Any())
                            {
                                foreach (var l in lockeds)
                                {
                                    logger.LogDebug($"locked: path={l.Item1} message={l.Item2}");
                                }

                                continue;
                            }
                            DeleteDirectory(item);
                            logger.LogInfo($"remove bin finished: path={item}");
                        }
                        catch (Exception e)
                        {
                            // A failure in one folder is logged, and the loop continues with the
                            // next folder.
                            logger.LogError(e, $"remove bin failed: path={item}");
                            //特に何もしない
                        }

                    }
                }
            }catch(Exception e)
            {
                logger.LogError(e, $"例外(続行)");
                //特に何もしない
            }
        }

    }
}
