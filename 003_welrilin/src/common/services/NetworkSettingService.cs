/*
 * Stores one ProxyConfig as JSON in a current-user registry value and uses it to set the default
 * proxy for checks. LoadProxyConfig reads the registry on every call. The static ProxyConfig field
 * is filled from it only while it is null, and that cache is what InitDefaultProxy and
 * GetCurrentProxyConfig use. Save and Remove write only to the registry and never touch the cache.
 * CheckAndConfigureProxyAuth runs a test download through CheckProxyAuth, which resets the default
 * proxy before each attempt. On a network error, if a stored config is in use, it clears
 * IsForceEnabled on the cache and tries once more.
 */
using calbelor.common;
using calbelor.common.ObjectExtensions;
using calbelor.common.WebClientExtensions;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Cache;

namespace welrilin.common.services
{
    public static class NetworkSettingService
    {
        private const string MainKey = @"Software\ObneLio\welrilin";
        private const string ProxyName = @"proxy";
        private static readonly RegistryEditor Editor = new RegistryEditor(Registry.CurrentUser);
        /// <summary>
        /// Cached config. It stays null until a registry read finds a value, and the code here
        /// never reloads it after that.
        /// </summary>
        private static ProxyConfig ProxyConfig;

        public static bool Save(ProxyConfig config)
        {
            string prox = JsonConvert.SerializeObject(config);
            Editor.SetString(MainKey, ProxyName, prox);
            return true;
        }
        public static void Remove()
        {
            Editor.Remove(MainKey, ProxyName);
        }
        public static ProxyConfig LoadProxyConfig()
        {
            string str = Editor.GetString(MainKey, ProxyName);
            // A missing value gives null, which the window treats as "build a default".
            if (str == null) return null;
            return JsonConvert.DeserializeObject<ProxyConfig>(str);
        }

        public static ProxyConfig GetCurrentProxyConfig()
        {
            var cfg = ProxyConfig;
            if (cfg == null) return null;
            // Hands out the result of SDClone rather than the cached instance.
            return cfg.SDClone<ProxyConfig>();
        }

        private static void LoadFromRegistry()
        {
            // Because of ??, the registry is read only while the cache is empty, and an empty
            // registry leaves it null for the next call.
            ProxyConfig = ProxyConfig ?? LoadProxyConfig();
        }
        public static void InitDefaultProxy(Uri checkUri)
        {
            LoadFromRegistry();

            var proxy = ProxyConfig?.CreateProxy();
            // The first argument is true exactly when no proxy could be built, because no config
            // is stored.
            WebClientExtensions.SetDefaultProxy(proxy == null, proxy, checkUri);
        }

        /// <summary>
        /// ネットワーク設定ツール（MainWindow）を別プロセスで起動する
        /// </summary>
        public static void StartUpNetworkSettingApp()
        {
            // Starts the file that the assembly containing this method was loaded from, as a
            // separate process.
            Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// URL指定で接続テストをし、接続エラーかつ保存済みのプロキシ設定を使用中の場合は
        /// プロキシの強制使用を解除して再チェックした結果を返す
        /// それ以外の場合は、そのままの結果を返す
        /// </summary>
        public static CheckProxyResult CheckAndConfigureProxyAuth(string checkUri)
        {
            // 今のセキュリティ設定をシステムから反映
            WebClientExtensions.UpdateSecuritySetting();

            var result = CheckProxyAuth(checkUri);
            // Only NETWORK_ERROR leads to a retry. OK and PROXY_AUTH_ERROR are returned unchanged.
            if (result.Status == CheckProxyStatus.NETWORK_ERROR)
            {
                // プロキシ設定を一旦解除して再チェック
                var cfg = LoadProxyConfig();
                // Uses a fresh registry read, not the cache, to decide whether a stored config is
                // active.
                if (cfg != null && cfg.IsUsing)
                {
                    // このままだとつながらないので解除して再チェック
                    ProxyConfig.IsForceEnabled = false;
                    // The retry calls InitDefaultProxy again, now with IsForceEnabled off, and its
                    // result is returned whether it succeeds or not.
                    return CheckProxyAuth(checkUri);
                }
            }
            return result;
        }
        private static CheckProxyResult CheckProxyAuth(string checkUri)
        {
            try
            {
                var uri = new Uri(checkUri);
                // Runs before every attempt, so each check uses the current state of the cached
                // config.
                InitDefaultProxy(uri);

                // これでつながらなければ、ネットワーク設定が間違っているか接続不可
                using (WebClient client = GetWebClient())
                {
                    client.DownloadString(uri);
                }
                return new CheckProxyResult(CheckProxyStatus.OK, "");
            }
            catch (WebException ex)
            {
                string texterr;
                // Reading the error body can throw too. The fallback text keeps the check
                // returning a result instead of failing.
                try
                {
                    texterr = ex.GetErrorResponseAsString();
                }
                catch (Exception e)
                {
                    texterr = $"エラー取得失敗: {e.Message}";
                }
                // A body of "x" becomes "\n\n---\nx" after the exception message, and a blank body
                // adds nothing.
                var exmes = string.IsNullOrWhiteSpace(texterr) ? "" : $"\n\n---\n{texterr}";
                // Only a protocol error with HTTP 407 counts as a proxy authentication error.
                // Every other WebException, including timeouts, becomes NETWORK_ERROR.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    var httpWebResponse = ex.Response as HttpWebResponse;
                    if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        return new CheckProxyResult(CheckProxyStatus.PROXY_AUTH_ERROR, ex.Message + exmes);
                    }
                }
                return new CheckProxyResult(CheckProxyStatus.NETWORK_ERROR, ex.Message + exmes);
            }
        }
        private static WebClient GetWebClient()
        {
            // NoCacheNoStore makes each check go out to the network instead of reading a cached
            // response.
            return new GZipWebClient
            {
                CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore),
                SkipTLSCertCheck = false,
                UserAgent = "EP2NetworkSetting",
                RequestTimeout = 30000,
            };
        }

        public enum CheckProxyStatus
        {
            OK,
            NETWORK_ERROR,
            PROXY_AUTH_ERROR,
        }
        /// <summary>
        /// Immutable result. Message is empty on OK and holds the exception text plus any response
        /// body on errors.
        /// </summary>
        public sealed class CheckProxyResult
        {
            public CheckProxyStatus Status { get; }
            public string Message { get; }
            public CheckProxyResult(CheckProxyStatus status, string message)
            {
                this.Status = status;
                this.Message = message;
            }
        }
    }
}
