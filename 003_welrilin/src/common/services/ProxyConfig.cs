/*
 * Holds saved proxy settings and turns them into a WebProxy only when IsForceEnabled is true,
 * Address is not blank and Port is set. Credentials are attached only when UserName is not empty.
 */
using System.Net;

namespace welrilin.common.services
{
    /// <summary>
    /// 保存するプロキシ設定
    /// </summary>
    public class ProxyConfig
    {
        public string Address { get; set; }
        public int? Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// falseにすると保存済みの設定を使わない(接続できない設定の一時解除用)
        /// </summary>
        public bool IsForceEnabled { get; set; } = true;

        /// <summary>
        /// 保存済みのプロキシ設定を使用中か
        /// </summary>
        public bool IsUsing => IsForceEnabled && !string.IsNullOrWhiteSpace(Address) && Port != null;

        /// <summary>
        /// 設定からプロキシを作成する(使用中でなければnull)
        /// </summary>
        public WebProxy CreateProxy()
        {
            if (!IsUsing) return null;
            // IsUsing has already checked Port, so Port.Value cannot throw here.
            var proxy = new WebProxy(Address, Port.Value);
            if (!string.IsNullOrEmpty(UserName))
            {
                proxy.Credentials = new NetworkCredential(UserName, Password);
            }
            return proxy;
        }
    }
}
