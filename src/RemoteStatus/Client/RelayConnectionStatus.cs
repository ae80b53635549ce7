namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// Relay state of an account's link or of one server behind it.
    /// </summary>
    public enum RelayConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        UnknownNoConnection
    }
}
