namespace Obvilin.RemoteStatus.Client.UI
{
    /// <summary>
    /// Sort orders of the ban list; the first is the order a new list starts with.
    /// </summary>
    internal enum ColumnSortOrder
    {
        ByIP,
        ByIPDesc,
        ByType,
        ByTypeDesc,
        ByExpiry,
        ByExpiryDesc
    }
}
