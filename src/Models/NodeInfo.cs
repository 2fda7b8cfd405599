namespace DorveFen.Models
{
    /// <summary>
    /// The answer to GetNodeAsync. The server keys the account by device, so the UID comes back
    /// here rather than being known to the client.
    /// </summary>
    public class NodeInfo
    {
        public string Uid { get; set; } = "";
        /// <summary>
        /// Kept as the server's text, since it is only shown, never compared.
        /// </summary>
        public string ExpireTime { get; set; } = "";
        /// <summary>
        /// The VLESS share link that XrayConfigBuilder turns into the core's config.
        /// </summary>
        public string Node { get; set; } = "";
    }
}
