/*
 * Binds one ProxyConfig to the window and lets the user save, test or delete it through
 * NetworkSettingService. The constructor uses the stored config from the service if there is one,
 * or else builds a new one from the system proxy, and sets it as DataContext. Each button handler
 * reads that same object back by casting DataContext, so the constructor must have run first.
 */
using welrilin.common.services;
using calbelor.common.WebClientExtensions;
using System;
using System.Net;
using System.Windows;

namespace welrilin.NetworkSetting
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            this.InitializeComponent();
            WebClientExtensions.UpdateSecuritySetting();
            var proxy_cfg = NetworkSettingService.LoadProxyConfig();
            if (proxy_cfg == null)
            {
                // 無ければデフォルトを設定
                var proxy = WebRequest.GetSystemWebProxy();
                var uri = new Uri("https://distro.example/client-app/install.htm");
                // GetProxy returns the target URI itself when the system sends the request
                // directly, so an unchanged URI means there is no system proxy and the new config
                // is left empty.
                var root = proxy.GetProxy(uri);
                var conf = new ProxyConfig();
                if (!root.Equals(uri))
                {
                    // システムから取れた
                    conf.Address = root.Host;
                    // Only host and port are copied, so a system proxy on port 8080 gives Port
                    // 8080 with its host name as Address, and no credentials.
                    conf.Port = root.Port;
                }
                this.DataContext = conf;
            }
            else
            {
                this.DataContext = proxy_cfg;
            }
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            var proxy = (ProxyConfig)this.DataContext;
            // An empty address is still saved once the user confirms it, which means the Internet
            // Options proxy is used.
            if (string.IsNullOrWhiteSpace(proxy.Address))
            {
                if (MessageBox.Show("アドレスが設定されていません。インターネットオプションの設定を使用します。\n（プロキシの認証が必要な場合、ここでアドレスも入力する必要があります。）", "確認", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return;
                }
            }
            else if (proxy.Port == null)
            {
                MessageBox.Show("ポート番号を設定してください。", "確認", MessageBoxButton.OK);
                return;
            }
            var sts = NetworkSettingService.Save(proxy);
            MessageBox.Show(sts ? "設定を適用しました。" : "設定が保存できませんでした。");

            // Assigning the same instance again would not refresh the bindings, so clearing
            // DataContext first makes them read every field anew.
            this.DataContext = null; // リフレッシュのために
            this.DataContext = proxy;
        }

        private void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            var proxy = (ProxyConfig)this.DataContext;
            // The client is disposed on every path: here on cancel, and in the finally block
            // otherwise.
            var client = new WebClient();
            if (string.IsNullOrWhiteSpace(proxy.Address))
            {
                var confirm = MessageBox.Show("アドレスが設定されていません。インターネットオプションのプロキシ設定を使用しますか？", "", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes)
                {
                    client.Dispose();
                    return;
                }
                // With no address, the system proxy is used together with the user name and
                // password typed into the form.
                client.Proxy = WebRequest.GetSystemWebProxy();
                var credential = new NetworkCredential(proxy.UserName, proxy.Password);
                client.Proxy.Credentials = credential;
            }
            else
            {
                //proxyのアドレス、ポートのみ設定
                client.Proxy = proxy.CreateProxy();
            }

            try
            {
                // Only WebException is caught, so any other exception from the download leaves
                // this handler.
                client.DownloadString("https://appproxy.example/welrilin-api/api/selfCheckRun/default");
                MessageBox.Show("通信成功");
            }
            catch (WebException)
            {
                MessageBox.Show("サーバに接続できませんでした。", "失敗", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                client.Dispose();
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {

            var msg = "保存されているプロキシ設定を削除します。";
            var cap = "削除の確認";
            if (MessageBox.Show(msg, cap, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
            {
                return;
            }
            // The bound config is left as it is, so the fields keep showing the deleted values.
            NetworkSettingService.Remove();
        }
    }
}
