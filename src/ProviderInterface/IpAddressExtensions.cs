/*
 * Reads the leading octet of an IPv4 address, directly or from the first address of a range, e.g.
 * 192 for 192.168.1.1.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Obvilin.ProviderInterface
{
    public static class IPAddressExtensions
    {
        public static byte FirstByte(this IPAddress address)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));
            address.ThrowIfNotIPv4(nameof(address));
            return address.GetAddressBytes()[0];
        }

        /// <summary>
        /// The first address of the range is checked again as IPv4 inside FirstByte.
        /// </summary>
        public static byte FirstByteOfFirstAddress(this IPRange range)
        {
            if (range == null)
                throw new ArgumentNullException(nameof(range));
            return range.FirstAddress.FirstByte();
        }
    }
}
