namespace DorveFen.Models
{
    /// <summary>
    /// The answer to RechargeAsync. Only the new expiry is sent back, since the node and UID do not
    /// change with a recharge.
    /// </summary>
    public class RechargeInfo
    {
        public string NewExpireTime { get; set; } = "";
    }
}
