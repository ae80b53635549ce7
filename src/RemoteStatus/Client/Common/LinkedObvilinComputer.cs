/*
 * Keeps one client-side object per remote computer ID in a static registry. Each object gathers
 * what the client knows about that computer: the backend record, the sectioned status received
 * over the relay, and the license, provider, feature and time-zone values derived from it. Full
 * snapshots arrive through RefreshedStatusFromSectioned and single sections through
 * RefreshedStatusSection. Both merge section by section through the handler list, recompute the
 * dependent values, then publish a new RefreshedInfoSectionedStatus. Export, removal,
 * forgive-block and full-detail interest are passed to the owning LinkedObvilinAccount, and the
 * connection status shown to observers combines this computer's link state with the account's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Obvilin.ClientCommon;
using Obvilin.Common.BackendTypes;
using Obvilin.RemoteStatus.Common.Communication;

namespace Obvilin.RemoteStatus.Client.Common
{
	/// <summary>
	/// The client's view of a linked remote server.  Usually tied very closely to a connection-over-relay object.
	/// </summary>
	internal class LinkedObvilinComputer : IRelayLinkNode
	{		
		/// <summary>
		/// Registry of every object handed out by GetComputer, keyed by computer ID. In the code
		/// shown, it is read and changed only while holding _computersLock.
		/// </summary>
		internal static readonly Dictionary<Guid, LinkedObvilinComputer> _computers = new Dictionary<Guid, LinkedObvilinComputer>();
		internal static readonly object _computersLock = new object();

		/// <summary>
		/// Pairs the backend's availability record with a timestamp. A new instance is assigned for
		/// each update, so observers of CurrentValues always get a complete pair.
		/// </summary>
		public class Values
		{
			RemoteStatusAvailableComputer_v1 _serverComputer;
			DateTime _updated;
			/// <summary>
			/// Shared instance with a null ServerComputer. It is the initial value of _values and
			/// is restored when UpdateComputer receives null.
			/// </summary>
			private static Values _empty = new Values(true);

			public RemoteStatusAvailableComputer_v1 ServerComputer
			{
				get{ return	_serverComputer; }
			}
			public Values(RemoteStatusAvailableComputer_v1 serverComputer, DateTime updated)
			{
				_serverComputer = serverComputer;
				_updated = DateTime.UtcNow;
			}

            private Values(bool nothing)
            {
                _serverComputer = null;
            }

			public DateTime Updated
			{
				get{ return _updated; }
			}

			public static Values Empty
			{
				get { return _empty; }
			}
		}
		Guid						_nodeID;
		internal Dictionary<String, RemoteStatusRelayProviderInfo> _providerInfo = new Dictionary<String, RemoteStatusRelayProviderInfo>();
		RemoteStatusAvailableComputer_v1 _serverComputer;
		/// <summary>
		/// Holds Values.Empty until UpdateComputer receives a non-null record. Until then,
		/// PublicKey has no ServerComputer to read from.
		/// </summary>
		readonly MutableCurrentValue<Values> _values = new MutableCurrentValue<Values>(Values.Empty);
		private LinkedObvilinAccount _linkedObvilinAccount;
		private readonly MutableCurrentValue<RelayConnectionStatus> _currentCommunicationStatus = new MutableCurrentValue<RelayConnectionStatus>(RelayConnectionStatus.Disconnected);
		RemoteStatusRelayBanInfoWrapper _latestKnownBanInfoWrapper;
		String _pendingBanInfoFetch;
		FromObservableCurrentValue<RelayConnectionStatus> _resolvedStatus;
		/// <summary>
		/// One handler per merged section: basic, license, locale and ban. The providers section
		/// has no handler, so it is never merged between snapshots or accepted on its own by
		/// RefreshedStatusSection.
		/// </summary>
		private List<ISectionHandler> _sectionHandlers = new List<ISectionHandler>()
		{
			new SectionHandler<RemoteStatusRelayBasicSectionWrapper>(
				status => status.BasicSection,
				(status, value) => status.BasicSection = value),
			new SectionHandler<RemoteStatusRelayLicenseSectionWrapper>(
				status => status.LicenseSection,
				(status, value) => status.LicenseSection = value),
			new SectionHandler<RemoteStatusRelayLocaleSectionWrapper>(
				status => status.LocaleSection,
				(status, value) => status.LocaleSection = value),
			new SectionHandler<RemoteStatusRelayBanSectionWrapper>(
				status => status.BanSection,
				(status, value) => status.BanSection = value),
		};
        private MutableCurrentValue<LicenseInfo> _licenseInfoMutableCurrentValue;

        private IDisposable _fakeTestLicenseDisposable = null;

		private readonly MutableCurrentValue<DateTimeZones> _localZonesMutableCurrentValue = new MutableCurrentValue<DateTimeZones>(DateTimeZones.UTC);

		private readonly MutableCurrentValue<RefreshedInfoSectionedStatus> _refreshedInfoSectioned = new MutableCurrentValue<RefreshedInfoSectionedStatus>(RefreshedInfoSectionedStatus.Empty);

		/// <summary>
		/// Records that full details were requested, so SetConnected can resend the request when
		/// the link comes up.
		/// </summary>
		private bool _shouldRequestFullDetails;

		private bool _supportsForgiveBlock;

		/// <summary>
		/// The reason we return this as a CurrentValue rather than calling it "Status" is because IconsSyncher would bind
		/// to it in WPF and that would create a memory leak.  The memory leak is because Connection.SubscribeToRelayEvents 
		/// is includes the IconSyncher.
		/// </summary>
		public ICurrentValue<RelayConnectionStatus> CurrentCommunicationStatus
		{
			get { return _resolvedStatus; }
		}

		/// <summary>
		/// Hides the _values.
		/// </summary>
		public ICurrentValue<Values> CurrentValues
		{
			get { return _values; }
		}

		public Guid NodeID
		{
			get { return _nodeID; }
		}

		public String PublicKey
		{
			get { return _values.Value.ServerComputer.CertificatePublicKey; }
		}

		/// <summary>
		/// Provider information keyed by provider name.
		/// </summary>
		public Dictionary<String, RemoteStatusRelayProviderInfo> ProviderInfo
		{
			get { return _providerInfo; }
		}

		public bool SupportsForgiveBlock
		{
			get { return _supportsForgiveBlock; }
		}

		private LinkedObvilinComputer(Guid uniqueComputerID, LinkedObvilinAccount linkedObvilinAccount)
		{
			_nodeID = uniqueComputerID;
			_linkedObvilinAccount = linkedObvilinAccount;

            // The starting license info has no trial. A trial appears only after UpdateComputer or
            // a status refresh supplies license data.
            _licenseInfoMutableCurrentValue = new MutableCurrentValue<LicenseInfo>(new LicenseInfo(null, this));

			// CombineLatest emits only after both sources have produced a value, so the status
			// reads UnknownNoConnection until then. After that, an account-level Disconnected
			// overrides this computer's own status. For example, a server status of Connected with
			// an account status of Disconnected yields UnknownNoConnection.
			_resolvedStatus = new FromObservableCurrentValue<RelayConnectionStatus>(
				Observable.CombineLatest(
                    _currentCommunicationStatus.Observable, _linkedObvilinAccount.CurrentRelayConnectionStatus,
					(serverStatus, accountStatus) =>
					{
						if (accountStatus == RelayConnectionStatus.Disconnected)
							return RelayConnectionStatus.UnknownNoConnection;
						else
							return serverStatus;
					}),
				RelayConnectionStatus.UnknownNoConnection);

		}

		public LinkedObvilinAccount LinkedObvilinAccount
		{
			get { return _linkedObvilinAccount; }
		}

		public void UpdateComputer(RemoteStatusAvailableComputer_v1 c)
		{
			// you can't update the computer to be another computer
			if (c != null && c.RemoteStatusComputerID != _nodeID)
				throw new ArgumentException("Unique Computer ID is not a match", "c");
            
			// Passing null clears the snapshot to Empty but leaves the last published license info
			// unchanged.
			_serverComputer = c;
			if (_serverComputer != null)
			{
				_values.Value = new Values(_serverComputer, DateTime.UtcNow);
                // Recomputes license info from the backend record, which overwrites any license
                // info set by an earlier relay status.
                UpdateLicenseTrialFromBackendInfo(c);

			}
			else
				_values.Value = Values.Empty;
		}

		public static LinkedObvilinComputer GetComputer(Guid remoteStatusComputerID, LinkedObvilinAccount account)
		{
			lock (_computersLock)
			{
				LinkedObvilinComputer c;
				// The account given on first creation is kept. Later calls with the same ID return
				// the existing object, even if they pass a different account.
				if (!_computers.TryGetValue(remoteStatusComputerID, out c))
				{
					c = new LinkedObvilinComputer(remoteStatusComputerID, account);
					_computers[remoteStatusComputerID] = c;
				}
				return c;
			}
		}

		public static void BulkRemoveComputerWithUniqueIDs(Guid[] uniqueComputerIDs)
		{
			lock (_computersLock)
			{
				// IDs not in the registry are skipped by Dictionary.Remove. Objects already handed
				// out stay usable, and a later GetComputer for a removed ID builds a fresh
				// instance.
				foreach(var uniqueComputerID in uniqueComputerIDs){
					_computers.Remove(uniqueComputerID);
				}
			}
		}

		public Task<RemoteStatusRelayExportSettingsResponse> ExportSettings(string[] selectedKeys, bool includeLicenseKey)
		{
			// A fresh ID per call lets the predicate below pick out this request's response among
			// other export responses.
			Guid requestID = Guid.NewGuid();
			return _linkedObvilinAccount.HandleRelayRequestResponse<RemoteStatusRelayExportSettingsRequest, RemoteStatusRelayExportSettingsResponse>(
				this,
				new RemoteStatusRelayExportSettingsRequest
				{
					QualifiedKeys = selectedKeys,
					IncludeLicenseKey = includeLicenseKey,
					RequestID = requestID
				},
				response => response.ResponseToRequestID == requestID);
		}

		/// <summary>
		/// Sets the connection status of the link to the remote server.
		/// </summary>
		public void SetConnected(bool isConnected)
		{
			var status = isConnected ? RelayConnectionStatus.Connected : RelayConnectionStatus.Disconnected;
			// Repeating the current state does nothing, so interest notifications are sent only on
			// an actual transition.
			if (_currentCommunicationStatus.Value != status)
			{
				_currentCommunicationStatus.Value = status;
				// Going down clears _shouldRequestFullDetails through
				// NoteNoLongerInterestedInFullDetails.
				if (status == RelayConnectionStatus.Disconnected)
				{
					// since we are disconnected, we can cancel interest in full details
					NoteNoLongerInterestedInFullDetails(true);
				}
				else if (status == RelayConnectionStatus.Connected && _shouldRequestFullDetails) {
					// Because a disconnect clears the flag, this resends interest only if
					// NoteInterestedInFullDetails was called after the most recent disconnect.
					NoteInterestedInFullDetails();
				}
			}
		}
		
		#region Refreshed status / section handling


		/// <summary>
		/// Supplies a status merged from what might have been multiple refreshed sections.
		/// </summary>
		public void RefreshedStatusFromSectioned(RemoteStatusRelaySectionedStatusWrapper sw)
		{
			// Logged only under protocol tracing, whereas single-section updates are always
			// logged.
			if (RelayLink.ProtocolTrace)
				wLog2.Log("Received refreshed status for computer " + _nodeID + " = " + ObjectDumper.DumpObjectToString(sw), 0);

			// Merges the previous snapshot into the incoming one, which is changed in place. Each
			// previous section replaces the incoming one if it is newer, or if it has the same
			// entity tag and is full while the incoming one is stubbed. For example, an incoming
			// stubbed basic section at 10:00 with the same tag as a full previous one at 10:00
			// keeps the full previous section.
			var prevSw = _refreshedInfoSectioned.Value.LastStatus;
			if (prevSw != null)
			{
				foreach (var sectionHandler in _sectionHandlers)
				{
					sectionHandler.SwapInFullInfoIfNewerOrNotStubbed(sw, sectionHandler.GetSection(prevSw));
				}
			}


			// when doing an actual full refresh, we try to scoot forward the timestamp to the latest in any of the sections.  We assume that we will get them all quickly.
			var maxLastUpdated = DateTime.MinValue;
			// The refresh timestamp becomes the latest section time. For sections at 10:00, 10:05,
			// 09:50 and 10:02, it is 10:05.
			foreach (var sectionHandler in _sectionHandlers)
			{
				var candidateLastUpdated = sectionHandler.GetSection(sw).LastUpdatedUtc;
				if (candidateLastUpdated > maxLastUpdated)
					maxLastUpdated = candidateLastUpdated;
			}

			// the setter here ensures no non-determinism between store handles sections in different orders.  We assign an immutable store. We don't need change
			// listeners here, since we use a full sectioned refresh for big changes into the sectioned status.
			UpdateStatusDependents(sw);
			// Published after the dependent values are updated, so subscribers to
			// CurrentRefreshedInfoSectioned see license, zone and provider data that already match
			// this snapshot.
			_refreshedInfoSectioned.Value = new RefreshedInfoSectionedStatus(maxLastUpdated, sw);
		}

		private void UpdateStatusDependents(RemoteStatusRelaySectionedStatusWrapper sw)
		{
			UpdateSupportsForgiveBlock(sw);
			UpdateProviders(sw);
			UpdateZones(sw);
			UpdateLicenseTrial(sw);
			// Runs on every full or section refresh, not only the first.
			LinkedObvilinAccount.MarkAsHavingStatus(this);
		}

		private void UpdateSupportsForgiveBlock(RemoteStatusRelaySectionedStatusWrapper sw)
		{
			string[] features = sw.BasicSection.AdditionalSupportedFeatures;
			// Exact, case-sensitive string match. A null feature list means the feature is
			// unsupported.
			_supportsForgiveBlock = features != null && features.Contains("ForgiveBlock");
		}

        public ICurrentValue<LicenseInfo> LicenseInfo
        {
            get
            {
                return _licenseInfoMutableCurrentValue;
            }
        }

        private void UpdateLicenseTrial(RemoteStatusRelaySectionedStatusWrapper sw)
        {
            // Without license data in the section, the previously published license info stays in
            // place.
            if ((sw.LicenseSection != null) && (sw.LicenseSection.LicenseInfo != null))
            {
                RemoteStatusRelayLicenseInfo licenseInfo = sw.LicenseSection.LicenseInfo;
                // A trial exists only when an expiration date is present and the token expiry is
                // absent. If both are set, trial is null.
                LicenseOngoingTrial trial = ((licenseInfo.LicenseExpirationDate != null) && (licenseInfo.TokenExpiresUTC == null)) ? new LicenseOngoingTrial(licenseInfo.LicenseExpirationDate.Value) : null;

                _licenseInfoMutableCurrentValue.Value = new LicenseInfo(trial, licenseInfo, this);
                
            }
        }

        private void UpdateLicenseTrialFromBackendInfo(RemoteStatusAvailableComputer_v1 c)
        {
            // Expects the backend record to carry license info, since its fields are read without
            // a null check.
            RemoteStatusAvailableComputerLicenseInfo_v1 licenseInfo = c.LicenseInfo;
            LicenseOngoingTrial trial = ((licenseInfo.LicenseExpirationDate != null) && (licenseInfo.TokenExpiresUTC == null)) ? new LicenseOngoingTrial(licenseInfo.LicenseExpirationDate.Value) : null;

            _licenseInfoMutableCurrentValue.Value = new LicenseInfo(trial, licenseInfo, this);
        }
        

        private void UpdateProviders(RemoteStatusRelaySectionedStatusWrapper sw)
        {
            if (sw.ProvidersSection != null && sw.ProvidersSection.ProvidersInfo != null)
            {
                // Replaces the dictionary rather than editing it, so callers holding the old
                // ProviderInfo object keep the old contents. ToDictionary throws if two entries
                // share a provider name.
                _providerInfo = sw.ProvidersSection.ProvidersInfo.ToDictionary(i => i.ProviderName);
            }
        }

        private void UpdateZones(RemoteStatusRelaySectionedStatusWrapper sw)
        {
            var localeSection = sw.LocaleSection;
            if (localeSection == null)
                return;
            var zones = _localZonesMutableCurrentValue.Value;
            // Publishes only when the offset or the time-zone ID differs, so subscribers are not
            // notified for identical locale data.
            if (!(zones.IsEqualToUTCOffsetInMinutes(localeSection.UTCOffsetInMinutes) && zones.IsEqualToTZTimeZoneID(localeSection.TZTimeZoneID)))
            {
                // update it
                _localZonesMutableCurrentValue.Value = new DateTimeZones(localeSection.UTCOffsetInMinutes, localeSection.TZTimeZoneID);
            }
        }

		public ICurrentValue<DateTimeZones> LocalZones {
			get {
				return _localZonesMutableCurrentValue;
			}
		}

		public ICurrentValue<RefreshedInfoSectionedStatus> CurrentRefreshedInfoSectioned {
			get {
				return _refreshedInfoSectioned;
			}
		}

		public void RefreshedStatusSection(RemoteStatusRelaySectionUpdate su)
		{
			wLog2.Log("Received refreshed status section for computer " + _nodeID + " = " + ObjectDumper.DumpObjectToString(su), 0);

			// A single section is dropped until a full snapshot has arrived, because there is
			// nothing yet to merge it into.
			var sw = _refreshedInfoSectioned.Value.LastStatus;
			if (sw != null)
			{
				foreach (var sectionHandler in _sectionHandlers)
				{
					var sectionReceived = su.Section;
					// Matches the exact runtime type, so subclasses and section types without a
					// handler are skipped. Even then, dependents are recomputed and a new status
					// object is published below.
					if (sectionHandler.SectionType == sectionReceived.GetType())
					{
						// Here the received section is the candidate. It replaces the stored one
						// if it is newer, or if it fills in a stub with the same entity tag.
						sectionHandler.SwapInFullInfoIfNewerOrNotStubbed(sw, sectionReceived);
						break;
					}
				}
				// when doing an actual full refresh, we try to scoot forward the timestamp to the latest in any of the sections.  We assume that we will get them all quickly.
				var maxLastUpdated = DateTime.MinValue;
				foreach (var sectionHandler in _sectionHandlers)
				{
					var candidateLastUpdated = sectionHandler.GetSection(sw).LastUpdatedUtc;
					if (candidateLastUpdated > maxLastUpdated)
						maxLastUpdated = candidateLastUpdated;
				}

				// the setter here ensures no non-determinism between store handles sections in different orders.  We assign an immutable store. We don't need change
				// listeners here, since we use a full sectioned refresh for big changes into the sectioned status.
				UpdateStatusDependents(sw);
				// The snapshot object is the same mutated instance; only the wrapper and timestamp
				// are new, which is what makes observers see a change.
				_refreshedInfoSectioned.Value = new RefreshedInfoSectionedStatus(maxLastUpdated, sw);
			}
		}

		public void NoteInterestedInFullDetails()
		{
			_shouldRequestFullDetails = true;
			// The flag is set before the account is told, so a later reconnect can repeat the
			// request.
			_linkedObvilinAccount.NoteInterestedInFullDetails(this);
		}

		public void NoteNoLongerInterestedInFullDetails(bool disconnectedForceUnsubscribed=false)
		{
			_shouldRequestFullDetails = false;
			_linkedObvilinAccount.NoteNoLongerInterestedInFullDetails(this, disconnectedForceUnsubscribed);
		}

		private interface ISectionHandler
		{
			void SwapInFullInfoIfNewerOrNotStubbed(RemoteStatusRelaySectionedStatusWrapper status, RemoteStatusRelaySectionWrapper value);
			RemoteStatusRelaySectionWrapper GetSection(RemoteStatusRelaySectionedStatusWrapper status);
			Type SectionType { get; }
		}

		/// <summary>
		/// Binds one section property through a typed getter and setter. This lets the two refresh
		/// methods treat all sections uniformly through ISectionHandler.
		/// </summary>
		private class SectionHandler<TSection> : ISectionHandler where TSection : RemoteStatusRelaySectionWrapper
		{
			private readonly Func<RemoteStatusRelaySectionedStatusWrapper, TSection> _getter;
			private readonly Action<RemoteStatusRelaySectionedStatusWrapper, TSection> _setter;
			private readonly Action<RemoteStatusRelaySectionedStatusWrapper, RemoteStatusRelaySectionWrapper> _swapInFullInfo;

			public SectionHandler(Func<RemoteStatusRelaySectionedStatusWrapper, TSection> getter, Action<RemoteStatusRelaySectionedStatusWrapper, TSection> setter)
			{
				_getter = getter;
				_setter = setter;
				
				_swapInFullInfo = (status, valueGeneric) =>
				{
					// The cast throws if value is not a TSection. RefreshedStatusSection checks
					// the type first, and the full refresh passes a section read by the same
					// getter.
					var value = (TSection)valueGeneric;
					var existing = _getter(status);
					// Strictly older sections are replaced. Equal timestamps fall through to the
					// stub check, so two sections with the same time and tag only upgrade a stub
					// to full data, never the reverse.
					if (existing.LastUpdatedUtc < value.LastUpdatedUtc) {
						// we have existing and its older...thow it away
						_setter(status, value);
					} else if (existing.EntityTag == value.EntityTag && existing.IsStubbed() && !value.IsStubbed()) {
						// we have the same version of existing, but we do have newer information than existing
						_setter(status, value);
					}
				};
			}

			public void SwapInFullInfoIfNewerOrNotStubbed(RemoteStatusRelaySectionedStatusWrapper status, RemoteStatusRelaySectionWrapper value)
			{
				_swapInFullInfo(status, value);
			}
			
			public RemoteStatusRelaySectionWrapper GetSection(RemoteStatusRelaySectionedStatusWrapper status)
			{
				return _getter(status);
			}

			public Type SectionType
			{
				get { return typeof (TSection); }
			}
		}

		/// <summary>
		/// Pairs a merged snapshot with the latest section timestamp it contains. Empty has a null
		/// snapshot and a default timestamp, and IsEmpty tests only the snapshot.
		/// </summary>
		public class RefreshedInfoSectionedStatus
		{
			private DateTime _utcRefreshTimestamp;
			private RemoteStatusRelaySectionedStatusWrapper _lastStatus;
			private static RefreshedInfoSectionedStatus _empty = new RefreshedInfoSectionedStatus(true);

			public DateTime UTCRefreshTimestamp
			{
				get { return _utcRefreshTimestamp; }
			}

			public RemoteStatusRelaySectionedStatusWrapper LastStatus
			{
				get { return _lastStatus; }
			}

			public bool IsEmpty
			{
				get { return _lastStatus == null; }
			}

			public RefreshedInfoSectionedStatus(DateTime utcRefreshTimestamp, RemoteStatusRelaySectionedStatusWrapper lastStatus)
			{
				_utcRefreshTimestamp = utcRefreshTimestamp;
				_lastStatus = lastStatus;
			}
			
			private RefreshedInfoSectionedStatus(bool nothing)
			{
				_lastStatus = null;
			}

			public static RefreshedInfoSectionedStatus Empty
			{
				get { return _empty; }
			}
		}

		#endregion

		public void Remove()
		{
			// Removal is handled by the account; this object's registry entry is not touched here.
			_linkedObvilinAccount.RemoveServer(this);
		}


		public void ForgiveBlock(IPAddress ipAddress)
		{
			// The block is forgiven through the account's relay link. SupportsForgiveBlock reports
			// whether the last status advertised the feature.
			_linkedObvilinAccount.ForgiveBlock(this, ipAddress);
		}
	}
}
