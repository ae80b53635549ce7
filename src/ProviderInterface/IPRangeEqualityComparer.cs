/*
 * Treats two ranges as equal when their string forms match, with two nulls equal and a null never
 * equal to a range.
 */
using System.Collections.Generic;

namespace Obvilin.ProviderInterface
{
    public class IPRangeEqualityComparer : IEqualityComparer<IPRange>
    {
        private static readonly IPRangeEqualityComparer _equalityComparer = new IPRangeEqualityComparer();

        public static IPRangeEqualityComparer Instance
        {
            get { return _equalityComparer; }
        }

        public bool Equals(IPRange x, IPRange y)
        {
            if ((object)x == null && (object)y == null)
            {
                return true;
            }

            if ((object)x == null || (object)y == null)
            {
                return false;
            }

            // Equal strings must give equal hash codes for use in hash sets; IPSingle meets this
            // by hashing its string.
            return x.ToString() == y.ToString();
        }

        public int GetHashCode(IPRange obj)
        {
            return obj.GetHashCode();
        }
    }
}
