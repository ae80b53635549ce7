/*
 * Holds an IPv4 address with a prefix length checked to 0-32 and can expand it into an IPRange; a
 * separate static test checks whether an address falls in a block given as "a.b.c.d/n" text.
 */
using System;
using System.Net;

namespace Obvilin.ProviderInterface
{
    public class IPCIDRMask
    {
        private readonly IPAddress _address;
        private readonly byte _cidrLength;

        public IPCIDRMask(IPAddress address, byte cidrLength)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));

            address.ThrowIfNotIPv4(nameof(address));

            if (cidrLength > 32)
                throw new ArgumentOutOfRangeException(nameof(cidrLength), cidrLength, "CIDR numbers for IPv4 addresses must be in the range 0-32.");

            _address = address;
            _cidrLength = cidrLength;
        }

        public static bool IsIPInBlock(string cidrString, IPAddress ip)
        {
            var arrCidr = cidrString.Split('/');

            if (arrCidr.Length != 2)
            {
                throw new ArgumentException("Not a valid cidr string", nameof(cidrString));
            }

            var intBaseIp = BitConverter.ToInt32(PluggableIPInterning.TryParse(arrCidr[0]).GetAddressBytes(), 0);  // our base ip
            // Shifted as a long, because a 32-bit shift by 32 acts as a shift by 0; "/0" then
            // gives an empty mask that compares no bits.
            var intMask = IPAddress.HostToNetworkOrder(unchecked((int)(-1L << (32 - int.Parse(arrCidr[1])))));  // our netmask
            var intIpToTest = BitConverter.ToInt32(ip.GetAddressBytes(), 0);  // our test ip

            return (intBaseIp & intMask) == (intIpToTest & intMask);
        }

        public override string ToString()
        {
            return (_address + @"/" + _cidrLength);
        }

        public IPAddress Address
        {
            get { return _address;}
        }

        public byte CidrLength
        {
            get { return _cidrLength;}
        }

        public IPRange GetIPRange()
        {
            return (IPRange.FromCidr(_address, _cidrLength));
        }
    }
}
