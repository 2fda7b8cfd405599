using System;
using System.Threading.Tasks;
using DorveFen.Services;
using DorveFen.Stubs;
using Xunit;

namespace DorveFen.Tests
{
    public class HeartbeatServiceTests
    {
        /// <summary>
        /// A short interval keeps these tests fast, and every wait below is a multiple of it.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

        [Fact]
        public async Task ExpiredDevice_RaisesExpired()
        {
            var (client, _) = StandIns.NewDevice();
            var heartbeat = new HeartbeatService(client);
            var expired = new TaskCompletionSource();
            // TrySetResult is used because Expired may fire again on every later tick.
            heartbeat.Expired += () => expired.TrySetResult();

            heartbeat.Start(Interval);

            // The five-second cap turns a missing event into a timeout failure rather than a hung
            // test.
            await expired.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task PaidDevice_RaisesNothing()
        {
            var (client, deviceId) = StandIns.NewDevice();
            ApiServer.SetPaid(deviceId, DateTime.Now.AddDays(30));
            var heartbeat = new HeartbeatService(client);
            var expired = false;
            heartbeat.Expired += () => expired = true;

            heartbeat.Start(Interval);
            // Five intervals give several ticks the chance to raise Expired.
            await Task.Delay(Interval * 5);
            heartbeat.Stop();

            Assert.False(expired);
        }

        [Fact]
        public async Task Stopped_RaisesNothing()
        {
            var (client, _) = StandIns.NewDevice();
            var heartbeat = new HeartbeatService(client);
            var expired = false;
            heartbeat.Expired += () => expired = true;

            heartbeat.Start(Interval);
            // Stop right after Start must prevent any tick in the following five intervals from
            // raising Expired.
            heartbeat.Stop();
            await Task.Delay(Interval * 5);

            Assert.False(expired);
        }
    }
}
