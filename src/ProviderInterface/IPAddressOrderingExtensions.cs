/*
 * Adds relational tests between IP addresses as extension methods, each a thin wrapper over the
 * shared byte-wise comparer.
 */
using System.Net;

namespace Obvilin.ProviderInterface
{
    public static class IPAddressOrderingExtensions
    {
        private static IPAddressComparer _comparer = IPAddressComparer.Instance;

        public static bool IsSmallerThan(this IPAddress a, IPAddress b)
        {
            return _comparer.Compare(a, b) < 0;
        }

        public static bool IsSmallerThanOrEqualTo(this IPAddress a, IPAddress b)
        {
            return _comparer.Compare(a, b) <= 0;
        }

        /// <summary>
        /// Swapping the arguments makes a.IsLargerThan(b) hold exactly when b compares below a.
        /// </summary>
        public static bool IsLargerThan(this IPAddress a, IPAddress b)
        {
            return _comparer.Compare(b, a) < 0;
        }

        public static bool IsLargerThanOrEqualTo(this IPAddress a, IPAddress b)
        {
            return _comparer.Compare(b, a) <= 0;
        }
    }
}
