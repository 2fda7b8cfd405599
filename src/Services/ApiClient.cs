using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using DorveFen.Models;

namespace DorveFen.Services
{
    public class ApiClient
    {
        private const string DefaultBaseUrl = "https://portal.example/api/";

        /// <summary>
        /// The API names its fields in snake_case (expire_time, new_expire_time).
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        /// <summary>
        /// DORVEFEN_API_URL points the client at another server, such as the stand-in of stubs/.
        /// </summary>
        private readonly HttpClient _http = new()
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("DORVEFEN_API_URL") ?? DefaultBaseUrl)
        };

        /// <summary>
        /// The server keeps the account by device, so this id must outlive the program: it is made
        /// once and then read back from the user's application-data folder.
        /// </summary>
        private readonly string _deviceId = LoadDeviceId();

        public Task<ApiResponse<NodeInfo>> GetNodeAsync()
        {
            return SendAsync<NodeInfo>(new(HttpMethod.Get, "node?device_id=" + Uri.EscapeDataString(_deviceId)));
        }

        public Task<ApiResponse<RechargeInfo>> RechargeAsync(string code)
        {
            return SendAsync<RechargeInfo>(new(HttpMethod.Post, "recharge")
            {
                Content = JsonContent.Create(new { device_id = _deviceId, code })
            });
        }

        /// <summary>
        /// A non-2xx status throws before the body is parsed, since such a body is not the envelope.
        /// </summary>
        private async Task<ApiResponse<T>> SendAsync<T>(HttpRequestMessage request)
        {
            using var response = await _http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiHttpException((int)response.StatusCode, body);
            }
            return JsonSerializer.Deserialize<ApiResponse<T>>(body, JsonOptions)
                ?? throw new JsonException("服务器返回了空的响应");
        }

        private static string LoadDeviceId()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorveFen");
            var file = Path.Combine(folder, "device_id");
            if (File.Exists(file))
            {
                return File.ReadAllText(file).Trim();
            }
            Directory.CreateDirectory(folder);
            var deviceId = Guid.NewGuid().ToString();
            File.WriteAllText(file, deviceId);
            return deviceId;
        }
    }
}
