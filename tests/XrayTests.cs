using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DorveFen.Services;
using DorveFen.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace DorveFen.Tests
{
    public class XrayTests
    {
        /// <summary>
        /// ConnectAsync's path: the node from the API stand-in, its config, the core, then a page on
        /// this machine fetched through the core's proxy port and the VLESS server stand-in.
        /// </summary>
        [Fact]
        public async Task Connect_ReachesPageThroughProxy_AndStopClosesIt()
        {
            // Port 0 lets the system pick a free port, and page.Urls reports the actual one after
            // StartAsync. The Warning log level keeps test output quiet.
            var page = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            page.MapGet("/", () => "云桥测试页");
            await page.StartAsync();
            using var vlessServer = Process.Start("v2ray", new[] { "-c", Path.Combine(AppContext.BaseDirectory, "vless-server.json") });
            var manager = new XrayProcessManager();
            var unexpected = false;
            manager.UnexpectedExit += _ => unexpected = true;
            try
            {
                var (client, deviceId) = StandIns.NewDevice();
                ApiServer.SetPaid(deviceId, DateTime.Now.AddDays(30));
                var node = (await client.GetNodeAsync()).Data!;

                manager.Start(XrayConfigBuilder.BuildVlessConfig(node.Node));

                // This literal port must match XrayConfigBuilder.HttpProxyPort.
                using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:10809") });
                string body = "";
                // The core needs time to open its port. This tries up to 50 times, 100 ms apart
                // (about 5 seconds), and retries only on HttpRequestException.
                for (var i = 0; i < 50 && body == ""; i++)
                {
                    try
                    {
                        body = await http.GetStringAsync(page.Urls.First());
                    }
                    catch (HttpRequestException)
                    {
                        await Task.Delay(100);
                    }
                }
                Assert.Equal("云桥测试页", body);
            }
            finally
            {
                // Cleanup runs in finally, so no process outlives a failed assertion.
                manager.Stop();
                vlessServer.Kill();
                await page.StopAsync();
            }
            // Once Stop returns, nothing may still listen on the proxy port, so the connection is
            // refused.
            await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync("127.0.0.1", 10809));
            // A deliberate Stop must not be reported as UnexpectedExit.
            Assert.False(unexpected);
        }

        [Fact]
        public async Task CoreThatExitsOnItsOwn_RaisesUnexpectedExit()
        {
            var manager = new XrayProcessManager();
            var reason = new TaskCompletionSource<string>();
            manager.UnexpectedExit += r => reason.TrySetResult(r);

            // An unknown inbound protocol makes the core exit by itself. The reported reason must
            // carry both the exit code and the core's own error text.
            manager.Start("{\"inbounds\": [{\"port\": 10809, \"protocol\": \"no-such-protocol\"}]}");

            var text = await reason.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("退出码", text);
            Assert.Contains("no-such-protocol", text);
            // Stop is called after the core has already exited, and it must not throw.
            manager.Stop();
        }

        [Fact]
        public void TlsLink_CarriesSniAndFlow_AndNetworkDefaultsToTcp()
        {
            var config = JsonNode.Parse(XrayConfigBuilder.BuildVlessConfig(
                "vless://uuid-1@node.example:443?security=tls&sni=cdn.example&flow=xtls-rprx-vision#节点"))!;

            var inbound = config["inbounds"]![0]!;
            var outbound = config["outbounds"]![0]!;
            var server = outbound["settings"]!["vnext"]![0]!;
            Assert.Equal("http", (string?)inbound["protocol"]);
            Assert.Equal(10809, (int?)inbound["port"]);
            Assert.Equal("node.example", (string?)server["address"]);
            Assert.Equal(443, (int?)server["port"]);
            Assert.Equal("uuid-1", (string?)server["users"]![0]!["id"]);
            Assert.Equal("xtls-rprx-vision", (string?)server["users"]![0]!["flow"]);
            // The link has no type parameter, so network falls back to tcp.
            Assert.Equal("tcp", (string?)outbound["streamSettings"]!["network"]);
            Assert.Equal("cdn.example", (string?)outbound["streamSettings"]!["tlsSettings"]!["serverName"]);
        }

        [Fact]
        public void NonVlessLink_Throws()
        {
            // Only the scheme prefix decides rejection, and nothing after it is parsed.
            Assert.Throws<FormatException>(() => XrayConfigBuilder.BuildVlessConfig("vmess://eyJhZGQiOiIxIn0="));
        }
    }
}
