/*
 * Defines versioned data shapes exchanged with the backend, plus a helper that builds computer
 * identifiers. Request models carry [JsonProperty] fields, while result models derive from Result
 * or PlainResult_v1 and add their own payload. ComputerIdentifierHashing works in two stages:
 * MakeToServerPart reduces a host's IP and MAC address pairs to one lowercased hash string, and
 * MakeWholeIdentifier hashes that string again together with an external IP.
 */
namespace Obvilin.Common.BackendTypes {
	using System;
	using System.Net;
	using Newtonsoft.Json;


	/// <summary>
	/// ALWAYS INCREMENT THE NUMBER IN ANY v{NUMBER} WHENEVER CHANGING ANY MODEL
	/// </summary>
	[BackendModel]
	public class RemoteStatusAvailableAccessClient_v1 {
		[JsonProperty] public Guid RemoteStatusAccessClientID { get; set; }
		[JsonProperty] public string CertificatePublicKey { get; set; }
		[JsonProperty] public string CertificateThumbprint { get; set; }
	}

	/// <summary>
	/// Version 2 repeats every version 1 field and adds three Windows fields, as a separate class
	/// rather than a subclass, so each version keeps its own fixed set of members.
	/// </summary>
	[BackendModel]
	public class LicenseCheckLicenseJson_v2 {
		[JsonProperty] public string LicenseKey { get ; set; }
		[JsonProperty] public string ComputerName { get ; set; }
		[JsonProperty] public string ClientVersion { get ; set; }
		[JsonProperty] public string IPAddress { get ; set; }
		[JsonProperty] public long DBSize { get ; set; }
		[JsonProperty] public string WindowsVersion { get ; set; }
		[JsonProperty] public bool WindowsIs64Bit { get ; set; }
		[JsonProperty] public bool WindowsIsServer { get ; set; }
	}

	[BackendModel]
	public class LicenseCheckLicenseJson_v1 {
		[JsonProperty] public string LicenseKey { get ; set; }
		[JsonProperty] public string ComputerName { get ; set; }
		[JsonProperty] public string ClientVersion { get ; set; }
		[JsonProperty] public string IPAddress { get ; set; }
		[JsonProperty] public long DBSize { get ; set; }
	}

	[BackendModel]
	public class AccountCreationResult_v1 : Result {
		public AccountCreationStatus_v1 Status { get; set; }
	}


	[BackendModel]
	public class ResellerInfo_v1 {
		[JsonProperty] public string ResellerCode { get; set; }
		[JsonProperty] public string ResellerName { get; set; }
		[JsonProperty] public string ResellerLink { get; set; }
		[JsonProperty] public string ResellerCountry { get; set; }
	}

	[BackendModel]
	public class ResellerInfoResult_v1 : Result {
		public ResellerInfo_v1[] Resellers { get; set; }

		public string SuspectedCountryCode { get; set; }
	}


	[BackendModel]
	public class SuspectedCountryResult_v1 : Result {

		public string ExternalIP { get; set; }

		public string SuspectedCountryCode { get; set; }
	}

	[BackendModel]
	public class FoundProductInfo_v1 {
		[JsonProperty] public Guid FoundProductID { get; set; }
		[JsonProperty] public string FoundProductLabel { get; set; }
	}

	[BackendModel]
	public class FoundProductInfoResult_v1 : Result {
		public FoundProductInfo_v1[] FoundProductInfos { get; set; }
	}


	[BackendModel]
	public class EmailDeliveryProblemsReport_v1 {
		public DateTime ReportGeneratedUtc { get; set; }
		public string Subject { get; set; }
		public string RecipientEmailAddress { get; set; }
		public string PresentableDiagnostics { get; set; }
		public string InternetMessageID { get; set; }
		public EmailDeliveryProblemsReportProbableDiagnosis_v1 ProbableDiagnosis { get; set; }
		public string SenderEmailAddress { get; set; }
	}

	[BackendModel]
	public class CheckForEmailDeliveryProblemsResult_v1 : Result {
		public EmailDeliveryProblemsReport_v1 Report { get; set; }
	}

	/// <summary>
	/// Inherits ResultStatus from PlainResult_v1 and adds a delivery report, which stays null
	/// unless it is set.
	/// </summary>
	[BackendModel]
	public class RecoverLicenseNumberResult_v1 : PlainResult_v1 {
		public EmailDeliveryProblemsReport_v1 DeliveryProblemReport { get; set; }
	}


	[BackendModel]
	public class AccountCheckForEmailDeliveryProblemsJson_v1 {
		[JsonProperty] public string Email { get; set; }
	}
}

namespace Obvilin.Common.BackendTypes {

	using System;
	using System.Linq;
	using System.Text;
	using Obvilin.ClientCommon.Core;


	public static class ComputerIdentifierHashing {

		/// <summary>
		/// Joins every pair into one string, sorted by IP address so that input order does not
		/// change the result. For example, ("ip2","mac2") and ("ip1","mac1") become
		/// "ip1-mac1+ip2-mac2", and pairs with equal IPs keep their given order because OrderBy is
		/// stable. The string's UTF-16 little-endian bytes go to MD.GetMD5Hash and the returned
		/// text is lowercased. An empty array joins to an empty string, which is still passed on,
		/// while a null array or null tuple throws.
		/// </summary>
		public static string MakeToServerPart(Tuple<string, string>[] ipAddressesAndMACAddresses) {

			var hashInputString = string.Join(
				"+",
				ipAddressesAndMACAddresses
					.OrderBy(t => t.Item1)
					.Select(t => t.Item1 + "-" + t.Item2)
			);

			return MD.GetMD5Hash(Encoding.Unicode.GetBytes(hashInputString)).ToLowerInvariant();
		}


		/// <summary>
		/// Joins the first-stage value and the external IP with an underscore, for example
		/// "ab12_ip1", then hashes and lowercases it in the same way as MakeToServerPart. A null
		/// external IP concatenates as empty, giving "ab12_".
		/// </summary>
		public static string MakeWholeIdentifier(string toServerPart, string externalIPOfClient) {

			var hashInputString = toServerPart + "_" + externalIPOfClient;
			return MD.GetMD5Hash(Encoding.Unicode.GetBytes(hashInputString)).ToLowerInvariant();
		}
	}
}
