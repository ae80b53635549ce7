/*
 * Outcome of parsing IP text: failure, address, range or CIDR.
 */
namespace Obvilin.ProviderInterface
{
    public enum IPRangeParseAttempt
    {
        Failed,
        IPAddress,
        IPAddressRange,
        IPAddressCIDR
    }
}
