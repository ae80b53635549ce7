namespace Obvilin.RemoteStatus.Client.UI
{
    /// <summary>
    /// The ban rows behind a CurrentBanList, as the control exposes them.
    /// </summary>
    public interface IBanItemManager
    {
    }
}
