/*
 * Asks the backend which product versions are available and answers whether a newer one fits this
 * machine. CheckOnce sends the Windows version, server flag and native processor architecture in
 * one request, then on the UI dispatcher wraps the result in a VersionInformation that replaces
 * CurrentVersionInformation. VersionInformation parses each offered version once, and
 * GetNewerVersion filters those entries by product, Windows version range and architecture. Until
 * a check succeeds, the current value holds an empty VersionInformation, so every query returns
 * null.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Obvilin.BackendTypes;
using Obvilin.ClientCommon;
using Obvilin.Common.BackendTypes;
using System.Reactive.Threading.Tasks;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Threading;
using Obvilin.RemoteStatus.Common.Communication;
using System.Runtime.InteropServices;

namespace Obvilin.RemoteStatus.Client {
	public static class UpdateChecker {

		/// <summary>
		/// Maps the relay enum to the local one by member name; a relay member with no same-named
		/// local member gives null rather than a guess.
		/// </summary>
		public static RemoteStatusMachineArchitecture? ToMachineArchitecture(this RemoteStatusRelayMachineArchitecture relay) {
			RemoteStatusMachineArchitecture result;
			if (Enum.TryParse<RemoteStatusMachineArchitecture>(relay.ToString(), out result)) {
				return result;
			}
			return null; // null = unknown
		}

		public static ICurrentValue<VersionInformation> CurrentVersionInformation {
			get {
				return _currentVersionInformation;
			}
		}
		/// <summary>
		/// Starts empty, so GetNewerVersion can be called before any check has completed and simply
		/// returns null.
		/// </summary>
		private static readonly MutableCurrentValue<VersionInformation> _currentVersionInformation = new MutableCurrentValue<VersionInformation>(new VersionInformation(null));

		public class VersionInformation {

			private AvailableVersion[] _versions;

			private static Version TryParseVersion(string v) {
				Version result;
				if (Version.TryParse(v, out result)) {
					if (result.Revision == -1) {
						Version.TryParse(v + ".0", out result);
					}
					return result;
				} else {
					return null;
				}
			}

			/// <summary>
			/// A null result yields an empty list. Otherwise each offered entry is copied with its
			/// version strings parsed, unparseable ones becoming null, and the product version is
			/// also kept as text so it can be returned unchanged.
			/// </summary>
			public VersionInformation(RemoteStatusGetCurrentVersionsResult_v1 currentVersionsResult) {
				_versions = currentVersionsResult == null ? new AvailableVersion[0] : currentVersionsResult.AvailableVersions.Select(v => new AvailableVersion {
					ProductName = v.ProductName,
					ProductVersion = TryParseVersion(v.ProductVersion),
					ProductVersionAsGiven = v.ProductVersion,
					MinWindowsVersion = TryParseVersion(v.MinWindowsVersion),
					MaxWindowsVersionExclusive = TryParseVersion(v.MaxWindowsVersionExclusive),
					SupportedMachineArchitectures = v.SupportedMachineArchitectures.ToArray()
				}).ToArray();
			}

			public string GetNewerVersion(string productName, string currentVersion, string currentWindowsVersion, RemoteStatusMachineArchitecture architecture) {
				Version currVer = TryParseVersion(currentVersion);
				Version currWinVer = TryParseVersion(currentWindowsVersion);
				// Version comparisons do not skip a null side, so nulls are ruled out first: an entry
				// without a minimum Windows version is skipped, as is any entry when a version fails
				// to parse. A null maximum alone means no upper limit.
				return _versions.FirstOrDefault<AvailableVersion>(av =>
					av.ProductName == productName &&
					av.MinWindowsVersion != null && currWinVer != null && av.ProductVersion != null && currVer != null &&
					av.MinWindowsVersion <= currWinVer &&
					(av.MaxWindowsVersionExclusive == null || av.MaxWindowsVersionExclusive > currWinVer) &&
					av.SupportedMachineArchitectures.Contains(architecture) &&
					av.ProductVersion > currVer
				)?.ProductVersionAsGiven;
			}

			/// <summary>
			/// One offered version after parsing; each Version property is null when its text did
			/// not parse.
			/// </summary>
			public class AvailableVersion {
				public String ProductName { get; set; }
				public Version ProductVersion { get; set; }
				public Version MinWindowsVersion { get; set; }
				public Version MaxWindowsVersionExclusive { get; set; }
				public RemoteStatusMachineArchitecture[] SupportedMachineArchitectures { get; set; }
				public string ProductVersionAsGiven { get; set; }
			}
		}

		/// <summary>
		/// Sends one request and replaces CurrentVersionInformation when the result is delivered on
		/// the UI dispatcher. A failed request is logged and leaves CurrentVersionInformation as it was.
		/// </summary>
		internal static void CheckOnce() {
			Version windowsVersion = Environment.OSVersion.Version;
			bool windowsIsServer = Obvilin.Common.WindowsVersion.IsServer;
			// The request task becomes an observable whose delivery moves to the UI dispatcher, so
			// the current value is replaced there.
			var observable = GlobalUI.ObserveOnUIDispatcher(
				TaskObservableExtensions.ToObservable(Obvilin.BackendTypes.Requests.RemoteStatus.GetCurrentVersions_v1Async(
					Constants.ServerEndpoint,
					new RemoteStatusGetCurrentVersionsJson_v1 {
						ClientProduct = Constants.RemoteStatusConsoleProduct,
						ClientVersion = Constants.RemoteStatusConsoleVersion,
						WindowsVersion = windowsVersion.ToString(),
						WindowsVersionIsServer = windowsIsServer,
						MachineArchitecture = GetProcessorArchitecture()
					}
				)));
			
			// Each call subscribes anew and sends its own request, so with repeated calls
			// whichever result arrives last sets the value.
			observable.Subscribe(v => {
				_currentVersionInformation.Value = new VersionInformation(v);
			}, e => wLog2.Log("Failed to check for new versions: " + e, 0));
		}



		/// <summary>
		/// Sequential layout mirrors the native structure that GetNativeSystemInfo fills. Field
		/// order and sizes must match it, and the pointer-sized fields make its size depend on
		/// process bitness.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct SYSTEM_INFO {
            public short wProcessorArchitecture;
            public short wReserved;
            public int dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public int dwNumberOfProcessors;
            public int dwProcessorType;
            public int dwAllocationGranularity;
            public short wProcessorLevel;
            public short wProcessorRevision;
        };

		/// <summary>
		/// Values of wProcessorArchitecture as defined by the Windows API.
		/// </summary>
		const int PROCESSOR_ARCHITECTURE_AMD64 = 9;
        const int PROCESSOR_ARCHITECTURE_IA64 = 6;
        const int PROCESSOR_ARCHITECTURE_ARM = 5;
        const int PROCESSOR_ARCHITECTURE_ARM64 = 12;
        const int PROCESSOR_ARCHITECTURE_INTEL = 0;

		[DllImport("kernel32.dll")]
        static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		/// <summary>
		/// GetNativeSystemInfo reports the machine's native architecture even to a 32-bit process
		/// running under WOW64, so such a client on 64-bit Windows reports X64.
		/// </summary>
		public static RemoteStatusMachineArchitecture GetProcessorArchitecture() {  
            SYSTEM_INFO systemInfo = new SYSTEM_INFO();
			
			GetNativeSystemInfo(ref systemInfo);

            switch (systemInfo.wProcessorArchitecture) {
                case PROCESSOR_ARCHITECTURE_AMD64:
                    return RemoteStatusMachineArchitecture.X64;
                case PROCESSOR_ARCHITECTURE_INTEL:
                    return RemoteStatusMachineArchitecture.X86;
				case PROCESSOR_ARCHITECTURE_ARM:
					return RemoteStatusMachineArchitecture.ARM32;
				case PROCESSOR_ARCHITECTURE_ARM64:
					return RemoteStatusMachineArchitecture.ARM64;
                // Any other code, IA64 included, is reported as X86.
                default:
                    return RemoteStatusMachineArchitecture.X86;
            }
        }
	}
}
