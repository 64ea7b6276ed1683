/*
 * Runs the launcher window. It allows one instance per binary name and wires a logger whose
 * messages are also kept in memory. On load it checks network and proxy, compares the installed
 * version with the server's, and decides whether to start the app before or after updating, from
 * the server version's suffix and, for important releases, a prompt. The window cannot be closed
 * until that sequence ends, and on failure the kept log is offered as text for support.
 */
namespace welrilin.launcher
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows;

    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly string MSGBOX_TITLE = "Enterprise";

        private readonly welrilin.launcher.Services.IMyLoggerService logger_base;

        private readonly welrilin.launcher.Services.IMyLoggerService logger;

        private readonly welrilin.launcher.Services.LaunchService service;
        private readonly welrilin.launcher.Dtos.CurrentLaunchConfig config;
        private readonly welrilin.launcher.Services.MyHttpGetService http_service;

        /// <summary>
        /// Each message sent through the tap logger, with its time, kept so the failure handler can
        /// print them all.
        /// </summary>
        private readonly List<Tuple<DateTime, string>> logs;

        private System.Threading.Mutex mutex;
        /// <summary>
        /// Set only in the finally block of Window_Loaded; until then Window_Closing cancels every
        /// close request.
        /// </summary>
        private bool can_close;

        public MainWindow()
        {
            // The mutex name includes the binary name; when no mutex comes back the process exits
            // with code 1 before any UI is built.
            mutex = calbelor.common.AppUtils.AppUtils.IsSingleRun("ELLAFEN.Launcher." + LaunchConfig.BIN_NAME, 30, 500, false);
            if (mutex == null)
            {
                System.Environment.Exit(1);
            }

            InitializeComponent();

            logs = new List<Tuple<DateTime, string>>();

            //logger service
            logger_base = new welrilin.launcher.Services.MyLoggerService(
                        LaunchConfig.LOG_PATH,
                        LaunchConfig.LOGSERVER_URL,
                        System.IO.Path.GetFileName(System.Windows.Forms.Application.ExecutablePath),
                        LaunchConfig.RELEASE_TYPE,
                        LaunchConfig.U_VERSION
                        );
            // Wraps the base logger so each message also lands in logs; the lock guards adds from
            // callbacks on other threads.
            logger = new welrilin.launcher.Services.MyLoggerTapService(logger_base, msg => { lock (logs) logs.Add(new Tuple<DateTime, string>(DateTime.Now, msg)); });

            //http service
            http_service = new Services.MyHttpGetService(logger);

            //config
            config = new Dtos.CurrentLaunchConfig()
            {
                AppBaseDir = LaunchConfig.APP_BASE_DIR,
                AppDir = System.IO.Path.Combine(LaunchConfig.APP_BASE_DIR, LaunchConfig.APP_DIR_NAME),
                BinDir = System.IO.Path.Combine(LaunchConfig.APP_BASE_DIR, LaunchConfig.APP_DIR_NAME, LaunchConfig.BIN_DIR_NAME),
                BinName = LaunchConfig.BIN_NAME,
                VersionFile = System.IO.Path.Combine(LaunchConfig.APP_BASE_DIR, LaunchConfig.APP_DIR_NAME, LaunchConfig.VERSION_FILE_NAME),
                UpdateUrl = LaunchConfig.UPDATE_URL,

                UpdateMode = Dtos.CurrentLaunchConfig.UpdateModeEnum.NORMAL,
                
            };

            //launcher service
            service = new Services.LaunchService(logger, config, http_service);
        }

        /// <summary>
        /// Being async void, an uncaught exception would escape to the dispatcher, so the whole
        /// sequence sits in one try whose finally always closes the window.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                //check proxy
                var c = welrilin.common.services.NetworkSettingService.CheckAndConfigureProxyAuth(this.config.UpdateUrl);
                // Both failure statuses end the process with code 255; any other status falls
                // through and startup continues.
                switch (c.Status)
                {
                    case welrilin.common.services.NetworkSettingService.CheckProxyStatus.NETWORK_ERROR:
                        MessageBox.Show("サーバへ接続できませんでした。ネットワーク接続を確認して下さい。\nアプリケーションを終了します。\n", MSGBOX_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                        System.Environment.Exit(255);
                        break;
                    case welrilin.common.services.NetworkSettingService.CheckProxyStatus.PROXY_AUTH_ERROR:
                        MessageBox.Show("プロキシ認証が必要です。設定用プログラムを起動します。", MSGBOX_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                        welrilin.common.services.NetworkSettingService.StartUpNetworkSettingApp();
                        System.Environment.Exit(255);
                        break;
                }

                // Started without awaiting so the server check overlaps reading the installed
                // version; it is awaited after the start is logged.
                var upd_ver_task = service.CheckUpdateAsync();

                var current_ver = await service.GetCurrentVersionAsync();

                bool launched = false;

                var args = new List<string>();
                bool first = true;
                // Skips the first entry, the executable path, and keeps the rest to forward to the
                // launched app.
                foreach (var a in System.Environment.GetCommandLineArgs())
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        args.Add(a);
                    }
                }

                logger.LogInfo("アプリ起動開始 ver=" + (current_ver ?? "未インストール"));
                var upd_ver = await upd_ver_task;
                if (upd_ver != null)
                {
                    // Critical is tested first: a server version 2.0.1_c upper-cases to 2.0.1_C
                    // and sets CRITICAL, 2.0.1_i sets IMPORTANT, and any other ending leaves
                    // NORMAL.
                    var upd_ver_uc = upd_ver.ToUpper();
                    if (upd_ver_uc.EndsWith(Dtos.CurrentLaunchConfig.CRITICAL_VER_POSTFIX))
                    {
                        logger.LogInfo("緊急リリース情報受信 ver=" + upd_ver);
                        config.UpdateMode = Dtos.CurrentLaunchConfig.UpdateModeEnum.CRITICAL;
                    }
                    else if (upd_ver_uc.EndsWith(Dtos.CurrentLaunchConfig.IMPORTANT_VER_POSTFIX))
                    {
                        logger.LogInfo("重要リリース情報受信 ver=" + upd_ver);
                        config.UpdateMode = Dtos.CurrentLaunchConfig.UpdateModeEnum.IMPORTANT;
                    }
                }

                bool is_background = true;
                // With nothing installed no prompt is shown and is_background stays true, so an
                // early launch is still tried; if it throws, it is logged and the window shown
                // while the update runs.
                if (current_ver == null)
                {
                    //do nothing
                }
                else
                {
                    switch (config.UpdateMode)
                    {
                        case Dtos.CurrentLaunchConfig.UpdateModeEnum.IMPORTANT:
                            {
                                Activate();
                                // Yes means update first and launch afterwards; No keeps the early
                                // launch with the update running behind it.
                                if (MessageBox.Show("重要な更新「" + upd_ver + "」が利用可能です。\n今すぐ更新を開始しますか？\n", MSGBOX_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    is_background = false;
                                }
                                logger.LogInfo("重要リリースの" + (is_background ? "Background" : "Foreground") + "更新 ver=" + upd_ver);
                                break;
                            }
                        case Dtos.CurrentLaunchConfig.UpdateModeEnum.CRITICAL:
                            {
                                // Critical releases are always installed before the app starts.
                                is_background = false;
                                break;
                            }
                        case Dtos.CurrentLaunchConfig.UpdateModeEnum.NORMAL:
                        default:
                            {
                                //do nothing
                                break;
                            }
                    }
                }
                if (is_background)
                {
                    try
                    {
                        // Setting launched here stops a second start after the update; Topmost is
                        // cleared so the app is not held behind the launcher.
                        var current = await service.GetCurrentVersionAsync();
                        this.Topmost = false;
                        await service.LaunchAsync(current, args.ToArray());
                        launched = true;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "事前起動に失敗");
                        // A failed early launch is not fatal: launched stays false, so the app
                        // gets another start after updating.
                        this.Visibility = Visibility.Visible;
                    }
                }

                // Begins the self-update check now and awaits it only at the very end, so it
                // overlaps the app update.
                var updateclickonce = welrilin.launcher.Services.ClickOnceService.UpdateClickOnce(logger);

                if (upd_ver != null)
                {
                    logger.LogInfo("アプリ更新開始 ver=" + upd_ver);

                    MsgTextBox.Text = "更新が見つかりました。更新作業中です...\n" + "現在のバージョン: " + (current_ver ?? "未インストール") + "\n" + "更新後バージョン: " + upd_ver;
                    // The progress callback may arrive on a worker thread, so the controls are set
                    // through Dispatcher.Invoke.
                    await service.UpdateAsync(upd_ver, (stat, taskname, statmsg) =>
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            this.ProgBar.Value = stat;
                            this.ProgMsgTextBox.Text = taskname + ": " + statmsg;
                        });
                    });
                }

                this.Dispatcher.Invoke(() => ProgBar.Value = 100);

                // Reached when the launch was held back for a foreground update or the early
                // launch failed; the version is read again so the newly installed one starts.
                if (!launched)
                {
                    var current = await service.GetCurrentVersionAsync();
                    this.Topmost = false;
                    await service.LaunchAsync(current, args.ToArray());
                }

                if (updateclickonce != null)
                    await updateclickonce;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "アプリ起動に失敗しました。");

                this.Topmost = true;
                this.Activate();
                // Kept log lines are printed one per line with the sortable "s" timestamp format,
                // yyyy-MM-ddTHH:mm:ss.
                if (MessageBox.Show("アプリ起動に失敗しました。サポート送信用テキストを表示しますか？", MSGBOX_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("以下の内容をすべてコピーし、サポートへのメール送信をお願いします。");
                    sb.Append(System.Environment.NewLine);
                    sb.Append("内容: welrilin.launcherエラー");
                    sb.Append(System.Environment.NewLine);
                    sb.Append(System.Environment.NewLine);

                    foreach (var l in logs)
                    {
                        sb.Append(l.Item1.ToString("s"));
                        sb.Append(": ");
                        sb.Append(l.Item2);
                        sb.Append(System.Environment.NewLine);
                    }

                    new TextBoxDialog(MSGBOX_TITLE, sb.ToString()).ShowDialog();
                }
            }
            finally
            {
                // Lets Window_Closing allow the close, which raises Window_Closed and releases the
                // mutex.
                this.can_close = true;
                Close();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Release comes before Close because the handle is unusable once closed.
            this.mutex?.ReleaseMutex();
            this.mutex?.Close();
            this.mutex = null;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!this.can_close)
                e.Cancel = true;
        }
    }
}
