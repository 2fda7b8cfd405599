using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorveFen.Services
{
    /// <summary>
    /// Watches the account while connected, so that an expiry during a session disconnects the
    /// user instead of leaving the core running unpaid.
    /// </summary>
    public class HeartbeatService
    {
        private readonly ApiClient _apiClient;
        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// Raised once, on a thread-pool thread, after which the checks have stopped.
        /// </summary>
        public event Action? Expired;

        public HeartbeatService(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public void Start(TimeSpan interval)
        {
            _ = RunAsync(interval);
        }

        public void Stop()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// The first check comes after one interval, since ConnectAsync has just fetched the node.
        /// Only a 403 counts as expired; a network error or any other answer waits for the next tick.
        /// </summary>
        private async Task RunAsync(TimeSpan interval)
        {
            using var timer = new PeriodicTimer(interval);
            try
            {
                while (await timer.WaitForNextTickAsync(_cts.Token))
                {
                    try
                    {
                        var resp = await _apiClient.GetNodeAsync();
                        if (resp.Code == 403 && !_cts.IsCancellationRequested)
                        {
                            Stop();
                            Expired?.Invoke();
                            return;
                        }
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
