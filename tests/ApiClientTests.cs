using System;
using System.Threading.Tasks;
using DorveFen.Services;
using DorveFen.Stubs;
using Xunit;

namespace DorveFen.Tests
{
    public class ApiClientTests
    {
        [Fact]
        public async Task NewDevice_IsExpired()
        {
            // A fresh device has no paid time, so the API answers in the body with 403 and no data
            // instead of throwing.
            var (client, _) = StandIns.NewDevice();

            var resp = await client.GetNodeAsync();

            Assert.Equal(403, resp.Code);
            Assert.Contains("激活码", resp.Msg);
            Assert.Null(resp.Data);
        }

        /// <summary>
        /// The second client reads the same device id back, so it sees the same paid account.
        /// </summary>
        [Fact]
        public async Task PaidDevice_GetsNode_AndKeepsItsIdAcrossClients()
        {
            var (client, deviceId) = StandIns.NewDevice();
            // The expiry is expected back as "yyyy-MM-dd HH:mm:ss", here "2027-01-02 03:04:05".
            ApiServer.SetPaid(deviceId, new DateTime(2027, 1, 2, 3, 4, 5));

            var first = await client.GetNodeAsync();
            // This client is created after the first call and is given no device id.
            var again = await new ApiClient().GetNodeAsync();

            Assert.Equal(200, first.Code);
            Assert.NotNull(first.Data);
            Assert.NotEmpty(first.Data.Uid);
            Assert.Equal("2027-01-02 03:04:05", first.Data.ExpireTime);
            Assert.StartsWith("vless://", first.Data.Node);
            Assert.Equal(first.Data.Uid, again.Data?.Uid);
        }

        [Fact]
        public async Task Recharge_IsRefused()
        {
            var (client, _) = StandIns.NewDevice();

            // Any code is refused. The 400 is a body code, not an HTTP status, because no
            // exception is raised.
            var resp = await client.RechargeAsync("ABCD-1234");

            Assert.Equal(400, resp.Code);
            Assert.Contains("激活码无效", resp.Msg);
            Assert.Null(resp.Data);
        }

        [Fact]
        public async Task NonSuccessStatus_ThrowsWithStatusAndBody()
        {
            var (client, _) = StandIns.NewDevice("missing/");

            var ex = await Assert.ThrowsAsync<ApiHttpException>(() => client.GetNodeAsync());

            Assert.Equal(404, ex.HttpCode);
            Assert.Contains("/missing/node", ex.RawBody);
        }
    }
}
