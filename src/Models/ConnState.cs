namespace DorveFen.Models
{
    /// <summary>
    /// Connecting sits between the other two so that MainWindow can ignore clicks while a connect
    /// is still in flight.
    /// </summary>
    public enum ConnState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
