using System;
using System.IO;
using System.Linq;
using DorveFen.Services;
using DorveFen.Stubs;
using Xunit;

// The device and the API address are read from the environment, and the core's port is fixed,
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorveFen.Tests
{
    /// <summary>
    /// Starts the API stand-in once, on a free loopback port, and hands out clients that each act
    /// as a device of their own.
    /// </summary>
    internal static class StandIns
    {
        private static readonly Lazy<string> ApiUrl = new(() =>
        {
            var app = ApiServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First() + "/";
        });

        /// <summary>
        /// A fresh application-data folder makes ApiClient create a new device id, which is read
        /// back from its file so that a test can set that device paid.
        /// </summary>
        public static (ApiClient Client, string DeviceId) NewDevice(string path = "")
        {
            Environment.SetEnvironmentVariable("DORVEFEN_API_URL", ApiUrl.Value + path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            var client = new ApiClient();
            var deviceId = File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorveFen", "device_id"));
            return (client, deviceId);
        }
    }
}
