namespace Obvilin.RemoteStatus.Common.Communication
{
    /// <summary>
    /// Marks the relay models that carry an entity tag.
    /// </summary>
    public interface IRemoteStatusRelayEntityTagging
    {
    }
}
