/*
 * Models an IPv4 range through an abstract base that subclasses fill with concrete first and last
 * addresses, and gathers the static ways to build ranges: from a base address with a prefix length
 * or mask, from start and end text, or by parsing one string. Equality goes through the textual
 * form of a range, while ordering uses the numeric first and then last address. Sorting and
 * merging rely on those numeric values, and the nested helper splits a numeric span into aligned
 * CIDR blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Obvilin.ProviderInterface
{
    /// <summary>
    /// This class is used to represent an IP range. It is the method used internally, and also exposed to users of this library. An IP range can represent (for an IPv4 space):
    /// A CIDR range.
    /// A single IP address.
    /// Any range of IP addresses that can be enumerated.
    /// Any range that needs multiple enumerations, or the resultant CIDR ranges to cover the range.
    /// </summary>
    [Serializable]
    public abstract class IPRange : IComparable<IPRange>, IComparable, IEquatable<IPRange>
    {
        /// <summary>
        /// Checks to see if an IP address is within an IP range object.
        /// </summary>
        /// <param name="address">IP address to look for.</param>
        /// <returns></returns>
        public abstract bool IsIPAddressInRange(IPAddress address);

        public abstract int CompareTo(IPRange other);
        public abstract int CompareTo(object obj);
        public abstract bool Equals(IPRange other);
        public abstract override int GetHashCode();
        public abstract override bool Equals(object obj);

        /// <summary>
        /// Compares the bounds of both ranges with IPAddress.Equals, so it looks only at the span
        /// covered and not at which subclass holds it.
        /// </summary>
        public bool IsExactEqualRange(IPRange b)
        {
            if (b == null)
                throw new ArgumentNullException(nameof(b));

            return FirstAddress.Equals(b.FirstAddress) && LastAddress.Equals(b.LastAddress);
        }

        /// <summary>
        /// Indicates that this range represents a single IP address only.
        /// </summary>
        public bool CoversSingleAddress
        {
            get { return FirstAddress.Equals(LastAddress); }
        }

        public abstract IPAddress FirstAddress { get; }
        public abstract IPAddress LastAddress { get; }
        /// <summary>
        /// Numeric forms of the bounds kept as long values, so adding one to the top address
        /// 4294967295 cannot overflow during merging.
        /// </summary>
        public abstract long CompareFirstAddress { get; }
        public abstract long CompareLastAddress { get; }

        /// <summary>
        /// Removes an IP address from an IP range.
        /// </summary>
        /// <param name="address">IP address to remove.</param>
        /// <returns>This could be the same range, or multiple ranges.</returns>
        public abstract IPRange[] RangesWithoutIPAddress(IPAddress address);

        /// <summary>
        /// Subtracts each given range in turn from every piece left over by the previous step,
        /// starting from this range alone; a range that splits a piece in two grows the working
        /// list, and an empty input returns just this range.
        /// </summary>
        public IPRange[] RangesWithoutIPRanges(IPRange[] ranges)
        {
            List<IPRange> remRange = new List<IPRange>();
            remRange.Add(this);

            foreach (var range in ranges)
            {
                List<IPRange> newRemRange = new List<IPRange>();
                foreach (var splitrange in remRange)
                {
                    newRemRange.AddRange(splitrange.RangesWithoutIPRange(range));
                }
                remRange = newRemRange;
            }
            return remRange.ToArray();
        }

        /// <summary>
        /// Removes an IP range from an IP range.
        /// </summary>
        /// <param name="range">IP range to remove.</param>
        /// <returns>This could be the same range, or multiple ranges.</returns>
        public abstract IPRange[] RangesWithoutIPRange(IPRange range);

        /// <summary>
        /// Converts this IP Range into CIDR masks that represent the IP Range.
        /// </summary>
        /// <returns>A value of IPV4 CIDR masks covering this exact IP range.</returns>
        public abstract IPCIDRMask[] GetCIDRMasks();

        /// <summary>
        /// Indicates if this IP range shows an overlap with another IP range.
        /// </summary>
        /// <param name="range">IP Range to check for overlap.</param>
        /// <returns>true if there is overlap - false if disjoint.</returns>
        public abstract bool ContainsOverlap(IPRange range);


        public static IPRange FromCidr(IPAddress baseAddress, byte cidrByte)
{
    if (baseAddress == null)
        throw new ArgumentNullException(nameof(baseAddress));

    baseAddress.ThrowIfNotIPv4(nameof(baseAddress));

    if (cidrByte > 32)
        throw new ArgumentOutOfRangeException(nameof(cidrByte), cidrByte, "CIDR numbers for IPv4 addresses must be in the range 0-32.");

    if (cidrByte == 32)
        return new IPSingle(baseAddress);

    // The mask table is indexed by prefix length, so index n holds the mask with n leading one
    // bits.
    IPAddress mask = _cidrMasks[cidrByte];
    return FromMask(baseAddress, mask);
}

public static IPRange FromMask(IPAddress baseAddress, IPAddress maskAddress)
{
    if (baseAddress == null)
        throw new ArgumentNullException(nameof(baseAddress));
    if (maskAddress == null)
        throw new ArgumentNullException(nameof(maskAddress));

    baseAddress.ThrowIfNotIPv4(nameof(baseAddress));
    maskAddress.ThrowIfNotIPv4(nameof(maskAddress));

    // An all-ones mask yields a single address, matching the /32 case of FromCidr.
    if (Equals(maskAddress, _cidrMasks[32]))
        return new IPSingle(baseAddress);

    byte[] baseBytes = baseAddress.GetAddressBytes();
    byte[] maskBytes = maskAddress.GetAddressBytes();

    byte[] addrBytes = new byte[baseBytes.Length];
    byte[] lastBytes = new byte[baseBytes.Length];

    for (int i = 0; i < baseBytes.Length; i++)
    {
        addrBytes[i] = (byte)(baseBytes[i] & maskBytes[i]);
        lastBytes[i] = (byte)(baseBytes[i] | ~maskBytes[i]);
    }

    IPAddress firstAddr = new IPAddress(addrBytes);
    IPAddress lastAddr = new IPAddress(lastBytes);

    return new IPSpan(firstAddr, lastAddr);
}

/// <summary>
/// Equality operators use the text-based comparer, so two null ranges are equal and a null and a
/// non-null range are not.
/// </summary>
public static bool operator ==(IPRange left, IPRange right)
{
    return IPRangeEqualityComparer.Instance.Equals(left, right);
}

public static bool operator !=(IPRange left, IPRange right)
{
    return !IPRangeEqualityComparer.Instance.Equals(left, right);
}

/// <summary>
/// Relational operators order by first address, then last address, with null sorting below any
/// range.
/// </summary>
public static bool operator <(IPRange left, IPRange right)
{
    return IPRangeComparer.Instance.Compare(left, right) < 0;
}

public static bool operator >(IPRange left, IPRange right)
{
    return IPRangeComparer.Instance.Compare(left, right) > 0;
}

public static bool operator <=(IPRange left, IPRange right)
{
    return IPRangeComparer.Instance.Compare(left, right) <= 0;
}

public static bool operator >=(IPRange left, IPRange right)
{
    return IPRangeComparer.Instance.Compare(left, right) >= 0;
}

/// <summary>
/// Effectively and linearly merges IP ranges.
/// </summary>
/// <param name="range"></param>
/// <returns></returns>
public static IEnumerable<IPRange> MergeRanges(IEnumerable<IPRange> range)
{
    // Sorting first lets each merge look only at the next range, since any range that could join
    // range i comes right after it.
    List<IPRange> ipRanges = range.OrderBy(ipRange => ipRange, IPRangeComparer.Instance).ToList();

    for (int i = 0; i < ipRanges.Count - 1; i++)
    {
        while (i != ipRanges.Count - 1 && ipRanges[i + 1].CompareFirstAddress <= ipRanges[i].CompareLastAddress + 1)
        {
            // Keeps the later of the two last addresses, so a range lying inside another does not
            // shorten the merged result.
            ipRanges[i] = new IPSpan(ipRanges[i].FirstAddress, ipRanges[i + 1].CompareLastAddress > ipRanges[i].CompareLastAddress ? ipRanges[i + 1].LastAddress : ipRanges[i].LastAddress);
            // Removal shortens the list, which the i != Count - 1 guard accounts for before i + 1
            // is read again.
            ipRanges.RemoveAt(i + 1);
        }
    }

    return ipRanges;
}

        public static IPRange FromCidrString(string cidrString)
        {
            if (cidrString == null)
                throw new ArgumentNullException(nameof(cidrString));

            var m = _cidrStringPattern.Match(cidrString);
            if (!m.Success)
                throw new ArgumentOutOfRangeException(nameof(cidrString), cidrString, "CIDR string must be IPv4 address with / and CIDR suffix (0-32).");

            // The pattern has already limited each octet to 0-255 and the suffix to 0-32, so
            // byte.Parse and the range check in FromCidr accept any matched suffix.
            var ip = PluggableIPInterning.TryParse(m.Groups["ip"].Value);
            var cidr = byte.Parse(m.Groups["cidr"].Value);

            return FromCidr(ip, cidr);
        }

        /// <summary>
        /// Returns null rather than throwing when either text fails to parse or the start sorts
        /// above the end; equal start and end still give a span.
        /// </summary>
        public static IPRange TryParseRange(string start, string end)
        {
            var ipStart = PluggableIPInterning.TryParse(start);
            if (ipStart == null)
                return null;

            var ipEnd = PluggableIPInterning.TryParse(end);
            if (ipEnd == null)
                return null;

            if (IPAddressComparer.Instance.Compare(ipStart, ipEnd) > 0)
                return null;

            return new IPSpan(ipStart, ipEnd);
        }

/// <summary>
/// Discards the kind of input recognised and returns only the range, or null on failure.
/// </summary>
public static IPRange TryParse(string str)
{
    IPRange range;
    if (TryParse(str, out range) == IPRangeParseAttempt.Failed)
        return null;
    return range;
}

public static IPRangeParseAttempt TryParse(string str, out IPRange parsed)
{
    parsed = null;

    if (string.IsNullOrWhiteSpace(str))
    {
        return IPRangeParseAttempt.Failed;
    }

    // The dash form is tried first, then the CIDR form, then a bare address; each pattern anchors
    // at both ends, so only one of the first two can match.
    var mRange = _ipRangeStringPattern.Match(str);
    if (mRange.Success)
    {
        var ip1 = mRange.Groups["ip1"].Value;
        var ip2 = mRange.Groups["ip2"].Value;
        var ipA = PluggableIPInterning.TryParse(ip1);
        var ipB = PluggableIPInterning.TryParse(ip2);
        // A start above the end is rejected, while a start equal to the end still yields a
        // one-address span.
        if (ipA.IsLargerThan(ipB))
            return IPRangeParseAttempt.Failed;
        parsed = new IPSpan(ipA, ipB);
        return IPRangeParseAttempt.IPAddressRange;
    }

    var mCidr = _cidrStringPattern.Match(str);
    if (mCidr.Success)
    {
        // FromCidrString matches the same pattern again before building the range.
        parsed = FromCidrString(str);
        return IPRangeParseAttempt.IPAddressCIDR;
    }

    var ipSingle = PluggableIPInterning.TryParse(str);
    if (ipSingle != null && ipSingle.AddressFamily == AddressFamily.InterNetwork)
    {
        // IPAddress.TryParse also accepts shortened forms such as "10.1", so input with fewer than
        // four dotted parts is refused here.
        if (str.Split('.').Length < 4)
        {
            parsed = null;
            return IPRangeParseAttempt.Failed;
        }

        parsed = new IPSingle(ipSingle);
        return IPRangeParseAttempt.IPAddress;
    }
    // IPv6 text or anything unparseable ends here as a failure.
    return IPRangeParseAttempt.Failed;
}

/// <summary>
/// Entry n is the IPv4 mask with n leading one bits, for n from 0 to 32.
/// </summary>
private static readonly IPAddress[] _cidrMasks = {
    IPAddress.Parse("0.0.0.0"),
    IPAddress.Parse("128.0.0.0"),
    IPAddress.Parse("192.0.0.0"),
    IPAddress.Parse("224.0.0.0"),
    IPAddress.Parse("240.0.0.0"),
    IPAddress.Parse("248.0.0.0"),
    IPAddress.Parse("252.0.0.0"),
    IPAddress.Parse("254.0.0.0"),
    IPAddress.Parse("255.0.0.0"),
    IPAddress.Parse("255.128.0.0"),
    IPAddress.Parse("255.192.0.0"),
    IPAddress.Parse("255.224.0.0"),
    IPAddress.Parse("255.240.0.0"),
    IPAddress.Parse("255.248.0.0"),
    IPAddress.Parse("255.252.0.0"),
    IPAddress.Parse("255.254.0.0"),
    IPAddress.Parse("255.255.0.0"),
    IPAddress.Parse("255.255.128.0"),
    IPAddress.Parse("255.255.192.0"),
    IPAddress.Parse("255.255.224.0"),
    IPAddress.Parse("255.255.240.0"),
    IPAddress.Parse("255.255.248.0"),
    IPAddress.Parse("255.255.252.0"),
    IPAddress.Parse("255.255.254.0"),
    IPAddress.Parse("255.255.255.0"),
    IPAddress.Parse("255.255.255.128"),
    IPAddress.Parse("255.255.255.192"),
    IPAddress.Parse("255.255.255.224"),
    IPAddress.Parse("255.255.255.240"),
    IPAddress.Parse("255.255.255.248"),
    IPAddress.Parse("255.255.255.252"),
    IPAddress.Parse("255.255.255.254"),
    IPAddress.Parse("255.255.255.255")};

/// <summary>
/// Matches a dotted IPv4 address whose octets are 0-255 without leading zeros, a slash, and a
/// prefix of 0-32, capturing them as ip and cidr.
/// </summary>
protected static readonly Regex _cidrStringPattern = new Regex(@"^(?<ip>(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5]))(\/(?<cidr>(\d|[1-2]\d|3[0-2])))$");
/// <summary>
/// Matches two such addresses joined by a dash with optional whitespace around it, captured as ip1
/// and ip2.
/// </summary>
private static readonly Regex _ipRangeStringPattern = new Regex(@"^(?<ip1>(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5]))\s*\-\s*(?<ip2>(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5]))$");

/// <summary>
/// Splits a numeric address span into CIDR blocks by repeatedly taking the largest block that both
/// starts on a boundary at the current start and fits in what remains.
/// </summary>
internal static class RangeToCidr
{
    /// <summary>
    /// Element n is the 32-bit mask with n leading one bits, the numeric twin of the address mask
    /// table.
    /// </summary>
    private static uint[] CIDR2MASK = new uint[] { 0x00000000, 0x80000000, 0xC0000000, 0xE0000000, 0xF0000000, 0xF8000000, 0xFC000000, 0xFE000000, 0xFF000000, 0xFF800000, 0xFFC00000, 0xFFE00000, 0xFFF00000, 0xFFF80000, 0xFFFC0000, 0xFFFE0000, 0xFFFF0000, 0xFFFF8000, 0xFFFFC000, 0xFFFFE000, 0xFFFFF000, 0xFFFFF800, 0xFFFFFC00, 0xFFFFFE00, 0xFFFFFF00, 0xFFFFFF80, 0xFFFFFFC0, 0xFFFFFFE0, 0xFFFFFFF0, 0xFFFFFFF8, 0xFFFFFFFC, 0xFFFFFFFE, 0xFFFFFFFF };

    public static List<IPCIDRMask> range2cidrlist(IPAddress startIp, IPAddress endIp)
    {
        uint start = IPMath.ipToInt(startIp);
        uint end = IPMath.ipToInt(endIp);
        var cidrList = new List<IPCIDRMask>();
        while (end >= start)
        {
            byte maxsize = 32;
            while (maxsize > 0)
            {
                uint mask = CIDR2MASK[maxsize - 1];
                if ((start & mask) != start)
                {
                    break;
                }

                maxsize--;
            }

            // The floor of log2 of the remaining count gives the largest block that fits; six
            // addresses give 2, so the prefix may be no shorter than 30. The count is formed in
            // double, so the full 2^32 span does not overflow.
            double x = Math.Log((double)(end - start) + 1) / Math.Log(2d);
            byte maxDiff = (byte)(32 - Math.Floor(x));

            // Taking the longer of the two prefixes respects both the alignment and the remaining
            // count.
            if (maxsize < maxDiff)
            {
                maxsize = maxDiff;
            }

            IPAddress ip = IPMath.intToIP(start);
            cidrList.Add(new IPCIDRMask(ip, maxsize));
            // The next start is computed in ulong, and a value past the top address ends the loop
            // rather than wrapping to 0 and starting over.
            ulong next = (ulong)start + (ulong)Math.Pow(2, (32 - maxsize));
            if (next > uint.MaxValue)
                break;
            start = (uint)next;
        }

        return (cidrList);
    }

    /// <summary>
    /// Runs the same procedure on raw numbers, handing each start and prefix length to the given
    /// constructor so callers can build their own block type.
    /// </summary>
    public static List<T> RangeToCustomCIDRList<T>(uint start, uint end, Func<uint, byte, T> maskConstructor)
    {
        var cidrList = new List<T>();
        while (end >= start)
        {
            byte maxsize = 32;
            while (maxsize > 0)
            {
                uint mask = CIDR2MASK[maxsize - 1];
                if ((start & mask) != start)
                {
                    break;
                }

                maxsize--;
            }

            double x = Math.Log((double)(end - start) + 1) / Math.Log(2d);
            byte maxDiff = (byte)(32 - Math.Floor(x));

            if (maxsize < maxDiff)
            {
                maxsize = maxDiff;
            }

            cidrList.Add(maskConstructor(start, maxsize));
            ulong next = (ulong)start + (ulong)Math.Pow(2, (32 - maxsize));
            if (next > uint.MaxValue)
                break;
            start = (uint)next;
        }

        return cidrList;
    }

}
    }
}
