// Stand-in for the 云桥 API server, which can't be had here. It serves the two routes that
// ApiClient calls, with the same envelope, and keeps accounts in memory by device. It sells
// nothing: every new device is expired and every activation code is refused.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DorveFen.Stubs
{
    public static class ApiServer
    {
        /// <summary>
        /// Points at the VLESS server stand-in, stubs/vless-server.json. The setting Node gives
        /// another link.
        /// </summary>
        private const string DefaultNode =
            "vless://9af0962a-8e33-4412-9005-2e8cb087564c@127.0.0.1:20443?type=tcp&security=none#云桥";

        private static readonly ConcurrentDictionary<string, Account> Accounts = new();
        private static int _lastUid = 10000;

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var node = app.Configuration["Node"] ?? DefaultNode;

            app.MapGet("/node", (string device_id) =>
            {
                var account = AccountFor(device_id);
                if (account.PaidUntil <= DateTime.Now)
                {
                    return Results.Json(new { code = 403, msg = "账号已过期，请使用激活码充值", data = (object?)null });
                }
                return Results.Json(new
                {
                    code = 200,
                    msg = "成功",
                    data = new
                    {
                        uid = account.Uid.ToString(),
                        expire_time = account.PaidUntil.ToString("yyyy-MM-dd HH:mm:ss"),
                        node
                    }
                });
            });
            // Stands in for the activation-code check, which can't be had here, so it always refuses.
            app.MapPost("/recharge", () => Results.Json(new { code = 400, msg = "激活码无效", data = (object?)null }));
            app.MapFallback((HttpContext context) => Results.Text("没有这个接口: " + context.Request.Path, statusCode: 404));
            return app;
        }

        /// <summary>
        /// Only a test's own call sets an account paid; nothing in the server does.
        /// </summary>
        public static void SetPaid(string deviceId, DateTime until)
        {
            AccountFor(deviceId).PaidUntil = until;
        }

        /// <summary>
        /// A device seen for the first time gets the next UID and starts out expired.
        /// </summary>
        private static Account AccountFor(string deviceId)
        {
            return Accounts.GetOrAdd(deviceId, _ => new() { Uid = Interlocked.Increment(ref _lastUid) });
        }

        private sealed class Account
        {
            public int Uid { get; init; }
            public DateTime PaidUntil { get; set; }
        }
    }
}
