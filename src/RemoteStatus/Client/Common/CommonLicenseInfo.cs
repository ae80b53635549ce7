/*
 * Presents license data from either a relay or the backend through one read-only shape: last check
 * time, expiration date and status. Each nested subclass wraps one source object and forwards the
 * three properties to it, so the formatter can treat both sources alike.
 */
using System;
using Obvilin.RemoteStatus.Common.Communication;
using Obvilin.Common.BackendTypes;

namespace Obvilin.RemoteStatus.Client.Common
{
  public abstract class CommonLicenseInfo
  {
    /// <summary>
    /// Nullable; the formatter reads null here as "never checked" for bad statuses and as "just
    /// now" for good ones.
    /// </summary>
    public abstract DateTime? LastCheckedUTC { get; }
    /// <summary>
    /// The license expiration date.
    /// </summary>
    public abstract DateTime? LicenseExpirationDate { get; }
    /// <summary>
    /// The current license status.
    /// </summary>
    public abstract string Status { get; }

    public class CommonLicenseInfoRelay : CommonLicenseInfo
    {
      private readonly RemoteStatusRelayLicenseInfo _relayLicenseInfo;

      public CommonLicenseInfoRelay(RemoteStatusRelayLicenseInfo relayLicenseInfo)
      {
        _relayLicenseInfo = relayLicenseInfo;
      }

      /// <summary>
      /// For relay data the last check time is the client-side check time.
      /// </summary>
      public override DateTime? LastCheckedUTC => _relayLicenseInfo.LastCheckedClientUTC;
      public override DateTime? LicenseExpirationDate => _relayLicenseInfo.LicenseExpirationDate;
      public override string Status => _relayLicenseInfo.Status;
    }

    public class CommonLicenseInfoBackend : CommonLicenseInfo
    {
      private readonly RemoteStatusAvailableComputerLicenseInfo_v1 _backendLicenseInfo;

      public CommonLicenseInfoBackend(string computerName, RemoteStatusAvailableComputerLicenseInfo_v1 backendLicenseInfo)
      {
        _backendLicenseInfo = backendLicenseInfo;
      }

      /// <summary>
      /// For backend data the last check time is when the server last saw the computer, so a
      /// different timestamp fills the same slot.
      /// </summary>
      public override DateTime? LastCheckedUTC => _backendLicenseInfo.LastSeenServerUTC;
      public override DateTime? LicenseExpirationDate => _backendLicenseInfo.LicenseExpirationDate;
      public override string Status => _backendLicenseInfo.Status;
    }
  }
}
