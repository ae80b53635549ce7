/*
 * Bundles what the client knows about one linked computer's licence: the ongoing-trial state, an
 * optional licence record, and the computer itself. One constructor each accepts a relay licence
 * record, a backend licence record, or no record. Each record is wrapped into a common licence
 * type, so consumers read one shape regardless of source.
 */
using Obvilin.Common.BackendTypes;
using Obvilin.RemoteStatus.Common.Communication;
using Obvilin.ClientCommon;

namespace Obvilin.RemoteStatus.Client.Common
{
    class LicenseInfo
    {
        private LicenseOngoingTrial _licenseOngoingTrial;
        private CommonLicenseInfo _licenseInfo;
        private readonly LinkedObvilinComputer _linkedObvilinComputer;

        public LicenseInfo(LicenseOngoingTrial licenseOngoingTrial, RemoteStatusRelayLicenseInfo licenseInfo, LinkedObvilinComputer linkedObvilinComputer)
        {
            _licenseOngoingTrial = licenseOngoingTrial;
            // The relay record is wrapped as it arrives, with no extra data from the computer.
            _licenseInfo = new CommonLicenseInfo.CommonLicenseInfoRelay(licenseInfo);
            _linkedObvilinComputer = linkedObvilinComputer;
        }

        /// <summary>
        /// No licence record is given here, so _licenseInfo stays null and CommonLicenseInfo
        /// returns null for objects built this way.
        /// </summary>
        public LicenseInfo(LicenseOngoingTrial licenseOngoingTrial, LinkedObvilinComputer linkedObvilinComputer)
        {
            _licenseOngoingTrial = licenseOngoingTrial;
            _linkedObvilinComputer = linkedObvilinComputer;
        }

        public LicenseInfo(LicenseOngoingTrial licenseOngoingTrial, RemoteStatusAvailableComputerLicenseInfo_v1 licenseInfo, LinkedObvilinComputer linkedObvilinComputer)
        {
            _licenseOngoingTrial = licenseOngoingTrial;
            // The null-conditional chain passes a null computer name when no current values or
            // server computer are present, but linkedObvilinComputer itself must not be null.
            _licenseInfo = new CommonLicenseInfo.CommonLicenseInfoBackend(linkedObvilinComputer.CurrentValues.Value?.ServerComputer?.ComputerName, licenseInfo);
            _linkedObvilinComputer = linkedObvilinComputer;
        }

        public LinkedObvilinComputer LinkedObvilinComputer => _linkedObvilinComputer;
        /// <summary>
        /// Reads LocalZones.Value on every access rather than keeping a copy, so it follows later
        /// changes on the computer object.
        /// </summary>
        public DateTimeZones DateTimeZones => _linkedObvilinComputer.LocalZones.Value;
        public LicenseOngoingTrial LicenseOngoingTrial => _licenseOngoingTrial;
        public CommonLicenseInfo CommonLicenseInfo => _licenseInfo;
    }
}
