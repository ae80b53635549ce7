/*
 * Detects the running Windows version and maps dotted version strings to display names and
 * generation values. It also declares marker attributes and Newtonsoft.Json property classes for
 * backend account, blacklist and remote status messages. IsServer comes from one lazy native
 * GetVersionEx call. The three Server 2008-range flags are computed once from
 * Environment.OSVersion when the class is initialized. GetCurrentWindowsVersion and
 * GetCurrentWindowsVersionAndGeneration pass the running version string and IsServer to
 * GetWindowsVersionAndGeneration, which picks the client or server table and returns the last
 * entry not above that version.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace Obvilin.Common
{
	/// <summary>
	/// All state is static and set at most once per process, except the 2003-mode flag, which only
	/// EnableWindows2003Mode changes.
	/// </summary>
	public static class WindowsVersion
	{
		private static class Interop
		{
			/// <summary>
			/// The default sequential layout must match the native OSVERSIONINFOEX field by field
			/// so GetVersionEx writes each value into the right member; reordering fields or
			/// changing a field type would shift every later value.
			/// </summary>
			internal struct OSVERSIONINFOEX
			{
				/// <summary>
				/// Must hold the marshalled size of this struct before the call, because the API
				/// reads it to tell which structure it was given.
				/// </summary>
				public int dwOSVersionInfoSize;

				public int dwMajorVersion;

				public int dwMinorVersion;

				public int dwBuildNumber;

				public int dwPlatformId;

				/// <summary>
				/// An inline buffer of 128 characters marshalled by value, which keeps the struct
				/// at a fixed size.
				/// </summary>
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
				public string szCSDVersion;

				public short wServicePackMajor;

				public short wServicePackMinor;

				public short wSuiteMask;

				/// <summary>
				/// This is compared against VER_NT_WORKSTATION in ProductType below.
				/// </summary>
				public byte wProductType;

				public byte wReserved;
			}

			/// <summary>
			/// Byte-sized so a value can be cast and compared directly against wProductType.
			/// </summary>
			internal enum ProductType : byte
			{
				VER_NT_DOMAIN_CONTROLLER = 2,
				VER_NT_SERVER = 3,
				VER_NT_WORKSTATION = 1
			}

			[Flags]
			internal enum SuiteMask : ushort
			{
				VER_SUITE_BACKOFFICE = 4,
				VER_SUITE_BLADE = 0x400,
				VER_SUITE_COMPUTE_SERVER = 0x4000,
				VER_SUITE_DATACENTER = 0x80,
				VER_SUITE_ENTERPRISE = 2,
				VER_SUITE_EMBEDDEDNT = 0x40,
				VER_SUITE_PERSONAL = 0x200,
				VER_SUITE_SINGLEUSERTS = 0x100,
				VER_SUITE_SMALLBUSINESS = 1,
				VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x20,
				VER_SUITE_STORAGE_SERVER = 0x2000,
				VER_SUITE_TERMINAL = 0x10,
				VER_SUITE_WH_SERVER = 0x8000
			}

			/// <summary>
			/// Fills the struct in place through ref and reports success as a Win32 BOOL marshalled
			/// to bool.
			/// </summary>
			[DllImport("kernel32.dll", EntryPoint = "GetVersionEx")]
			internal static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);
		}

		public enum WindowsVersionGeneration
		{
			Unknown,
			Win2000,
			WinXP,
			WinVista,
			Win7,
			Win8,
			Win81,
			Win10
		}

		/// <summary>
		/// The default Lazy mode runs the delegate once even with concurrent first callers; later
		/// reads of IsServer return the cached value without another native call.
		/// </summary>
		private static Lazy<bool> _isServer = new Lazy<bool>(delegate
		{
			Interop.OSVERSIONINFOEX versionInfo = default(Interop.OSVERSIONINFOEX);
			versionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(Interop.OSVERSIONINFOEX));
			// The return value is not read. If the call fails, wProductType keeps the 0 from
			// default(...), which differs from VER_NT_WORKSTATION, so the result is true.
			Interop.GetVersionEx(ref versionInfo);
			// Domain controllers (2) and servers (3) both count as server, and only a workstation
			// (1) gives false.
			return versionInfo.wProductType != (byte)Interop.ProductType.VER_NT_WORKSTATION;
		});

		/// <summary>
		/// Static initializers run once, in textual order, when the class is first used, so these
		/// flags reflect the OS version at that moment and never change afterwards.
		/// </summary>
		private static bool _isWindowsServer2008To2012R2 = DetectIsWindowsServer2008To2012R2();

		private static bool _isWindowsServer2008Or2008R2 = DetectIsWindowsServer2008Or2008R2();

		private static bool _isWindowsServer2008 = DetectIsWindowsServer2008();

		public static bool IsServer => _isServer.Value;

		/// <summary>
		/// True for any major version 6, such as 6.1 or 6.3. It does not consult IsServer, so a 6.1
		/// client machine also gives true.
		/// </summary>
		private static bool DetectIsWindowsServer2008To2012R2()
		{
			Version version = Environment.OSVersion.Version;
			return version.Major == 6;
		}

		/// <summary>
		/// Narrower than the method above: 6.0 and 6.1 give true, while 6.2 and 6.3 give false.
		/// </summary>
		private static bool DetectIsWindowsServer2008Or2008R2()
		{
			Version version = Environment.OSVersion.Version;
			if (version.Major == 6)
			{
				int minor = version.Minor;
				if (minor == 0 || minor == 1)
				{
					return true;
				}
			}
			return false;
		}

		public static bool IsWindowsServer2008To2012R2 => _isWindowsServer2008To2012R2;

		public static bool IsWindowsServer2008Or2008R2 => _isWindowsServer2008Or2008R2;

		/// <summary>
		/// Only 6.0 matches; 6.0.6002 passes because only Major and Minor are compared.
		/// </summary>
		private static bool DetectIsWindowsServer2008()
		{
			Version version = Environment.OSVersion.Version;
			if (version.Major == 6 && version.Minor == 0)
			{
				return true;
			}
			return false;
		}

		public static bool IsWindowsServer2008 => _isWindowsServer2008;

		/// <summary>
		/// Must stay sorted in ascending order of version, because the lookup stops at the first
		/// entry above the input and keeps the entry before it. Each entry covers its own version
		/// and everything up to the next one, so 6.1.7601 maps to Windows 7.
		/// </summary>
		private static readonly Tuple<Version, string, WindowsVersionGeneration>[] _clientVersions = new Tuple<Version, string, WindowsVersionGeneration>[]
		{
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(5, 0), "Windows 2000 Professional", WindowsVersionGeneration.Win2000),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(5, 1), "Windows XP", WindowsVersionGeneration.WinXP),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 0), "Windows Vista", WindowsVersionGeneration.WinVista),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 1), "Windows 7", WindowsVersionGeneration.Win7),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 2), "Windows 8", WindowsVersionGeneration.Win8),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 3), "Windows 8.1", WindowsVersionGeneration.Win81),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(10, 0), "Windows 10", WindowsVersionGeneration.Win10)
		};

		/// <summary>
		/// On the server table, any 6.2 build, such as 6.2.9200, maps to Windows Server 2012 and 6.3
		/// to Windows Server 2012 R2. Likewise 10.0.14393 gives Server 2016 and 10.0.17763 gives
		/// Server 2019.
		/// </summary>
		private static readonly Tuple<Version, string, WindowsVersionGeneration>[] _serverVersions = new Tuple<Version, string, WindowsVersionGeneration>[]
		{
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(5, 0), "Windows 2000 Server", WindowsVersionGeneration.Win2000),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(5, 2), "Windows Server 2003", WindowsVersionGeneration.WinXP),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 0), "Windows Server 2008", WindowsVersionGeneration.WinVista),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 1), "Windows Server 2008 R2", WindowsVersionGeneration.Win7),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 2), "Windows Server 2012", WindowsVersionGeneration.Win8),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 2, 9200), "Windows Server 2012", WindowsVersionGeneration.Win8),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(6, 3), "Windows Server 2012 R2", WindowsVersionGeneration.Win81),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(10, 0), "Windows Server 2016", WindowsVersionGeneration.Win10),
			new Tuple<Version, string, WindowsVersionGeneration>(new Version(10, 0, 17760), "Windows Server 2019", WindowsVersionGeneration.Win10)
		};

		/// <summary>
		/// Passes the full version string, such as 10.0.19045.0, together with IsServer, so the
		/// first call here also triggers the GetVersionEx call.
		/// </summary>
		public static string GetCurrentWindowsVersion()
		{
			return GetWindowsVersion(Environment.OSVersion.Version.ToString(), IsServer);
		}

		/// <summary>
		/// Same lookup as GetCurrentWindowsVersion, but the generation value is kept next to the
		/// name.
		/// </summary>
		public static Tuple<string, WindowsVersionGeneration> GetCurrentWindowsVersionAndGeneration()
		{
			return GetWindowsVersionAndGeneration(Environment.OSVersion.Version.ToString(), IsServer);
		}

		/// <summary>
		/// Scans the chosen table from the top and remembers the last entry whose version is not
		/// above the input. For example, the client input 6.3.9600 passes 5.0 through 6.3 and stops
		/// at 10.0, giving Windows 8.1 and Win81.
		/// </summary>
		public static Tuple<string, WindowsVersionGeneration> GetWindowsVersionAndGeneration(string versionNumber, bool isServer)
		{
			Version version;
			// Version.TryParse needs two to four numeric parts, so null, "10" and "abc" all fail
			// and give the invalid result with Unknown.
			if (!Version.TryParse(versionNumber, out version))
			{
				return Tuple.Create("Unknown version (invalid)", WindowsVersionGeneration.Unknown);
			}
			// The same number maps to different names per table: 6.1 is Windows 7 on clients and
			// Windows Server 2008 R2 on servers.
			Tuple<Version, string, WindowsVersionGeneration>[] versions = isServer ? _serverVersions : _clientVersions;
			// Returned when no entry applies: an input below the first entry, such as 4.0, breaks
			// on the first comparison and returns "?" with Unknown.
			Tuple<string, WindowsVersionGeneration> result = new Tuple<string, WindowsVersionGeneration>("?", WindowsVersionGeneration.Unknown);
			foreach (Tuple<Version, string, WindowsVersionGeneration> tuple in versions)
			{
				// Version comparison treats a missing build as lower than any given build, so 6.2
				// < 6.2.9200. On the server table, 10.0.14393 is below 10.0.17760 and stops at
				// Server 2016, while 10.0.17763 passes both 10.0 entries and ends at Server 2019.
				if (version < tuple.Item1)
				{
					break;
				}
				// This is overwritten for each entry at or below the input, so versions past the
				// table's end, such as 11.0, still map to the last entry (Windows 10 on clients).
				result = new Tuple<string, WindowsVersionGeneration>(tuple.Item2, tuple.Item3);
			}
			return result;
		}

		/// <summary>
		/// Drops the generation and returns only the display name, including the "?" and
		/// invalid-input texts.
		/// </summary>
		public static string GetWindowsVersion(string versionNumber, bool isServer)
		{
			return GetWindowsVersionAndGeneration(versionNumber, isServer).Item1;
		}

		/// <summary>
		/// A one-way switch: nothing here resets it to false, and it is independent of the detected
		/// OS version.
		/// </summary>
		private static bool _runsWindows2003Mode = false;

		public static bool RunsWindows2003Mode => _runsWindows2003Mode;

		public static void EnableWindows2003Mode()
		{
			_runsWindows2003Mode = true;
		}
	}
}
namespace Obvilin.Common.BackendTypes
{
	/// <summary>
	/// A marker with no members; it means something only by being applied. AllowMultiple false
	/// allows it once per target, and the two attributes below follow the same pattern.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
	internal sealed class BackendModelAttribute : Attribute
	{
	}
	[AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
	internal sealed class RemoteStatusDirectModelAttribute : Attribute
	{
	}
	[AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
	internal sealed class RemoteStatusRelayModelAttribute : Attribute
	{
	}
	[BackendModel]
	public class AccountRecoverLicenseNumberJson_v1
	{
		/// <summary>
		/// Under Newtonsoft.Json, a [JsonProperty] with no name keeps the C# property name as the
		/// JSON key, so renaming a property like this changes the wire format.
		/// </summary>
		[JsonProperty]
		public string Email { get; set; }
	}
	/// <summary>
	/// The account-creation shapes _v1 to _v5 are separate classes, and a later version is not a
	/// superset of an earlier one. For example, _v4 omits the ResellerCode that _v2 and _v3 carry,
	/// and _v5 adds the found-product and promotion fields.
	/// </summary>
	[BackendModel]
	public class AccountCreateAccountJson_v1
	{
		[JsonProperty]
		public string CompanyName { get; set; }

		[JsonProperty]
		public string Email { get; set; }

		[JsonProperty]
		public string Password { get; set; }
	}
	[BackendModel]
	public class AccountCreateAccountJson_v2
	{
		[JsonProperty]
		public string CompanyName { get; set; }

		[JsonProperty]
		public string Email { get; set; }

		[JsonProperty]
		public string Password { get; set; }

		[JsonProperty]
		public string ResellerCode { get; set; }
	}
	[BackendModel]
	public class AccountCreateAccountJson_v3
	{
		[JsonProperty]
		public string CompanyName { get; set; }

		[JsonProperty]
		public string Email { get; set; }

		[JsonProperty]
		public string Password { get; set; }

		[JsonProperty]
		public string ResellerCode { get; set; }

		[JsonProperty]
		public string ComputerIdentifierHash { get; set; }
	}
	[BackendModel]
	public class AccountCreateAccountJson_v4
	{
		[JsonProperty]
		public string CompanyName { get; set; }

		[JsonProperty]
		public string Email { get; set; }

		[JsonProperty]
		public string Password { get; set; }

		[JsonProperty]
		public string ComputerIdentifierHash { get; set; }
	}
	[BackendModel]
	public class AccountCreateAccountJson_v5
	{
		[JsonProperty]
		public string CompanyName { get; set; }

		[JsonProperty]
		public string Email { get; set; }

		[JsonProperty]
		public string Password { get; set; }

		[JsonProperty]
		public string ComputerIdentifierHash { get; set; }

		[JsonProperty]
		public string FoundProductID { get; set; }

		[JsonProperty]
		public string FoundProductOther { get; set; }

		[JsonProperty]
		public string PromotionCode { get; set; }
	}
	[BackendModel]
	public class BlacklistFindExtraGeoInfoJson_v1
	{
		[JsonProperty]
		public string LicenseKey { get; set; }

		/// <summary>
		/// Stays null when the key is absent from the JSON, so readers must handle both null and an
		/// empty array.
		/// </summary>
		[JsonProperty]
		public string[] IPAddresses { get; set; }
	}
	[BackendModel]
	public class BlacklistReportJson_v1
	{
		[JsonProperty]
		public string LicenseKey { get; set; }

		[JsonProperty]
		public string BlockIPAddress { get; set; }

		[JsonProperty]
		public string ClientComputerName { get; set; }

		[JsonProperty]
		public string Traceroute { get; set; }
	}
	/// <summary>
	/// Adds no properties of its own. It inherits all four from _v1 and adds a copying constructor.
	/// </summary>
	[BackendModel]
	public class BlacklistReportJson_v2 : BlacklistReportJson_v1
	{
		/// <summary>
		/// Copies the four properties one by one and dereferences json on each line, so a null
		/// argument throws. Any property later added to _v1 needs a matching line here to be
		/// carried over.
		/// </summary>
		public BlacklistReportJson_v2(BlacklistReportJson_v1 json)
		{
			base.LicenseKey = json.LicenseKey;
			base.BlockIPAddress = json.BlockIPAddress;
			base.ClientComputerName = json.ClientComputerName;
			base.Traceroute = json.Traceroute;
		}

		/// <summary>
		/// Json.NET uses a public parameterless constructor when one exists, so deserialization
		/// goes through this one and not the copying constructor.
		/// </summary>
		public BlacklistReportJson_v2()
		{
		}
	}
	[RemoteStatusDirectModel]
	public class RemoteStatusDirectVersionEndpointsResult
	{
		/// <summary>
		/// The explicit name fixes the JSON key as lowercase "versions" whatever the property is
		/// called. RelayToken and IsValid below are named the same way.
		/// </summary>
		[JsonProperty("versions")]
		public string[] Versions { get; set; }
	}
	[BackendModel]
	public class RemoteStatusClientDisableJson_v1
	{
		[JsonProperty]
		public LicenseCheckLicenseJson_v2 LicenseCheck { get; set; }

		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	[BackendModel]
	public class RemoteStatusClientDisableResult_v1
	{
		/// <summary>
		/// Has no [JsonProperty], but with default serializer settings Json.NET still includes
		/// public properties, so this one is written under its own name.
		/// </summary>
		public PlainStatus ResultStatus { get; set; }

		/// <summary>
		/// A missing or absent ID deserializes as Guid.Empty, not null, because Guid is a value
		/// type.
		/// </summary>
		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusComputerID { get; set; }
	}
	[BackendModel]
	public class RemoteStatusClientRegisterJson_v1
	{
		[JsonProperty]
		public LicenseCheckLicenseJson_v2 LicenseCheck { get; set; }

		[JsonProperty]
		public RemoteStatusCertificateJson_v1 ClientCertificate { get; set; }

		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	[BackendModel]
	public class RemoteStatusClientRegisterResult_v1
	{
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusComputerID { get; set; }

		[JsonProperty]
		public RemoteStatusAvailableAccessClient_v1[] AccessClients { get; set; }
	}
	[BackendModel]
	public class RemoteStatusValidateRelayTokenJson_v1
	{
		[JsonProperty("relayToken")]
		public string RelayToken { get; set; }
	}
	[BackendModel]
	public class RemoteStatusValidateRelayTokenResult_v1
	{
		[JsonProperty("isValid")]
		public bool IsValid { get; set; }
	}
	[BackendModel]
	public class RemoteStatusClientIssueRelayTokenJson_v1
	{
		[JsonProperty]
		public LicenseCheckLicenseJson_v2 LicenseCheck { get; set; }

		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	[BackendModel]
	public class RemoteStatusClientIssueRelayTokenResult_v1
	{
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusComputerID { get; set; }

		[JsonProperty]
		public string RelayToken { get; set; }
	}
	[BackendModel]
	public class RemoteStatusClientGetAccessClientsJson_v1
	{
		[JsonProperty]
		public LicenseCheckLicenseJson_v2 LicenseCheck { get; set; }

		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	[BackendModel]
	public class RemoteStatusClientGetAccessClientsResult_v1
	{
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusComputerID { get; set; }

		[JsonProperty]
		public RemoteStatusAvailableAccessClient_v1[] AccessClients { get; set; }
	}
	[BackendModel]
	public class RemoteStatusGetCurrentVersionsJson_v1
	{
		/// <summary>
		/// Together with WindowsVersionIsServer, this matches the version-string and isServer pair
		/// that GetWindowsVersionAndGeneration takes.
		/// </summary>
		[JsonProperty]
		public string WindowsVersion { get; set; }

		[JsonProperty]
		public bool WindowsVersionIsServer { get; set; }

		/// <summary>
		/// Serialized by Newtonsoft.Json's default enum handling unless settings that are not shown
		/// here change it.
		/// </summary>
		[JsonProperty]
		public RemoteStatusMachineArchitecture MachineArchitecture { get; set; }

		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAvailableVersion
	{
		[JsonProperty]
		public string ProductName { get; set; }

		[JsonProperty]
		public string ProductVersion { get; set; }

		[JsonProperty]
		public string MinWindowsVersion { get; set; }

		[JsonProperty]
		public string MaxWindowsVersionExclusive { get; set; }

		/// <summary>
		/// An array, so one available version can list several architectures. It is null when the
		/// key is absent.
		/// </summary>
		[JsonProperty]
		public RemoteStatusMachineArchitecture[] SupportedMachineArchitectures { get; set; }
	}
	[BackendModel]
	public class RemoteStatusGetCurrentVersionsResult_v1
	{
		[JsonProperty]
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public RemoteStatusAvailableVersion[] AvailableVersions { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientGetClientsResult_v1
	{
		[JsonProperty]
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		/// <summary>
		/// Sent alongside RemoteStatusAccountID as a separate Guid. The two are distinct fields,
		/// and a missing one reads as Guid.Empty.
		/// </summary>
		[JsonProperty]
		public Guid AccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccessClientID { get; set; }

		[JsonProperty]
		public RemoteStatusAvailableComputer_v1[] Computers { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientGetClientsJson_v1
	{
		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientIssueRelayTokenResult_v1
	{
		[JsonProperty]
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		[JsonProperty]
		public Guid AccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccessClientID { get; set; }

		[JsonProperty]
		public string RelayToken { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientIssueRelayTokenJson_v1
	{
		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientDisableClientResult_v1
	{
		[JsonProperty]
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		[JsonProperty]
		public Guid AccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccessClientID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusComputerID { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientDisableClientJson_v1
	{
		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }

		/// <summary>
		/// Unlike the other access-client request shapes here, this one carries a computer ID in
		/// addition to product and version.
		/// </summary>
		[JsonProperty]
		public Guid RemoteStatusComputerID { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientDisableResult_v1
	{
		[JsonProperty]
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		[JsonProperty]
		public Guid AccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccessClientID { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientDisableJson_v1
	{
		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientRegisterJson_v1
	{
		[JsonProperty]
		public string ObvilinAccount { get; set; }

		[JsonProperty]
		public string Password { get; set; }

		[JsonProperty]
		public RemoteStatusCertificateJson_v1 AccessCertificate { get; set; }

		[JsonProperty]
		public string ClientProduct { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }
	}
	/// <summary>
	/// The same public-key and thumbprint pair appears flattened in
	/// RemoteStatusAvailableComputer_v1 as CertificatePublicKey and CertificateThumbprint.
	/// </summary>
	[BackendModel]
	public class RemoteStatusCertificateJson_v1
	{
		[JsonProperty]
		public string CertificatePublicKey { get; set; }

		[JsonProperty]
		public string Thumbprint { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAccessClientRegisterResult_v1
	{
		[JsonProperty]
		public PlainStatus ResultStatus { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccountID { get; set; }

		[JsonProperty]
		public Guid AccountID { get; set; }

		[JsonProperty]
		public Guid RemoteStatusAccessClientID { get; set; }

		[JsonProperty]
		public RemoteStatusAvailableComputer_v1[] Computers { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAvailableComputer_v1
	{
		[JsonProperty]
		public Guid RemoteStatusComputerID { get; set; }

		[JsonProperty]
		public string ComputerName { get; set; }

		[JsonProperty]
		public string WindowsVersion { get; set; }

		/// <summary>
		/// A bool defaults to false when the key is absent, so a missing flag cannot be told apart
		/// from an explicit false.
		/// </summary>
		[JsonProperty]
		public bool WindowsVersionIsServer { get; set; }

		[JsonProperty]
		public bool WindowsVersionIs64Bit { get; set; }

		[JsonProperty]
		public string ClientVersion { get; set; }

		[JsonProperty]
		public string IPAddress { get; set; }

		[JsonProperty]
		public string CertificatePublicKey { get; set; }

		[JsonProperty]
		public string CertificateThumbprint { get; set; }

		/// <summary>
		/// A nested object that stays null if the response omits it.
		/// </summary>
		[JsonProperty]
		public RemoteStatusAvailableComputerLicenseInfo_v1 LicenseInfo { get; set; }
	}
	[BackendModel]
	public class RemoteStatusAvailableComputerLicenseInfo_v1
	{
		[JsonProperty]
		public string Status { get; set; }

		/// <summary>
		/// Nullable, so an absent or null JSON value stays null rather than becoming
		/// DateTime.MinValue. The two date fields below behave the same way.
		/// </summary>
		[JsonProperty]
		public DateTime? LastSeenServerUTC { get; set; }

		[JsonProperty]
		public DateTime? LicenseExpirationDate { get; set; }

		[JsonProperty]
		public DateTime? TokenExpiresUTC { get; set; }
	}
}
