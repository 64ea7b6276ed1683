/*
 * Changes process-wide networking settings through ServicePointManager and
 * WebRequest.DefaultWebProxy, and provides helpers that pull the HTTP status and body out of a
 * WebException. Because these settings are static, each call affects the whole process rather than
 * one client.
 */
using System;
using System.Net;

using calbelor.common.DateTimeExtensions;
using System.Diagnostics;

namespace calbelor.common.WebClientExtensions
{
    public static class WebClientExtensions
    {
        // TCP_USE_ALIVE設定（http送受信タイムアウトとは別）
        private static readonly int TCP_KEEPALIVE_TIME = 10000;
        private static readonly int TCP_KEEPALIVE_INTERVAL = 1000;

        // default connection limit utility
        public static int GetConnectionLimit()
        {
            return ServicePointManager.DefaultConnectionLimit;
        }

        /// <summary>
        /// Returns the previous limit so a caller can restore it; for example, with a limit of 2,
        /// SetConnectionLimit(10) returns 2. Values below 1 throw and leave the limit unchanged.
        /// </summary>
        public static int SetConnectionLimit(int newLimit)
        {
            // minus or 0 not allowed
            if (newLimit<1)
            {
                throw new ArgumentOutOfRangeException(
                    $"Invalid Connection Limit: {newLimit}");
            }

            int prev = ServicePointManager.DefaultConnectionLimit;
            ServicePointManager.DefaultConnectionLimit = newLimit;
            return prev;
        }

        // 標準の設定を突っ込む
        public static void UpdateSecuritySetting()
        {
            // TLSを有効にする設定
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // SendData高速化のための設定
            ServicePointManager.UseNagleAlgorithm = true;
            // きちんとDNS問い合わせするようにする
            // (Monoではこの設定が未実装で例外になるため飛ばす)
            if (Type.GetType("Mono.Runtime") == null)
            {
                // The SecurityProtocol assignment above replaces any earlier value instead of
                // adding to it, so only the listed protocols remain enabled.
                ServicePointManager.EnableDnsRoundRobin = true;
            }
            // DNS情報をバックグラウンドで3秒毎に再取得する   
            ServicePointManager.DnsRefreshTimeout = 3000;
            // TCPのKEEP-ALIVE設定(定数不明なので固定)
            ServicePointManager.SetTcpKeepAlive(true, TCP_KEEPALIVE_TIME, TCP_KEEPALIVE_INTERVAL);
        }

        // デフォルトのProxy情報
        // useSystemDefault TRUEならシステム設定利用 FALSEなら上書き
        // proxy useSystemDefault=FALSEで利用する
        // checkUri   useSystemDefault=TRUEの場合接続先を意味する
        //            指定すれば該当URIのデフォルトプロキシを利用する（checkUri=nullならDefault）
        // strictだと疎通できないこともあるので初期化時はnullでテストすること
        public static IWebProxy SetDefaultProxy(
            bool useSystemDefault,
            IWebProxy proxy,
            Uri checkUri)
        {
            // Null here means direct connections. It results when the system proxy bypasses
            // checkUri, or when null is passed as proxy with useSystemDefault false.
            IWebProxy useproxy;
            if ( useSystemDefault )
            {
                useproxy = WebRequest.GetSystemWebProxy();
                // 該当URLはバイパスかどうかチェック
                if ( checkUri != null )
                {
                    bool isBp = useproxy.IsBypassed(checkUri);
                    if ( isBp )
                    {
                        // バイパスされているならnull
                        useproxy = null;
                    }
                }
            }
            else
            {
                useproxy = proxy;
            }

            // The chosen proxy becomes the default for every later WebRequest that does not set
            // its own, and it is returned so the caller can inspect it.
            WebRequest.DefaultWebProxy = useproxy;
            return useproxy;
        }

        // WebException処理
        public static HttpStatusCode? GetErrorStatus(this WebException ew)
        {
            // Response is null or not HTTP when the request failed before a response arrived, such
            // as on a timeout or a name resolution failure, and then null is returned.
            var hwr = ew.Response as HttpWebResponse;
            if ( hwr != null )
            {
                return hwr.StatusCode;
            }
            return null;
        }

        public static string GetErrorResponseAsString(
          this WebException ew)
        {
            var hwr = ew.Response as HttpWebResponse;
            if ( hwr != null )
            {
                // Reads the error body, which often holds the server's own message for 4xx and 5xx
                // statuses.
                return GetResponseAsString(hwr);
            }
            return null;
        }

        public static string GetResponseAsString(HttpWebResponse wr)
        {
            string ret = null;
            try
            {
                // StreamReader decodes as UTF-8 unless the body starts with a byte order mark; the
                // charset in Content-Type is not consulted. A read error is traced and yields
                // null, as does a missing stream.
                using ( var s = wr.GetResponseStream() )
                {
                    if ( s != null )
                    {
                        using ( var sr = new System.IO.StreamReader(s) )
                        {
                            ret = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch ( Exception e)
            {
                Trace.TraceError($"{DateTime.Now.ToInvariantCultureString("yyyy-MM-dd HH:mm:ss")} GetResponseAsString: {e.Message}");
            }
            return ret;
        }
    }


}
