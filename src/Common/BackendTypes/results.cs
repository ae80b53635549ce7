/*
 * Declares the result hierarchy the backend returns, along with shared geographic, blacklist and
 * licensed-host payloads. Result carries CurrentVersion for every response. ResultWithStatus adds
 * a typed status, PlainResult_v1 fixes that status to PlainStatus, and each concrete result here
 * extends PlainResult_v1. Newer versions here subclass the previous one, so a v2 type holds all v1
 * properties plus its additions.
 */
namespace Obvilin.Common.BackendTypes {
	using System;
	using System.Collections.Generic;


	[BackendModel]
	public abstract class Result {
		public string CurrentVersion { get; set; }
	}


	[BackendModel]
	public abstract class ResultWithStatus<TStatus> : Result {
		public TStatus ResultStatus { get; set; }
	}

	[BackendModel]
	public class PlainResult_v1 : ResultWithStatus<PlainStatus> {
	}

	[BackendModel]
	public class RelinquishTokenResult_v1 : PlainResult_v1 {
	}


	/// <summary>
	/// Declared before its base but extends CheckLicenseResult_v1, adding reseller details on top
	/// of every v1 license field.
	/// </summary>
	[BackendModel]
	public class CheckLicenseResult_v2 : CheckLicenseResult_v1 {
		public string ResellerCode { get; set; }
		public string ResellerName { get; set; }
		public string ResellerLicenseLink { get; set; }
	}

	[BackendModel]
	public class CheckLicenseResult_v1 : PlainResult_v1 {
		public LicenseStatus_v1 LicenseStatus { get; set; }
		public AccountStatus_v1 AccountStatus { get; set; }
		public Guid LicenseNumber { get; set; }
		public DateTime? NextLicenseChangeDate { get; set; }
		public DateTime? LicenseExpirationDate { get; set; }
		public int MaxUsableLicenses { get; set; }
		public int UsedLicenses { get; set; }
		public string LicensedTo { get; set; }
		public IEnumerable<LicensedHost_v1> CurrentlyUsedLicenses { get; set; }
		public LicensedHost_v1 ThisHost { get; set; }
		/// <summary>
		/// Typed as the v1 blacklist entry; GlobalBlacklistInfoTransfer_v2 instances can still be
		/// placed here because that class derives from v1.
		/// </summary>
		public IEnumerable<GlobalBlacklistInfoTransfer_v1> GlobalBlacklist { get; set; }
	}

	[BackendModel]
	public class ReportBlockResult_v1 : PlainResult_v1 {
		public IEnumerable<GlobalBlacklistInfoTransfer_v1> GlobalBlacklist { get; set; }
	}

	[BackendModel]
	public class ReportBlockResult_v2 : ReportBlockResult_v1 {
		public GeographicLocation_v1 GeographicLocation { get; set; }
	}	
	
	[BackendModel]
	public class FindExtraGeoInfoResult_v1 : PlainResult_v1 {
		public Dictionary<string, GeographicLocation_v1> GeographicLocations { get; set; }
	}

	[BackendModel]
	public class GeographicLocation_v1 {

		/// <summary>
		/// Unknown and UnknownWithDescription return these same two instances on every call. Both
		/// use "??" as the code and differ only in CountryName. Because the properties have public
		/// setters, a change made through one caller is visible to all later callers.
		/// </summary>
		private static GeographicLocation_v1 _unknownGeographicLocationV1 = new GeographicLocation_v1 { CountryCode = "??", CountryName = "??" };
		private static GeographicLocation_v1 _unknownWithDescriptionGeographicLocationV1 = new GeographicLocation_v1 { CountryCode = "??", CountryName = "Unknown" };

		public string CountryName { get; set; }
		public string CountryCode { get; set; }

		public static GeographicLocation_v1 Unknown {
			get {
				return _unknownGeographicLocationV1;
			}
		}

		public static GeographicLocation_v1 UnknownWithDescription {
			get {
				return _unknownWithDescriptionGeographicLocationV1;
			}
		}
	}

	[BackendModel]
	public class GlobalBlacklistInfoTransfer_v2 : GlobalBlacklistInfoTransfer_v1 {
		public string GeographicLocationCountryCode { get; set; }
	}	
	
	[BackendModel]
	public class GlobalBlacklistInfoTransfer_v1 {
		public Guid GlobalBlacklistInfoId { get; set; }
		public string IPAddress { get; set; }
		public IPAddressType_v1 IPAddressTypeV1 { get; set; }
		public int CustomerCount { get; set; }
		public int ComputerCount { get; set; }
		public int BlockCount { get; set; }
		public int Score { get; set; }
		public string Hostname { get; set; }
		public string GeographicLocation { get; set; }
		public DateTime Timestamp { get; set; }
	}

	[BackendModel]
	public class LicensedHost_v1 {

		/// <summary>
		/// Parameter names differ from the properties they fill: lastLicenseStatus sets LastStatus,
		/// computerName sets HostName, licenseTokenCheckedOutUntil sets LicenseTokenCheckoutUntil
		/// and clientVersion sets Version. The assignments also do not follow the parameter order.
		/// </summary>
		public LicensedHost_v1(
			string lastLicenseStatus,
			DateTime? licenseExpirationDate,
			DateTime? licenseTokenCheckedOutUntil,
			string computerName,
			DateTime lastSeen,
			string clientVersion,
			string lastIPAddress
		) {
			this.LastStatus = lastLicenseStatus;
			this.HostName = computerName;
			this.ExpirationDate = licenseExpirationDate;
			this.LicenseTokenCheckoutUntil = licenseTokenCheckedOutUntil;
			this.LastSeen = lastSeen;
			this.Version = clientVersion;
			this.LastIPAddress = lastIPAddress;
		}

		public string HostName { get; set; }
		public string LastStatus { get; set; }
		public DateTime? ExpirationDate { get; set; }
		public DateTime? LicenseTokenCheckoutUntil { get; set; }
		public DateTime LastSeen { get; set; }
		public string Version { get; set; }
		public string LastIPAddress { get; set; }
	}
}
