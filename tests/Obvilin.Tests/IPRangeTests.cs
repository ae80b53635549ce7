/*
 * Checks IPRange and IPCIDRMask through data-driven xUnit theories: parsing a span, a CIDR block
 * or a single address; splitting a span into CIDR blocks; subtracting and merging lists of ranges;
 * and testing CIDR membership. The Ranges and Text helpers turn a comma-separated list into parsed
 * ranges, and ranges back into one space-separated string, so each expectation reads as a single
 * line of text.
 */
using System.Linq;
using System.Net;
using Obvilin.ProviderInterface;
using Xunit;

namespace Obvilin.Tests
{
    public class IPRangeTests
    {
        /// <summary>
        /// Uses the single-argument TryParse overload as the method group, and every item in the
        /// data lists here is a valid span, CIDR block or single address.
        /// </summary>
        static IPRange[] Ranges(string list) => list.Split(',').Select(IPRange.TryParse).ToArray();

        /// <summary>
        /// An empty sequence joins to an empty string, which is how the case where everything is
        /// removed is written.
        /// </summary>
        static string Text(System.Collections.Generic.IEnumerable<IPRange> ranges) => string.Join(" ", ranges);

        [Theory]
        [InlineData("10.0.0.1 - 10.0.0.9", IPRangeParseAttempt.IPAddressRange, "10.0.0.1-10.0.0.9")]
        [InlineData("10.1.2.3/8", IPRangeParseAttempt.IPAddressCIDR, "10.0.0.0-10.255.255.255")]
        [InlineData("10.0.0.7", IPRangeParseAttempt.IPAddress, "10.0.0.7")]
        [InlineData("10.1", IPRangeParseAttempt.Failed, null)]
        [InlineData("::1", IPRangeParseAttempt.Failed, null)]
        [InlineData("10.0.0.9-10.0.0.1", IPRangeParseAttempt.Failed, null)]
        public void TryParse_ReadsSpanCidrAndSingle_RejectsShorthandIPv6AndReversedSpan(string text, IPRangeParseAttempt attempt, string range)
        {
            // The out value is checked even on failure: the expected null means no range comes
            // back for shorthand, for IPv6, or for a span whose start is above its end.
            Assert.Equal(attempt, IPRange.TryParse(text, out var parsed));
            Assert.Equal(range, parsed?.ToString());
        }

        [Theory]
        [InlineData("10.0.0.1-10.0.0.6", "10.0.0.1/32 10.0.0.2/31 10.0.0.4/31 10.0.0.6/32")]
        [InlineData("0.0.0.0-255.255.255.255", "0.0.0.0/0")]
        public void GetCIDRMasks_CoversTheSpanExactly(string span, string masks)
        {
            Assert.Equal(masks, string.Join(" ", IPRange.TryParse(span).GetCIDRMasks().Select(m => m.ToString())));
        }

        [Theory]
        [InlineData("10.0.0.5-10.0.0.20", "10.0.0.1-10.0.0.5", "10.0.0.6-10.0.0.20")]
        [InlineData("10.0.0.5-10.0.0.20", "10.0.0.20-10.0.0.30", "10.0.0.5-10.0.0.19")]
        [InlineData("10.0.0.5-10.0.0.20", "10.0.0.1-10.0.0.5,10.0.0.20-10.0.0.30,10.0.0.10", "10.0.0.6-10.0.0.9 10.0.0.11-10.0.0.19")]
        [InlineData("10.0.0.5-10.0.0.20", "10.0.0.0-10.0.0.255", "")]
        [InlineData("0.0.0.0-10.0.0.0", "0.0.0.0-1.0.0.0", "1.0.0.1-10.0.0.0")]
        public void RangesWithoutIPRanges_KeepsWhatIsLeftAfterEachRemoval(string span, string removed, string left)
        {
            // Removals apply in turn: in the third case .1 to .5 trims the start to .6, .20 to .30
            // trims the end to .19, and the single .10 splits what is left into two ranges.
            Assert.Equal(left, Text(IPRange.TryParse(span).RangesWithoutIPRanges(Ranges(removed))));
        }

        [Theory]
        [InlineData("10.0.0.0-10.0.0.255,10.0.0.5-10.0.0.10", "10.0.0.0-10.0.0.255")]
        [InlineData("0.0.0.0/0,10.0.0.0/8", "0.0.0.0-255.255.255.255")]
        [InlineData("10.0.0.4,10.0.0.2,10.0.0.1", "10.0.0.1-10.0.0.2 10.0.0.4")]
        public void MergeRanges_JoinsOverlappingAndAdjacentRanges(string ranges, string merged)
        {
            // Results come sorted by start address. A contained range adds nothing, .1 and .2 join
            // because they are adjacent, and .4 stays apart.
            Assert.Equal(merged, Text(IPRange.MergeRanges(Ranges(ranges))));
        }

        [Theory]
        [InlineData("0.0.0.0/0", "1.2.3.4", true)]
        [InlineData("10.1.0.0/16", "10.1.255.1", true)]
        [InlineData("10.1.0.0/16", "10.2.0.1", false)]
        public void IsIPInBlock_ComparesOnlyTheNetworkBits(string cidr, string ip, bool inBlock)
        {
            Assert.Equal(inBlock, IPCIDRMask.IsIPInBlock(cidr, IPAddress.Parse(ip)));
        }
    }
}
