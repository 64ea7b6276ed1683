/*
 * A WebClient subclass that configures every request it creates. It requests gzip, decompresses
 * responses automatically, and takes timeouts, keep-alive, connection pool limits and the user
 * agent from its properties. The settings are read inside GetWebRequest, so changes take effect on
 * the next request.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace calbelor.common.WebClientExtensions
{
    public class GZipWebClient
       : WebClient
    {
        public bool SkipTLSCertCheck { get; set;}
        public string UserAgent { get; set;}
        public Action<string> WarnLogger { get; set; }
        /// <summary>
        /// The value is in milliseconds, so 600000 is ten minutes; it is used both for the whole
        /// request and for each read or write.
        /// </summary>
        public int RequestTimeout{ get; set; } = 600000;
        public int ConnectionLeaseTimeout { get; set;} = 600000;
        public int ConnectionLimit { get; set; } = 64;
        public bool KeepAlive { get; set; } = true;
        private readonly int TCP_KEEPALIVE_TIME = 10000;
        private readonly int TCP_KEEPALIVE_INTERVAL = 1000;

        public GZipWebClient()
        {
            Init();
        }

        void Init()
        {
            // 下記対応しないとgzipのリクエストに対応しない(zipSurvey利用)
            Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
        }


        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // This applies to any request type; the settings below apply only to HTTP ones.
            request.Timeout = RequestTimeout;
            var httpRequest = request as HttpWebRequest;
            if ( httpRequest != null )
            {
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                httpRequest.ReadWriteTimeout = RequestTimeout;
                httpRequest.KeepAlive = KeepAlive;

                // POST時はSendChunkedで送出する
                if ( httpRequest.Method == "POST" )
                {
                    // Chunked transfer lets a POST body go out without a Content-Length known in
                    // advance.
                    httpRequest.SendChunked = true;
                }
                // ConnectionPoolの設定（Limitと保持時間のみ）
                httpRequest.ServicePoint.ConnectionLeaseTimeout = ConnectionLeaseTimeout;
                // A ServicePoint is shared by requests to the same host, so these pool and
                // keep-alive values also affect other requests reaching it. TCP keep-alive probes
                // start after 10000 ms idle and repeat every 1000 ms.
                httpRequest.ServicePoint.ConnectionLimit = ConnectionLimit;
                httpRequest.ServicePoint.SetTcpKeepAlive(true, TCP_KEEPALIVE_TIME, TCP_KEEPALIVE_INTERVAL);

                // user-agent
                if (UserAgent!=null)
                {
                    httpRequest.UserAgent = UserAgent;
                }

                httpRequest.ServerCertificateValidationCallback
                    += MyCertificateValidationCallback;

            }

            return request;
        }

        private bool MyCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Any policy error is logged through WarnLogger with the certificate text; with no
            // errors the certificate is accepted.
            if ( sslPolicyErrors != SslPolicyErrors.None )
            {
                WarnLogger?.Invoke(
                    $"証明書検証エラー: error={sslPolicyErrors} cert=\n{certificate}");
                // NGでもTRUE返すと受け取る(危険だと思うけど)
                if ( SkipTLSCertCheck )
                {
                    return true;
                }
                return false;
            }
            return true;
        }
    }
}
