/*
 * Downloads a URL as a string or into a local file, retrying failures. Each call builds a new
 * GZipWebClient with caching disabled. Each download is wrapped in a Polly policy that waits
 * RETRY_WAIT_MILLIS between tries and allows RETRY_COUNT retries, which is up to 11 attempts with
 * about 30 seconds of waiting in total. HandleWebExceptionFunc decides which exceptions are
 * retried, and OnRetryAsyncFunc logs each retry. An exception reaches the caller when retries run
 * out or when the filter returns false.
 */
using calbelor.common.WebClientExtensions;
using Polly;
using System;
using System.Net;
using System.Threading.Tasks;

namespace welrilin.launcher.Services
{
    /// <summary>
    /// HTTPのGet通信サービス
    /// </summary>
    public class MyHttpGetService
    {
        private readonly IMyLoggerService logger;

        /// <summary>
        /// リトライ回数
        /// </summary>
        private readonly int RETRY_COUNT = 10;

        /// <summary>
        /// リトライ間隔(ミリ秒)
        /// </summary>
        private readonly int RETRY_WAIT_MILLIS = 3000;


        /// <summary>
        /// クラスを初期化
        /// </summary>
        /// <param name="logger"></param>
        public MyHttpGetService(IMyLoggerService logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// 文字列としてGETする(ステータスなし)
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public async Task<string> GetAsStringAsync(string url)
        {
            logger.LogInfo($"GetAsString: url={url}");
            using (var wc = GetWebClient())
            {
                // The policy is built per call. The onRetry delegate runs before each wait, and
                // Task.Delay(1) just gives the async lambda something to await.
                var polly = Policy.Handle<Exception>(HandleWebExceptionFunc)
                        .WaitAndRetryAsync(RETRY_COUNT, i => TimeSpan.FromMilliseconds(RETRY_WAIT_MILLIS),
                        async (ex, t) =>
                        {
                            OnRetryAsyncFunc(ex, t);
                            await Task.Delay(1).ConfigureAwait(false);
                        });

                // The same client serves every attempt and is disposed after the final one.
                return await polly.ExecuteAsync(() => wc.DownloadStringTaskAsync(url)).ConfigureAwait(false);
            }
        }

        public async Task GetAsFileAsync(string url, string local_path, Action<double, long, long> status)
        {
            logger.LogInfo($"GetAsFileAsync: url={url} local_path={local_path}");
            using (var wc = GetWebClient())
            {

                if (status != null)
                {
                    // The handler is attached once, so it keeps firing across retried attempts;
                    // the int ProgressPercentage is widened to double for the caller.
                    wc.DownloadProgressChanged += (s, e) => status(e.ProgressPercentage, e.BytesReceived, e.TotalBytesToReceive);
                }

                var polly = Policy.Handle<Exception>(HandleWebExceptionFunc)
                        .WaitAndRetryAsync(RETRY_COUNT, i => TimeSpan.FromMilliseconds(RETRY_WAIT_MILLIS),
                        async (ex, t) =>
                        {
                            OnRetryAsyncFunc(ex, t);
                            await Task.Delay(1).ConfigureAwait(false);
                        });

                // Each retry downloads to local_path again, replacing whatever an earlier attempt
                // wrote.
                await polly.ExecuteAsync(() => wc.DownloadFileTaskAsync(url, local_path)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returning true means retry. HTTP errors are retried only for 403, 404, 500, 502, 503 and
        /// 504, so 400 or 401 fail on the first attempt. Every other WebException status, including
        /// unlisted ones such as RequestCanceled, is retried, and so is every non-web exception.
        /// </summary>
        private readonly Func<Exception, bool> HandleWebExceptionFunc = ex =>
        {
            if (ex is WebException wex)
            {
                switch (wex.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        {
                            var st = wex.GetErrorStatus().Value; //statusは必ずある
                            switch (st)
                            {
                                case HttpStatusCode.Forbidden:
                                case HttpStatusCode.NotFound:
                                case HttpStatusCode.InternalServerError:
                                case HttpStatusCode.BadGateway:
                                case HttpStatusCode.ServiceUnavailable:
                                case HttpStatusCode.GatewayTimeout:
                                    return true;
                                default:
                                    return false;
                            }
                        }


                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.PipelineFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.SecureChannelFailure:
                    case WebExceptionStatus.KeepAliveFailure:
                    case WebExceptionStatus.Pending:
                    case WebExceptionStatus.Timeout:
                        return true;
                    default:
                        {
                            //不明なタイプは安全側でリトライしておく
                            return true;
                        }
                }
            }
            else
            {
                return true;
            }
        };

        /// <summary>
        /// WebClient生成
        /// </summary>
        /// <returns></returns>
        private WebClient GetWebClient()
        {
            // NoCacheNoStore sends each request to the server instead of answering it from a
            // cache; the client's warnings go to the logger at warn level.
            return new GZipWebClient
            {
                CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore),
                SkipTLSCertCheck = false,
                WarnLogger = s =>
                {
                    logger.LogWarn(s);
                },
                UserAgent = "EP2Launcher"
            };
        }

        /// <summary>
        /// リトライ時の関数
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="t"></param>
        public void OnRetryAsyncFunc(Exception ex, TimeSpan t)
        {
            // Chooses a log level for each retry. Protocol errors log at debug level with the
            // numeric status and the response body, such as "HTTP 503". Cancellation, other
            // transport failures and non-web exceptions log as warnings.
            if (ex is WebException wex)
            {
                switch (wex.Status)
                {
                    case WebExceptionStatus.RequestCanceled: //リトライ見込み無しなのでWarnで出す
                        logger.LogWarn($"問い合わせがキャンセルされました");
                        break;
                    case WebExceptionStatus.ProtocolError:
                        {
                            var st = wex.GetErrorStatus().Value; //statusは必ずある
                            var body = wex.GetErrorResponseAsString();
                            logger.LogDebug($"問い合わせエラー(HTTP {(int)st}): {wex.Status} {body}");
                        }
                        break;
                    default:
                        {
                            logger.LogWarn($"問い合わせエラー: {wex.Status}");
                        }
                        break;
                }


            }
            else
            {
                logger.LogWarn($"問い合わせエラー: " + ex.ToString());
            }
        }
    }
}
