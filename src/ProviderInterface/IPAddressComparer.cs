/*
 * Orders IP addresses byte by byte over their raw address bytes and tests them for equality, with
 * one shared instance reused by the ordering extensions and by range parsing.
 */
using System.Collections.Generic;
using System.Net;

namespace Obvilin.ProviderInterface
{
    public class IPAddressComparer : IComparer<IPAddress>, IEqualityComparer<IPAddress>
    {
        private static readonly IPAddressComparer _instance = new IPAddressComparer();

        public static IPAddressComparer Instance
        {
            get { return _instance; }
        }

        public int Compare(IPAddress x, IPAddress y)
        {
            byte[] px = x.GetAddressBytes();
            byte[] py = y.GetAddressBytes();

            int len = System.Math.Min(px.Length, py.Length);

            for (int i = 0; i < len; i++)
            {
                byte bx = px[i];
                byte by = py[i];

                int c = bx.CompareTo(by);
                if (c != 0)
                    return (c);
            }

            return 0;
        }

        /// <summary>
        /// Returns false whenever either side is null, even when both are, and otherwise defers to
        /// IPAddress.Equals.
        /// </summary>
        public bool Equals(IPAddress x, IPAddress y)
        {
            if (x == null)
            {
                return false;
            }

            if (y == null)
            {
                return false;
            }

            return x.Equals(y);
        }

        public int GetHashCode(IPAddress obj)
        {
            return obj.GetHashCode();
        }
    }
}
