namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// Which clock times are shown in: UTC, this computer's local time, or the server's time.
    /// </summary>
    public enum PreferredTimeDisplay
    {
        UTC,
        ConsoleLocal,
        Server
    }
}
