/*
 * Holds the latest sectioned status and license info for one linked computer as a single tuple
 * exposed through ICurrentValue. The wrapper starts with no status and the computer's own license
 * value, and each Update replaces the whole tuple.
 */
using System;
using Newtonsoft.Json;
using Obvilin.ClientCommon;
using Obvilin.RemoteStatus.Client.Common;
using Obvilin.RemoteStatus.Common.Communication;

namespace Obvilin.RemoteStatus.Client
{
	internal class ServerInfoResultWrapperSectioned
	{
		private readonly MutableCurrentValue<Tuple<LinkedObvilinComputer, RemoteStatusRelaySectionedStatusWrapper, LicenseInfo>> _latestResult;

		public ServerInfoResultWrapperSectioned(LinkedObvilinComputer c)
		{
			// The initial status is null, so readers must handle null until the first Update.
			_latestResult = new MutableCurrentValue<Tuple<LinkedObvilinComputer, RemoteStatusRelaySectionedStatusWrapper, Obvilin.RemoteStatus.Client.Common.LicenseInfo>>(
				new Tuple<LinkedObvilinComputer, RemoteStatusRelaySectionedStatusWrapper, LicenseInfo>(c, null, c.LicenseInfo.Value));			
		}

		public void Update(LinkedObvilinComputer c, RemoteStatusRelaySectionedStatusWrapper status, LicenseInfo licenseInfo)
		{			
			// A new tuple is assigned each time, so readers never see a mix of old and new parts.
			_latestResult.Value = Tuple.Create(c, status, licenseInfo);
		}

		public ICurrentValue<Tuple<LinkedObvilinComputer, RemoteStatusRelaySectionedStatusWrapper, LicenseInfo>> LatestResult
		{
			get
			{
				return _latestResult;
			}
		}
	}
}
