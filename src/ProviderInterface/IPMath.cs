/*
 * Converts IPv4 addresses to and from host-order unsigned integers so that neighbouring addresses
 * can be found by simple arithmetic.
 */
using System;
using System.Net;
using System.Text;

namespace Obvilin.ProviderInterface
{
    public static class IPMath
    {
        public static IPRange AsIPRange(this IPAddress ipAddress)
        {
            if (ipAddress == null)
                throw new ArgumentNullException(nameof(ipAddress));

            ipAddress.ThrowIfNotIPv4(nameof(ipAddress));

            return new IPSingle(ipAddress);
        }

        public static IPAddress NextIPAddress(this IPAddress ipAddress)
        {
            if (ipAddress == null)
                throw new ArgumentNullException(nameof(ipAddress));

            ipAddress.ThrowIfNotIPv4(nameof(ipAddress));

            uint ip = ipToInt(ipAddress);
            if (ip != uint.MaxValue)
            {
                return intToIP(ip + 1);
            }
            return null;
        }

        public static IPAddress PreviousIPAddress(this IPAddress ipAddress)
        {
            if (ipAddress == null)
                throw new ArgumentNullException(nameof(ipAddress));

            ipAddress.ThrowIfNotIPv4(nameof(ipAddress));

            uint ip = ipToInt(ipAddress);
            if (ip != 0)
            {
                return intToIP(ip - 1);
            }
            return null;
        }

        internal static uint ipToInt(IPAddress ip)
        {
            return (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.GetAddressBytes(), 0));
        }

        /// <summary>
        /// Reverses the bytes on little-endian machines so the most significant byte becomes the
        /// first octet, undoing ipToInt.
        /// </summary>
        internal static IPAddress intToIP(uint intIP)
        {
            var ip = BitConverter.GetBytes(intIP);

            if (BitConverter.IsLittleEndian)
                ip = new[] { ip[3], ip[2], ip[1], ip[0] };

            return new IPAddress(ip);
        }
    }
}
