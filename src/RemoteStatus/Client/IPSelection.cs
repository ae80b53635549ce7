/*
 * Chooses which of another computer's IPv4 addresses this machine should contact, based on the
 * local subnets of the network interface that carries traffic to one fixed host. The constructor
 * resolves that host, asks the Windows routing API for the best interface index toward it, and
 * stores that interface's IPv4 subnets together with the private blocks they overlap.
 * PickAppropriateIPAddressOfCandidateString then ranks the candidates against these two readonly
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Obvilin.ProviderInterface;



namespace Obvilin.RemoteStatus.Client
{
	class IPSelection
	{
		#region - IP address utilities -

		private static class NativeMethods
		{
			[DllImport("Iphlpapi", SetLastError = true)]
			internal static extern int GetBestRoute(UInt32 dwDestAddr, UInt32 dwSourceAddr, IntPtr pBestRoute);

			[DllImport("Iphlpapi", SetLastError = true)]
			internal static extern int GetBestRoute(UInt32 dwDestAddr, UInt32 dwSourceAddr, out MIB_IPFORWARDROW pBestRoute);

			[DllImport("Iphlpapi", SetLastError = true)]
			internal static extern int GetBestInterfaceEx(byte[] socketAddress, out int pdwBestIfIndex); 

			/// <summary>
			/// Sequential layout maps the fields in declaration order onto the native route row, so
			/// their order and Int32 widths must not change.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			internal struct MIB_IPFORWARDROW
			{
				internal Int32 dwForwardDest;
				internal Int32 dwForwardMask;
				internal Int32 dwForwardPolicy;
				internal Int32 dwForwardNextHop;
				internal Int32 dwForwardIfIndex;
				internal Int32 dwForwardType;
				internal Int32 dwForwardProto;
				internal Int32 dwForwardAge;
				internal Int32 dwForwardNextHopAS;
				internal Int32 dwForwardMetric1;
				internal Int32 dwForwardMetric2;
				internal Int32 dwForwardMetric3;
				internal Int32 dwForwardMetric4;
				internal Int32 dwForwardMetric5;
			}
		}

		private static IPAddress IPAddressFromInt(Int32 address)
		{
			return IPAddressFromInt((Int64)address);
		}

		private static IPAddress IPAddressFromInt(Int64 address)
		{
			return new IPAddress(address);
		}

		#endregion



		private readonly IPRange[] _myInterfaces;
		private readonly IPRange[] _inflatedInterfaces;



		#region - constructor -

		public IPSelection()
		{
			var sb = new StringBuilder();

			// Only the first IPv4 result is used, because GetBestInterface builds an IPv4 endpoint
			// from it.
			var addr = Dns.GetHostAddresses("s.obvilin.example").FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
			var interfaceNumber = GetBestInterface(addr);
			sb.AppendFormat("primary dns hostname address = {0}", addr); sb.AppendLine();
			sb.AppendFormat("interface number = {0}", interfaceNumber); sb.AppendLine();

			sb.AppendLine();

			var self = IPRange.TryParse("127.0.0.1/8");

			var interfaceRanges = new List<IPRange>();
			var interfaceRangesOfInterest = new List<IPRange>();

			// Keeps only adapters whose IPv4 index equals the routing interface, so addresses from
			// other adapters never enter either array.
			var interfaces = NetworkInterface.GetAllNetworkInterfaces()
				.Where(ni => ni.Supports(NetworkInterfaceComponent.IPv4) && ni.GetIPProperties().GetIPv4Properties().Index == interfaceNumber);
			foreach (var iface in interfaces)
			{
				var prop = iface.GetIPProperties();
				var anycast = prop.AnycastAddresses;
				var unicasts = prop.UnicastAddresses;

				sb.AppendLine("interface: " + iface.Name + "; " + iface.Description + "; " + iface.OperationalStatus);

				foreach (var unicast in unicasts)
				{
					if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
						continue;

					var mask = unicast.IPv4Mask;
					var ipaddr = unicast.Address;

					var interfaceRange = IPRange.FromMask(ipaddr, mask);

					interfaceRanges.Add(interfaceRange);

					var matchingWideNet = _internalIPAddressesRangesProper.FirstOrDefault(wide => wide.ContainsOverlap(interfaceRange));
					if (matchingWideNet != null)
					{
						interfaceRangesOfInterest.Add(matchingWideNet);
					}

					sb.AppendLine("- unicast pair: " + ipaddr + "; " + mask);
					sb.AppendLine("- range: " + interfaceRange + " (inflated range: " + (matchingWideNet == null ? "<none>" : matchingWideNet.ToString()) + ")");
				}
			}

			_myInterfaces = interfaceRanges.ToArray();
			// Several subnets inside one private block would add that block repeatedly, so the
			// comparer collapses them into a single entry.
			_inflatedInterfaces = interfaceRangesOfInterest.Distinct(IPRangeEqualityComparer.Instance).ToArray();
			sb.AppendLine();


			sb.AppendLine("other computers:");

			var rs = sb.ToString();
		}

		#endregion



		#region - Registered IP address ranges -

		private static readonly IPRange[] _internalIPAddressesRangesProper = MakeInternalIPAddressesRangesProper();
		private static IPRange[] MakeInternalIPAddressesRangesProper()
		{
			return new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16" }.Select(IPRange.TryParse).ToArray();
		}

		private static readonly IPRange[] _internalOrReservedIPAddressesRangesProper = MakeInternalOrReservedIPAddressesRangesProper();
		private static IPRange[] MakeInternalOrReservedIPAddressesRangesProper()
		{
			return new[] { "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12", "192.0.0.0/29", "192.0.2.0/24", "192.168.0.0/16", "198.18.0.0/15", "198.51.100.0/24", "203.0.113.0/24", "255.255.255.255/32", "192.88.99.0/24", "224.0.0.0/4", "240.0.0.0/4" }.Select(IPRange.TryParse).ToArray();
		}

		private static IPAddress TryParseIPv4Address(string x)
		{
			IPAddress result;
			if (IPAddress.TryParse(x, out result) && result.AddressFamily == AddressFamily.InterNetwork)
				return result;
			else
				return null;
		}

		/// <summary>
		/// Splits on ';', trims and parses each entry, and drops non-IPv4 or unparsable entries; an
		/// empty string yields an empty array.
		/// </summary>
		private IPAddress[] GetProperInternalAddresses(string allAddresses)
		{
			return allAddresses.Split(';').Select(z => TryParseIPv4Address(z.Trim()))
				.Where(z => z != null && _internalIPAddressesRangesProper.Any(r => r.IsIPAddressInRange(z)))
				.ToArray();
		}

		/// <summary>
		/// Keeps any parsed IPv4 address that falls in none of the internal or reserved ranges.
		/// </summary>
		private IPAddress[] GetPublicRoutableAddresses(string allAddresses)
		{
			return allAddresses.Split(';').Select(z => TryParseIPv4Address(z.Trim()))
				.Where(z => z != null && !_internalOrReservedIPAddressesRangesProper.Any(r => r.IsIPAddressInRange(z)))
				.ToArray();
		}

		#endregion


		private static int GetBestInterface(IPAddress destination)
		{
			int result;
			// Port 0 is passed because only the address takes part in interface selection; a
			// non-zero return code becomes a Win32Exception.
			int rc = NativeMethods.GetBestInterfaceEx(CopyArray(new IPEndPoint(destination, 0 /*'destPort'*/).Serialize()),
				out result);

			if (rc != 0)
				throw new Win32Exception();

			return result;
		}

		/// <summary>
		/// The native call takes a raw socket address buffer, so the SocketAddress bytes are copied
		/// one by one into a plain array of its Size.
		/// </summary>
		private static byte[] CopyArray(SocketAddress sa)
		{
			var result = new byte[sa.Size];

			for (var i = 0; i < result.Length; i++)
				result[i] = sa[i];

			return result;
		}


		public IPAddress PickAppropriateIPAddressOfCandidateString(string ipAddresses)
		{
			var rb = new StringBuilder();

			var internals = GetProperInternalAddresses(ipAddresses);

			foreach (var otherComputerAddress in internals)
			{
				var matchingInterfaces = _myInterfaces.Where(inf => inf.IsIPAddressInRange(otherComputerAddress)).ToArray();
				var success = false;
				rb.AppendFormat("{0} - matching interfaces:", otherComputerAddress); rb.AppendLine();
				foreach (var matchingInterface in matchingInterfaces)
				{
					rb.AppendFormat("  - {0}", matchingInterface); rb.AppendLine();
					success = true;
				}
				if (success)
				{
					return otherComputerAddress;
				}
			}

			// Second pass: a private candidate in the same private block as one of our subnets is
			// accepted even if it is outside the exact subnet.
			foreach (var otherComputerAddress in internals)
			{
				var matchingInterfaces = _inflatedInterfaces.Where(inf => inf.IsIPAddressInRange(otherComputerAddress)).ToArray();
				var success = false;
				rb.AppendFormat("{0} - matching inflated interfaces:", otherComputerAddress); rb.AppendLine();
				foreach (var matchingInterface in matchingInterfaces)
				{
					rb.AppendFormat("  - {0}", matchingInterface); rb.AppendLine();
					success = true;
				}
				if (success)
				{
					return otherComputerAddress;
				}
			}


			//raw IP addresses in a test environment
			var publicRoutables = GetPublicRoutableAddresses(ipAddresses);
			for (var i = 0; i < publicRoutables.Length; i++)
			{
				rb.AppendFormat("{0} - matching publicly routable address:", publicRoutables[i]); rb.AppendLine();
				return publicRoutables[i];
			}


			return null;
		}
	}
}
