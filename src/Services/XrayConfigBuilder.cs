using System;
using System.Text.Json.Nodes;
using System.Web;

namespace DorveFen.Services
{
    public static class XrayConfigBuilder
    {
        /// <summary>
        /// The local HTTP port that MainWindow points the system proxy at once the core runs.
        /// </summary>
        public const int HttpProxyPort = 10809;

        /// <summary>
        /// Turns the node's share link, vless://UUID@HOST:PORT?type=…&amp;security=…&amp;sni=…&amp;flow=…#name,
        /// into a config with one local HTTP inbound and one VLESS outbound to that node.
        /// </summary>
        public static string BuildVlessConfig(string link)
        {
            // The scheme check ignores case. A link that passes it but is not an absolute URI
            // makes new Uri throw UriFormatException instead of FormatException.
            if (!link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("节点不是 VLESS 链接: " + link);
            }
            var uri = new Uri(link);
            // A parameter missing from the link comes back as null, and the ?? defaults below rely
            // on that.
            var query = HttpUtility.ParseQueryString(uri.Query);

            var user = new JsonObject
            {
                ["id"] = Uri.UnescapeDataString(uri.UserInfo),
                ["encryption"] = "none"
            };
            // With an empty or missing flow the key is left out entirely rather than written as an
            // empty string.
            if (!string.IsNullOrEmpty(query["flow"]))
            {
                user["flow"] = query["flow"];
            }

            var security = query["security"] ?? "none";
            var stream = new JsonObject
            {
                ["network"] = query["type"] ?? "tcp",
                ["security"] = security
            };
            // This compares exactly and with case, so "TLS" gets no tlsSettings. Without sni the
            // server name falls back to the link's host.
            if (security == "tls")
            {
                stream["tlsSettings"] = new JsonObject { ["serverName"] = query["sni"] ?? uri.Host };
            }

            var config = new JsonObject
            {
                ["inbounds"] = new JsonArray(new JsonObject
                {
                    ["listen"] = "127.0.0.1",
                    ["port"] = HttpProxyPort,
                    ["protocol"] = "http"
                }),
                ["outbounds"] = new JsonArray(new JsonObject
                {
                    ["protocol"] = "vless",
                    ["settings"] = new JsonObject
                    {
                        ["vnext"] = new JsonArray(new JsonObject
                        {
                            ["address"] = uri.Host,
                            ["port"] = uri.Port,
                            ["users"] = new JsonArray(user)
                        })
                    },
                    ["streamSettings"] = stream
                })
            };
            return config.ToJsonString(new() { WriteIndented = true });
        }
    }
}
