/*
 * Tests NetworkSettingService's saved proxy settings and its connectivity check against local
 * listeners: a TestServer for a direct hit, a released port for a network error, and a minimal
 * fake proxy that always demands authentication. The service keeps loaded settings in static state
 * and installs proxies into WebRequest.DefaultWebProxy. Each test instance therefore clears both
 * on construction and restores the system proxy on disposal, and parallel runs are disabled
 * assembly-wide for the same reason.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using calbelor.common.ObjectExtensions;
using welrilin.common.services;
using Xunit;
using Status = welrilin.common.services.NetworkSettingService.CheckProxyStatus;

namespace welrilin.tests
{
    public class NetworkSettingTests : IDisposable
    {
        /// <summary>
        /// Captured when xUnit constructs the class for a test, before the test changes anything,
        /// so Dispose can put it back.
        /// </summary>
        private readonly IWebProxy systemProxy = WebRequest.DefaultWebProxy;

        public NetworkSettingTests() => Reset();

        public void Dispose()
        {
            Reset();
            WebRequest.DefaultWebProxy = systemProxy;
        }

        // the service caches the settings it has loaded in a static field
        private static void Reset()
        {
            NetworkSettingService.Remove();
            // Nulls the private static ProxyConfig through reflection so no test sees settings
            // cached by an earlier one; if the field is renamed, GetField returns null and this
            // line throws.
            typeof(NetworkSettingService).GetField("ProxyConfig", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// A proxy on 127.0.0.1 that answers every request with 407.
        /// </summary>
        private static TcpListener StartProxy407()
        {
            // Port 0 lets the OS pick a free port, which the caller reads back from LocalEndpoint.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    // Once proxy.Stop() is called the accept throws and the loop ends.
                    try { c = await l.AcceptTcpClientAsync(); } catch { return; }
                    using (c)
                    {
                        var s = c.GetStream();
                        var buf = new byte[8192];
                        var head = "";
                        // Reads until the blank line that ends the request headers, or until the
                        // client closes; the request itself is otherwise ignored.
                        while (!head.Contains("\r\n\r\n"))
                        {
                            var n = s.Read(buf, 0, buf.Length);
                            if (n <= 0) break;
                            head += Encoding.ASCII.GetString(buf, 0, n);
                        }
                        // Every request gets the same 407 with a Basic challenge, and Connection:
                        // close matches disposing the client right after writing.
                        var resp = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        s.Write(resp, 0, resp.Length);
                    }
                }
            });
            return l;
        }

        [Fact]
        public void ProxySettings_SaveLoadCopyRemove()
        {
            var cfg = new ProxyConfig { Address = "127.0.0.1", Port = 8080, UserName = "u", Password = "p" };
            Assert.True(NetworkSettingService.Save(cfg));
            Assert.Equal(cfg.ToJSONString(), NetworkSettingService.LoadProxyConfig().ToJSONString());
            // Saving alone does not make a config current; it becomes current only once
            // InitDefaultProxy applies it.
            Assert.Null(NetworkSettingService.GetCurrentProxyConfig());

            var target = new Uri("http://update.example/");
            NetworkSettingService.InitDefaultProxy(target);
            Assert.Equal(new Uri("http://127.0.0.1:8080/"), WebRequest.DefaultWebProxy.GetProxy(target));
            Assert.Equal("u", WebRequest.DefaultWebProxy.Credentials.GetCredential(target, "Basic").UserName);

            var current = NetworkSettingService.GetCurrentProxyConfig();
            Assert.Equal(cfg.ToJSONString(), current.ToJSONString());
            // Changing the returned object leaves the service's own value untouched, so callers
            // get a copy rather than the live config.
            current.Port = 1;
            Assert.Equal(8080, NetworkSettingService.GetCurrentProxyConfig().Port);

            NetworkSettingService.Remove();
            Assert.Null(NetworkSettingService.LoadProxyConfig());
        }

        [Fact]
        public void ProxyCheck_OkNetworkErrorAndProxyAuth()
        {
            using (var server = new TestServer(ctx => TestServer.Write(ctx, "ok")))
            {
                Assert.Equal(Status.OK, NetworkSettingService.CheckAndConfigureProxyAuth(server.Url).Status);
            }
            // FreePort releases the port before returning, so nothing listens there and the
            // connection is refused.
            var closed = $"http://127.0.0.1:{TestServer.FreePort()}/";
            Assert.Equal(Status.NETWORK_ERROR, NetworkSettingService.CheckAndConfigureProxyAuth(closed).Status);

            var proxy = StartProxy407();
            try
            {
                NetworkSettingService.Save(new ProxyConfig { Address = "127.0.0.1", Port = ((IPEndPoint)proxy.LocalEndpoint).Port });
                // With the saved proxy in place the request reaches the fake proxy, whose 407 is
                // reported as PROXY_AUTH_ERROR rather than a network error.
                var result = NetworkSettingService.CheckAndConfigureProxyAuth("http://update.example/");
                Assert.Equal(Status.PROXY_AUTH_ERROR, result.Status);
            }
            finally
            {
                proxy.Stop();
            }
        }

        [Fact]
        public void ProxyCheck_SetsAsideAFailingSavedProxy()
        {
            // Both the proxy port and the target port are released free ports, so the request
            // fails whether or not it goes through the proxy.
            var proxyPort = TestServer.FreePort();
            NetworkSettingService.Save(new ProxyConfig { Address = "127.0.0.1", Port = proxyPort });
            var target = new Uri($"http://127.0.0.1:{TestServer.FreePort()}/");

            var result = NetworkSettingService.CheckAndConfigureProxyAuth(target.ToString());

            Assert.Equal(Status.NETWORK_ERROR, result.Status);
            // After the failure the saved proxy is set aside: the current config is no longer
            // force-enabled and the default proxy no longer routes through that port.
            Assert.False(NetworkSettingService.GetCurrentProxyConfig().IsForceEnabled);
            Assert.NotEqual(new Uri($"http://127.0.0.1:{proxyPort}/"), WebRequest.DefaultWebProxy?.GetProxy(new Uri("http://update.example/")));
        }
    }
}
